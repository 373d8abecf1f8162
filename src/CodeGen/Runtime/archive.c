#ifndef _WIN32
#define _POSIX_C_SOURCE 200809L
#endif
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <zlib.h>

/* ZIP archives (one open at a time, entries deflated by zlib) and zlib-format deflate of whole files. Each call answers 1 on success, 0 on failure. */
typedef struct { char name[256]; uint32_t crc, packed, size, offset; } RbZipEntry;
static FILE *rb_zip_file = NULL;
static RbZipEntry *rb_zip_entries = NULL;
static size_t rb_zip_count = 0;
static void rb_zip_u16(unsigned v) { fputc((int)(v & 255), rb_zip_file); fputc((int)((v >> 8) & 255), rb_zip_file); }
static void rb_zip_u32(uint32_t v) { rb_zip_u16(v & 0xFFFF); rb_zip_u16(v >> 16); }
static double rb_zip_create(const char *path) { if (rb_zip_file) return 0; rb_zip_count = 0; return (rb_zip_file = fopen(path, "wb")) ? 1 : 0; }
static double rb_zip_add_bytes(const char *name, const unsigned char *data, size_t size) { RbZipEntry *grown, *e; uLongf packed = compressBound((uLong)size); unsigned char *out = malloc(packed); z_stream z; memset(&z, 0, sizeof z); if (!rb_zip_file || !out || !name || !*name || deflateInit2(&z, Z_DEFAULT_COMPRESSION, Z_DEFLATED, -15, 8, Z_DEFAULT_STRATEGY) != Z_OK) { free(out); return 0; } z.next_in = (Bytef *)data; z.avail_in = (uInt)size; z.next_out = out; z.avail_out = (uInt)packed; int done = deflate(&z, Z_FINISH) == Z_STREAM_END; packed = z.total_out; deflateEnd(&z); if (!done || !(grown = realloc(rb_zip_entries, sizeof *grown * (rb_zip_count + 1)))) { free(out); return 0; } rb_zip_entries = grown; e = &rb_zip_entries[rb_zip_count++]; snprintf(e->name, sizeof e->name, "%s", name); e->crc = (uint32_t)crc32(0L, data, (uInt)size); e->packed = (uint32_t)packed; e->size = (uint32_t)size; e->offset = (uint32_t)ftell(rb_zip_file); rb_zip_u32(0x04034b50); rb_zip_u16(20); rb_zip_u16(0); rb_zip_u16(8); rb_zip_u16(0); rb_zip_u16(0x21); rb_zip_u32(e->crc); rb_zip_u32(e->packed); rb_zip_u32(e->size); rb_zip_u16((unsigned)strlen(e->name)); rb_zip_u16(0); fputs(e->name, rb_zip_file); fwrite(out, 1, packed, rb_zip_file); free(out); return 1; }
static double rb_zip_add_text(const char *name, const char *text) { return rb_zip_add_bytes(name, (const unsigned char *)(text ? text : ""), text ? strlen(text) : 0); }
static double rb_zip_add_file(const char *file, const char *name) { FILE *f = fopen(file, "rb"); if (!f) return 0; fseek(f, 0, SEEK_END); long n = ftell(f); rewind(f); unsigned char *data = malloc(n > 0 ? (size_t)n : 1); double ok = data && fread(data, 1, (size_t)n, f) == (size_t)n ? rb_zip_add_bytes(name, data, (size_t)n) : 0; free(data); fclose(f); return ok; }
static double rb_zip_close(void) { if (!rb_zip_file) return 0; uint32_t start = (uint32_t)ftell(rb_zip_file); for (size_t i = 0; i < rb_zip_count; i++) { RbZipEntry *e = &rb_zip_entries[i]; rb_zip_u32(0x02014b50); rb_zip_u16(0x031E); rb_zip_u16(20); rb_zip_u16(0); rb_zip_u16(8); rb_zip_u16(0); rb_zip_u16(0x21); rb_zip_u32(e->crc); rb_zip_u32(e->packed); rb_zip_u32(e->size); rb_zip_u16((unsigned)strlen(e->name)); rb_zip_u16(0); rb_zip_u16(0); rb_zip_u16(0); rb_zip_u16(0); rb_zip_u32(0100644u << 16); rb_zip_u32(e->offset); fputs(e->name, rb_zip_file); } uint32_t end = (uint32_t)ftell(rb_zip_file); rb_zip_u32(0x06054b50); rb_zip_u16(0); rb_zip_u16(0); rb_zip_u16((unsigned)rb_zip_count); rb_zip_u16((unsigned)rb_zip_count); rb_zip_u32(end - start); rb_zip_u32(start); rb_zip_u16(0); int ok = fclose(rb_zip_file) == 0; rb_zip_file = NULL; free(rb_zip_entries); rb_zip_entries = NULL; rb_zip_count = 0; return ok ? 1 : 0; }
static double rb_deflate_stream(const char *in_path, const char *out_path, int compress) { FILE *in = fopen(in_path, "rb"), *out = in ? fopen(out_path, "wb") : NULL; unsigned char a[16384], b[16384]; z_stream z; int rc = Z_OK, flush; memset(&z, 0, sizeof z); if (!out || (compress ? deflateInit(&z, Z_BEST_COMPRESSION) : inflateInit(&z)) != Z_OK) { if (in) fclose(in); if (out) fclose(out); return 0; } do { z.avail_in = (uInt)fread(a, 1, sizeof a, in); z.next_in = a; flush = feof(in) ? Z_FINISH : Z_NO_FLUSH; do { z.avail_out = sizeof b; z.next_out = b; rc = compress ? deflate(&z, flush) : inflate(&z, Z_NO_FLUSH); if (rc == Z_STREAM_ERROR || rc == Z_DATA_ERROR || rc == Z_MEM_ERROR || rc == Z_NEED_DICT) break; fwrite(b, 1, sizeof b - z.avail_out, out); } while (z.avail_out == 0); } while (flush != Z_FINISH && rc != Z_STREAM_END && rc >= Z_OK); if (compress) deflateEnd(&z); else inflateEnd(&z); fclose(in); return fclose(out) == 0 && rc == Z_STREAM_END ? 1 : 0; }
static double rb_deflate_compress_file(const char *in_path, const char *out_path) { return rb_deflate_stream(in_path, out_path, 1); }
static double rb_deflate_decompress_file(const char *in_path, const char *out_path) { return rb_deflate_stream(in_path, out_path, 0); }
