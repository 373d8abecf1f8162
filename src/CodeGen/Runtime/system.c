#ifndef _WIN32
#define _POSIX_C_SOURCE 200809L
#endif
#include <stdio.h>
#include <string.h>
#include <time.h>

/* Date and time as seconds since 1970-01-01 UTC; DATEFORMAT$ takes a strftime format, UTC when its third argument is non-zero. */
static double rb_datetime_now(void) { struct timespec ts; clock_gettime(CLOCK_REALTIME, &ts); return (double)ts.tv_sec + ts.tv_nsec / 1e9; }
static const char *rb_datetime_format_value(double value, const char *format, int utc) { static char text[4][256]; static unsigned next; char *out = text[next++ % 4]; time_t t = (time_t)value; struct tm tm; if (!(utc ? gmtime_r(&t, &tm) : localtime_r(&t, &tm)) || !strftime(out, 256, format ? format : "", &tm)) out[0] = '\0'; return out; }
/* The program's own command line (main takes no arguments): ARGV$(0) is the program, ARGCOUNT counts them all. */
static char rb_args_text[65536];
static int rb_args_total = -1;
static size_t rb_args_length;
static void rb_args_load(void) { if (rb_args_total >= 0) return; rb_args_total = 0; FILE *f = fopen("/proc/self/cmdline", "rb"); if (!f) return; rb_args_length = fread(rb_args_text, 1, sizeof rb_args_text - 1, f); fclose(f); for (size_t i = 0; i < rb_args_length; i++) if (!rb_args_text[i]) rb_args_total++; }
static double rb_args_count(void) { rb_args_load(); return rb_args_total; }
static const char *rb_args_get(int index) { rb_args_load(); if (index < 0 || index >= rb_args_total) return ""; const char *p = rb_args_text; while (index-- > 0) p += strlen(p) + 1; return p; }
