#ifndef _WIN32
#define _POSIX_C_SOURCE 200809L
#endif
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <inttypes.h>

/* Text formatting: FORMAT*$ write into the buffer they are given (a BASIC string variable and its size) and return it. */
static double rb_string_utf8_valid(const char *s) { const unsigned char *p = (const unsigned char *)(s ? s : ""); while (*p) { int n = *p < 0x80 ? 0 : (*p >= 0xC2 && *p <= 0xDF) ? 1 : (*p >= 0xE0 && *p <= 0xEF) ? 2 : (*p >= 0xF0 && *p <= 0xF4) ? 3 : -1; if (n < 0) return 0.0; uint32_t c = n ? *p & (0x3F >> n) : *p; for (int i = 1; i <= n; i++) { if ((p[i] & 0xC0) != 0x80) return 0.0; c = (c << 6) | (p[i] & 0x3F); } if ((n == 2 && (c < 0x800 || (c >= 0xD800 && c <= 0xDFFF))) || (n == 3 && (c < 0x10000 || c > 0x10FFFF))) return 0.0; p += n + 1; } return 1.0; }
static const char *rb_integer_format_i64(int64_t value, char *buffer, size_t size) { if (!buffer || !size) return ""; snprintf(buffer, size, "%" PRId64, value); return buffer; }
static const char *rb_integer_format_u64(uint64_t value, char *buffer, size_t size) { if (!buffer || !size) return ""; snprintf(buffer, size, "%" PRIu64, value); return buffer; }
static const char *rb_float_format(double value, int decimals, char *buffer, size_t size) { if (!buffer || !size) return ""; snprintf(buffer, size, "%.*f", decimals < 0 ? 0 : decimals, value); return buffer; }
static double rb_float_parse(const char *text, double *out) { char *end = NULL; double v; if (!text || !*text) return 0.0; v = strtod(text, &end); while (end && (*end == ' ' || *end == '\t')) end++; if (!end || *end) return 0.0; *out = v; return 1.0; }
static const char *rb_boolean_format(int value) { return value ? "TRUE" : "FALSE"; }
