#ifndef _WIN32
#define _POSIX_C_SOURCE 200809L
#endif
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Numbered handles (1, 2, ...) to lists and fixed-length arrays of numbers, and to maps keyed by text or integer
   holding text or integers. HANDLE_* and MAP* share one store. Indices start at 0; a bad handle or index answers 0 or "". */
typedef struct { int integer_key; long long number; char *key; char *value; } RbEntry;
typedef struct { int type, kind; size_t count, capacity; double *numbers; RbEntry *entries; } RbCollection;
static RbCollection *rb_collections = NULL;
static int rb_collection_total = 0;
static char *rb_collection_copy(const char *s) { return strcpy(malloc(strlen(s ? s : "") + 1), s ? s : ""); }
static RbCollection *rb_collection_at(int h, int type) { return h > 0 && h <= rb_collection_total && rb_collections[h - 1].type == type ? &rb_collections[h - 1] : NULL; }
static double rb_collection_new(int type, int kind, size_t length) { int h = 1; while (h <= rb_collection_total && rb_collections[h - 1].type) h++; if (h > rb_collection_total) { RbCollection *grown = realloc(rb_collections, sizeof *grown * (size_t)h); if (!grown) return 0; rb_collections = grown; rb_collection_total = h; } RbCollection c = { type, kind, length, length, length ? calloc(length, sizeof(double)) : NULL, NULL }; rb_collections[h - 1] = c; return h; }
static int rb_collection_grow(RbCollection *c) { if (c->count < c->capacity) return 1; size_t n = c->capacity ? c->capacity * 2 : 8; if (c->type == 3) { RbEntry *e = realloc(c->entries, sizeof *e * n); if (!e) return 0; c->entries = e; } else { double *d = realloc(c->numbers, sizeof *d * n); if (!d) return 0; c->numbers = d; } c->capacity = n; return 1; }
static void rb_collection_empty(RbCollection *c) { for (size_t i = 0; c->type == 3 && i < c->count; i++) { free(c->entries[i].key); free(c->entries[i].value); } c->count = 0; }
static double rb_collection_release(int h, int type) { RbCollection *c = rb_collection_at(h, type); if (!c) return 0; rb_collection_empty(c); free(c->numbers); free(c->entries); memset(c, 0, sizeof *c); return 1; }
static double rb_collection_list_create(int capacity) { (void)capacity; return rb_collection_new(1, 0, 0); }
static double rb_collection_list_count(int h) { RbCollection *c = rb_collection_at(h, 1); return c ? (double)c->count : 0; }
static double rb_collection_list_append(int h, double value) { RbCollection *c = rb_collection_at(h, 1); if (!c || !rb_collection_grow(c)) return 0; c->numbers[c->count++] = value; return (double)c->count; }
static double rb_collection_list_get(int h, int i) { RbCollection *c = rb_collection_at(h, 1); return c && i >= 0 && (size_t)i < c->count ? c->numbers[i] : 0; }
static double rb_collection_list_set(int h, int i, double value) { RbCollection *c = rb_collection_at(h, 1); if (!c || i < 0 || (size_t)i >= c->count) return 0; c->numbers[i] = value; return 1; }
static double rb_collection_list_remove(int h, int i) { RbCollection *c = rb_collection_at(h, 1); if (!c || i < 0 || (size_t)i >= c->count) return 0; memmove(c->numbers + i, c->numbers + i + 1, sizeof(double) * (c->count - (size_t)i - 1)); c->count--; return 1; }
static double rb_collection_list_clear(int h) { RbCollection *c = rb_collection_at(h, 1); if (!c) return 0; c->count = 0; return 1; }
static double rb_collection_list_destroy(int h) { return rb_collection_release(h, 1); }
static double rb_collection_array_create(int length) { return length < 0 ? 0 : rb_collection_new(2, 0, (size_t)length); }
static double rb_collection_array_length(int h) { RbCollection *c = rb_collection_at(h, 2); return c ? (double)c->count : 0; }
static double rb_collection_array_get(int h, int i) { RbCollection *c = rb_collection_at(h, 2); return c && i >= 0 && (size_t)i < c->count ? c->numbers[i] : 0; }
static double rb_collection_array_set(int h, int i, double value) { RbCollection *c = rb_collection_at(h, 2); if (!c || i < 0 || (size_t)i >= c->count) return 0; c->numbers[i] = value; return 1; }
static double rb_collection_array_destroy(int h) { return rb_collection_release(h, 2); }
static double rb_collection_map_create(int kind) { return rb_collection_new(3, kind, 0); }
static double rb_collection_map_count(int h) { RbCollection *c = rb_collection_at(h, 3); return c ? (double)c->count : 0; }
static double rb_collection_map_clear(int h) { RbCollection *c = rb_collection_at(h, 3); if (!c) return 0; rb_collection_empty(c); return 1; }
static double rb_collection_map_destroy(int h) { return rb_collection_release(h, 3); }
static RbEntry *rb_collection_find(int h, int integer_key, long long number, const char *key) { RbCollection *c = rb_collection_at(h, 3); for (size_t i = 0; c && i < c->count; i++) { RbEntry *e = &c->entries[i]; if (e->integer_key == integer_key && (integer_key ? e->number == number : strcmp(e->key, key ? key : "") == 0)) return e; } return NULL; }
static double rb_collection_put(int h, int integer_key, long long number, const char *key, const char *value) { RbCollection *c = rb_collection_at(h, 3); if (!c) return 0; RbEntry *e = rb_collection_find(h, integer_key, number, key); if (!e) { if (!rb_collection_grow(c)) return 0; e = &c->entries[c->count++]; e->integer_key = integer_key; e->number = number; e->key = integer_key ? NULL : rb_collection_copy(key); e->value = NULL; } free(e->value); e->value = rb_collection_copy(value); return 1; }
static double rb_collection_drop(int h, int integer_key, long long number, const char *key) { RbCollection *c = rb_collection_at(h, 3); RbEntry *e = rb_collection_find(h, integer_key, number, key); if (!e) return 0; free(e->key); free(e->value); *e = c->entries[--c->count]; return 1; }
static const char *rb_collection_integer_text(long long value) { static char text[8][32]; static unsigned next; char *out = text[next++ % 8]; snprintf(out, 32, "%lld", value); return out; }
static double rb_collection_map_set_ss(int h, const char *key, const char *value) { return rb_collection_put(h, 0, 0, key, value); }
static double rb_collection_map_set_si(int h, const char *key, int value) { return rb_collection_put(h, 0, 0, key, rb_collection_integer_text(value)); }
static double rb_collection_map_set_is(int h, int key, const char *value) { return rb_collection_put(h, 1, key, NULL, value); }
static double rb_collection_map_set_ii(int h, int key, int value) { return rb_collection_put(h, 1, key, NULL, rb_collection_integer_text(value)); }
static const char *rb_collection_map_get_ss(int h, const char *key) { RbEntry *e = rb_collection_find(h, 0, 0, key); return e ? e->value : ""; }
static double rb_collection_map_get_si(int h, const char *key) { RbEntry *e = rb_collection_find(h, 0, 0, key); return e ? atof(e->value) : 0; }
static const char *rb_collection_map_get_is(int h, int key) { RbEntry *e = rb_collection_find(h, 1, key, NULL); return e ? e->value : ""; }
static double rb_collection_map_get_ii(int h, int key) { RbEntry *e = rb_collection_find(h, 1, key, NULL); return e ? atof(e->value) : 0; }
static double rb_collection_map_has_string(int h, const char *key) { return rb_collection_find(h, 0, 0, key) ? 1 : 0; }
static double rb_collection_map_has_integer(int h, int key) { return rb_collection_find(h, 1, key, NULL) ? 1 : 0; }
static double rb_collection_map_delete_string(int h, const char *key) { return rb_collection_drop(h, 0, 0, key); }
static double rb_collection_map_delete_integer(int h, int key) { return rb_collection_drop(h, 1, key, NULL); }
static double rb_handle_create(int kind) { return rb_collection_map_create(kind); }
static double rb_handle_count(int h) { return rb_collection_map_count(h); }
static double rb_handle_clear(int h) { return rb_collection_map_clear(h); }
static double rb_handle_destroy(int h) { return rb_collection_map_destroy(h); }
static double rb_handle_set_ss(int h, const char *key, const char *value) { return rb_collection_map_set_ss(h, key, value); }
static double rb_handle_set_si(int h, const char *key, int value) { return rb_collection_map_set_si(h, key, value); }
static double rb_handle_set_is(int h, int key, const char *value) { return rb_collection_map_set_is(h, key, value); }
static double rb_handle_set_ii(int h, int key, int value) { return rb_collection_map_set_ii(h, key, value); }
static const char *rb_handle_get_ss(int h, const char *key) { return rb_collection_map_get_ss(h, key); }
static double rb_handle_get_si(int h, const char *key) { return rb_collection_map_get_si(h, key); }
static const char *rb_handle_get_is(int h, int key) { return rb_collection_map_get_is(h, key); }
static double rb_handle_get_ii(int h, int key) { return rb_collection_map_get_ii(h, key); }
static double rb_handle_delete_string(int h, const char *key) { return rb_collection_map_delete_string(h, key); }
static double rb_handle_delete_integer(int h, int key) { return rb_collection_map_delete_integer(h, key); }
static double rb_handle_has_string(int h, const char *key) { return rb_collection_map_has_string(h, key); }
static double rb_handle_has_integer(int h, int key) { return rb_collection_map_has_integer(h, key); }
