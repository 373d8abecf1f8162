#ifndef _WIN32
#define _POSIX_C_SOURCE 200809L
#endif
#include <stdint.h>

/* The interpreter's generator (PCG XSH RR): the same seed gives the same numbers in both. */
static uint64_t rb_random_state = 9600629759793949339ULL;
static uint32_t rb_random_u32(void) { uint64_t s = rb_random_state; rb_random_state = s * 6364136223846793005ULL + 1442695040888963407ULL; uint32_t w = (uint32_t)(((s >> 18) ^ s) >> 27); unsigned r = (unsigned)(s >> 59); return (w >> r) | (w << ((0u - r) & 31u)); }
static double rb_random_seed(uint64_t seed) { rb_random_state = seed; rb_random_u32(); return 1.0; }
static double rb_random_real(void) { return rb_random_u32() / 4294967296.0; }
static double rb_random_range(int32_t lo, int32_t hi) { if (lo > hi) return 0.0; uint64_t width = (uint64_t)((int64_t)hi - (int64_t)lo) + 1; uint64_t sample; if (width == 0x100000000ULL) sample = rb_random_u32(); else { uint32_t d = (uint32_t)width, t = (0u - d) % d, raw; do raw = rb_random_u32(); while (raw < t); sample = raw % d; } return (double)(int32_t)((int64_t)lo + (int64_t)sample); }
