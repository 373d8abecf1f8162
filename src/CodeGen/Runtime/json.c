#ifndef _WIN32
#define _POSIX_C_SOURCE 200809L
#endif
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <cjson/cJSON.h>

/* JSON through cJSON. Paths read like items[1].name; a missing value reads as "". */
static char *rb_json_keep(char *text) { static char *slots[8]; static unsigned next; char **s = &slots[next++ % 8]; free(*s); *s = text; return text ? text : ""; }
static const char *rb_json_load(const char *path) { FILE *f = fopen(path, "rb"); if (!f) return ""; fseek(f, 0, SEEK_END); long n = ftell(f); rewind(f); char *text = calloc((size_t)(n < 0 ? 0 : n) + 1, 1); if (text && n > 0) text[fread(text, 1, (size_t)n, f)] = '\0'; fclose(f); return rb_json_keep(text); }
static const char *rb_json_get_text(const char *json, const char *path) { cJSON *root = cJSON_Parse(json ? json : ""), *node = root; const char *p = path ? path : ""; char key[256]; while (node && *p) { if (*p == '.') { p++; continue; } if (*p == '[') { char *end; long i = strtol(p + 1, &end, 10); node = *end == ']' && cJSON_IsArray(node) ? cJSON_GetArrayItem(node, (int)i) : NULL; p = *end == ']' ? end + 1 : end; continue; } size_t n = strcspn(p, ".["); if (n >= sizeof key) n = sizeof key - 1; memcpy(key, p, n); key[n] = '\0'; node = cJSON_IsObject(node) ? cJSON_GetObjectItemCaseSensitive(node, key) : NULL; p += n; } char *text = !node ? NULL : cJSON_IsString(node) ? strdup(node->valuestring) : cJSON_PrintUnformatted(node); cJSON_Delete(root); return rb_json_keep(text); }
static const char *rb_json_encode(const char *s) { cJSON *value = cJSON_CreateString(s ? s : ""); char *text = cJSON_PrintUnformatted(value); cJSON_Delete(value); return rb_json_keep(text); }
static double rb_json_save(const char *path, const char *json) { cJSON *root = cJSON_Parse(json ? json : ""); if (!root) return 0.0; cJSON_Delete(root); FILE *f = fopen(path, "wb"); if (!f) return 0.0; int ok = fputs(json, f) >= 0; return fclose(f) == 0 && ok ? 1.0 : 0.0; }
