#ifndef _WIN32
#define _POSIX_C_SOURCE 200809L
#endif
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <zlib.h>
#include <uuid/uuid.h>

/* Digests, encodings and UUIDs over a text's bytes: OpenSSL's libcrypto, zlib and libuuid. Invalid input decodes to "". */
static char *rb_crypto_slot(size_t n) { static char *slots[8]; static unsigned next; char **s = &slots[next++ % 8]; free(*s); *s = calloc(n + 1, 1); return *s; }
static const char *rb_crypto_hex_bytes(const unsigned char *p, size_t n) { static const char digits[] = "0123456789abcdef"; char *out = rb_crypto_slot(n * 2); for (size_t i = 0; i < n; i++) { out[i * 2] = digits[p[i] >> 4]; out[i * 2 + 1] = digits[p[i] & 15]; } return out; }
static const char *rb_crypto_digest(const EVP_MD *md, const char *s) { unsigned char d[EVP_MAX_MD_SIZE]; unsigned n = 0; if (!s) s = ""; if (!EVP_Digest(s, strlen(s), d, &n, md, NULL)) return ""; return rb_crypto_hex_bytes(d, n); }
static const char *rb_crypto_sha1_text(const char *s) { return rb_crypto_digest(EVP_sha1(), s); }
static const char *rb_crypto_sha224_text(const char *s) { return rb_crypto_digest(EVP_sha224(), s); }
static const char *rb_crypto_sha256_text(const char *s) { return rb_crypto_digest(EVP_sha256(), s); }
static const char *rb_crypto_sha384_text(const char *s) { return rb_crypto_digest(EVP_sha384(), s); }
static const char *rb_crypto_sha512_text(const char *s) { return rb_crypto_digest(EVP_sha512(), s); }
static const char *rb_crypto_hex_text(const char *s) { if (!s) s = ""; return rb_crypto_hex_bytes((const unsigned char *)s, strlen(s)); }
static int rb_crypto_nibble(char c) { return c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1; }
static const char *rb_crypto_hex_decode_text(const char *s) { size_t n = s ? strlen(s) : 0; if (n % 2) return ""; char *out = rb_crypto_slot(n / 2); for (size_t i = 0; i < n; i += 2) { int hi = rb_crypto_nibble(s[i]), lo = rb_crypto_nibble(s[i + 1]); if (hi < 0 || lo < 0) return ""; out[i / 2] = (char)(hi * 16 + lo); } return out; }
static const char *rb_crypto_base64_text(const char *s) { size_t n = s ? strlen(s) : 0; char *out = rb_crypto_slot(4 * ((n + 2) / 3)); EVP_EncodeBlock((unsigned char *)out, (const unsigned char *)(s ? s : ""), (int)n); return out; }
static const char *rb_crypto_base64_decode_text(const char *s) { size_t n = s ? strlen(s) : 0; if (n % 4) return ""; char *out = rb_crypto_slot(n / 4 * 3); int m = EVP_DecodeBlock((unsigned char *)out, (const unsigned char *)s, (int)n); if (m < 0) return ""; if (n && s[n - 1] == '=') m--; if (n > 1 && s[n - 2] == '=') m--; out[m] = '\0'; return out; }
static double rb_crypto_crc32_text(const char *s) { if (!s) s = ""; return (double)crc32(0L, (const Bytef *)s, (uInt)strlen(s)); }
static const char *rb_identity_uuid_text(void) { uuid_t id; char *out = rb_crypto_slot(36); uuid_generate_random(id); uuid_unparse_lower(id, out); return out; }
static double rb_identity_uuid_valid(const char *s) { uuid_t id; return s && strlen(s) == 36 && uuid_parse(s, id) == 0 ? 1.0 : 0.0; }
