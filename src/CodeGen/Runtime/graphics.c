#ifndef _WIN32
#define _POSIX_C_SOURCE 200809L
#endif
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>
#include <math.h>
#include <stdint.h>
#include <zlib.h>
#include <SDL2/SDL.h>

/* A canvas that the runtime owns (640x480 ARGB until SCREENMODE), shown in an SDL window by GRAPHICSINIT and written as PNG with zlib;
   charts drawn on it (CHARTTYPE "line", "bar" or "scatter"; colours 0xRRGGBB; a range left unset follows the data); BMP images drawn at
   x, y from the origin; SDL events mapped to the EVENT_* codes, bound to BASIC lines or to the no-op callback; keyboard and mouse state. */
typedef void (*RbEventHandler)(int code);
typedef struct { char name[64]; uint32_t colour; size_t count; double *x, *y; } RbChartSeries;
static uint32_t *rb_canvas = NULL;
static int rb_canvas_width = 640, rb_canvas_height = 480, rb_canvas_origin_x = 0, rb_canvas_origin_y = 0, rb_canvas_dirty = 0;
static SDL_Window *rb_canvas_window = NULL;
static SDL_Renderer *rb_canvas_renderer = NULL;
static SDL_Texture *rb_canvas_texture = NULL;
static RbChartSeries rb_chart_series[16];
static int rb_chart_total = 0, rb_chart_type = 0, rb_chart_legend = 0, rb_chart_x_ticks = 5, rb_chart_y_ticks = 5;
static double rb_chart_x_min = 0, rb_chart_x_max = 0, rb_chart_y_min = 0, rb_chart_y_max = 0;
static int rb_event_lines[256];
static RbEventHandler rb_event_handlers[256];
static int rb_event_code = 0, rb_event_key = 0, rb_event_modifiers = 0, rb_event_mouse_x = 0, rb_event_mouse_y = 0, rb_event_buttons = 0, rb_event_quit = 0;
static char rb_event_text[64];
static uint32_t *rb_graphics_canvas(void) { if (!rb_canvas) { rb_canvas = malloc(sizeof(uint32_t) * (size_t)rb_canvas_width * (size_t)rb_canvas_height); for (int i = 0; rb_canvas && i < rb_canvas_width * rb_canvas_height; i++) rb_canvas[i] = 0xFF000000u; } return rb_canvas; }
static void rb_graphics_pixel(int x, int y, uint32_t c) { if (rb_graphics_canvas() && x >= 0 && y >= 0 && x < rb_canvas_width && y < rb_canvas_height) rb_canvas[y * rb_canvas_width + x] = 0xFF000000u | c; rb_canvas_dirty = 1; }
static void rb_graphics_line(int x1, int y1, int x2, int y2, uint32_t c) { int dx = abs(x2 - x1), sx = x1 < x2 ? 1 : -1, dy = -abs(y2 - y1), sy = y1 < y2 ? 1 : -1, e = dx + dy; for (;;) { rb_graphics_pixel(x1, y1, c); if (x1 == x2 && y1 == y2) break; int d = 2 * e; if (d >= dy) { e += dy; x1 += sx; } if (d <= dx) { e += dx; y1 += sy; } } }
static void rb_graphics_fill(int x1, int y1, int x2, int y2, uint32_t c) { for (int y = y1 < y2 ? y1 : y2; y <= (y1 < y2 ? y2 : y1); y++) for (int x = x1 < x2 ? x1 : x2; x <= (x1 < x2 ? x2 : x1); x++) rb_graphics_pixel(x, y, c); }
static void rb_graphics_text(int x, int y, const char *s, uint32_t c) { static const char glyphs[] = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-.+"; static const uint16_t bits[] = {31599,11415,29671,29647,23497,31183,31215,29257,31727,31695,11245,27566,14627,27502,31143,31140,14699,23533,29847,4714,23469,18727,24557,27501,11114,27556,11123,27565,14478,29842,23407,23402,23549,23213,23186,29351,448,2,1488}; for (; *s; s++, x += 8) { const char *g = strchr(glyphs, toupper((unsigned char)*s)); if (!g || !*s) continue; for (int b = 0; b < 15; b++) if (bits[g - glyphs] & (1 << (14 - b))) rb_graphics_fill(x + b % 3 * 2, y + b / 3 * 2, x + b % 3 * 2 + 1, y + b / 3 * 2 + 1, c); } }
static void rb_graphics_present(void) { if (!rb_canvas_window || !rb_canvas_dirty || !rb_graphics_canvas()) return; SDL_UpdateTexture(rb_canvas_texture, NULL, rb_canvas, rb_canvas_width * 4); SDL_RenderClear(rb_canvas_renderer); SDL_RenderCopy(rb_canvas_renderer, rb_canvas_texture, NULL, NULL); SDL_RenderPresent(rb_canvas_renderer); rb_canvas_dirty = 0; }
static double rb_graphics_mode(int width, int height) { if (width < 1 || height < 1 || rb_canvas_window) return 0; free(rb_canvas); rb_canvas = NULL; rb_canvas_width = width; rb_canvas_height = height; return rb_graphics_canvas() ? 1 : 0; }
static double rb_graphics_init(void) { if (rb_canvas_window) return 1; if (!rb_graphics_canvas() || SDL_InitSubSystem(SDL_INIT_VIDEO | SDL_INIT_EVENTS)) return 0; rb_canvas_window = SDL_CreateWindow("BraraLor Program", SDL_WINDOWPOS_CENTERED, SDL_WINDOWPOS_CENTERED, rb_canvas_width, rb_canvas_height, SDL_WINDOW_SHOWN); rb_canvas_renderer = rb_canvas_window ? SDL_CreateRenderer(rb_canvas_window, -1, 0) : NULL; rb_canvas_texture = rb_canvas_renderer ? SDL_CreateTexture(rb_canvas_renderer, SDL_PIXELFORMAT_ARGB8888, SDL_TEXTUREACCESS_STREAMING, rb_canvas_width, rb_canvas_height) : NULL; if (!rb_canvas_texture) return 0; rb_canvas_dirty = 1; rb_graphics_present(); return 1; }
static double rb_graphics_set_origin(int x, int y) { rb_canvas_origin_x = x; rb_canvas_origin_y = y; return 1; }
static double rb_graphics_origin_x(void) { return rb_canvas_origin_x; }
static double rb_graphics_origin_y(void) { return rb_canvas_origin_y; }
static double rb_graphics_width(void) { return rb_canvas_width; }
static double rb_graphics_height(void) { return rb_canvas_height; }
static void rb_graphics_png_chunk(FILE *f, const char *type, const unsigned char *data, uint32_t n) { unsigned char head[8] = { n >> 24, n >> 16 & 255, n >> 8 & 255, n & 255, type[0], type[1], type[2], type[3] }; uLong crc = crc32(0L, head + 4, 4); if (n) crc = crc32(crc, data, n); fwrite(head, 1, 8, f); fwrite(data, 1, n, f); unsigned char tail[4] = { crc >> 24 & 255, crc >> 16 & 255, crc >> 8 & 255, crc & 255 }; fwrite(tail, 1, 4, f); }
static double rb_graphics_save_png(const char *path) { FILE *f; size_t row = (size_t)rb_canvas_width * 3 + 1, n = row * (size_t)rb_canvas_height; uLongf packed = compressBound((uLong)n); unsigned char *raw = malloc(n), *out = malloc(packed), ihdr[13] = { rb_canvas_width >> 24, rb_canvas_width >> 16 & 255, rb_canvas_width >> 8 & 255, rb_canvas_width & 255, rb_canvas_height >> 24, rb_canvas_height >> 16 & 255, rb_canvas_height >> 8 & 255, rb_canvas_height & 255, 8, 2, 0, 0, 0 }; int ok = raw && out && rb_graphics_canvas() && (f = fopen(path, "wb")); for (int y = 0; ok && y < rb_canvas_height; y++) { raw[y * row] = 0; for (int x = 0; x < rb_canvas_width; x++) { uint32_t c = rb_canvas[y * rb_canvas_width + x]; raw[y * row + 1 + x * 3] = c >> 16 & 255; raw[y * row + 2 + x * 3] = c >> 8 & 255; raw[y * row + 3 + x * 3] = c & 255; } } if (ok && compress2(out, &packed, raw, (uLong)n, 6) == Z_OK) { fwrite("\211PNG\r\n\032\n", 1, 8, f); rb_graphics_png_chunk(f, "IHDR", ihdr, 13); rb_graphics_png_chunk(f, "IDAT", out, (uint32_t)packed); rb_graphics_png_chunk(f, "IEND", NULL, 0); ok = fclose(f) == 0; } else if (ok) { fclose(f); ok = 0; } free(raw); free(out); return ok ? 1 : 0; }
static double rb_image_save_png(const char *path) { return rb_graphics_save_png(path); }
static double rb_image_draw_bmp(const char *path, int x, int y) { SDL_Surface *bmp = SDL_LoadBMP(path), *argb = bmp ? SDL_ConvertSurfaceFormat(bmp, SDL_PIXELFORMAT_ARGB8888, 0) : NULL; SDL_FreeSurface(bmp); if (!argb || SDL_LockSurface(argb)) { SDL_FreeSurface(argb); return 0; } for (int r = 0; r < argb->h; r++) for (int c = 0; c < argb->w; c++) rb_graphics_pixel(rb_canvas_origin_x + x + c, rb_canvas_origin_y + y + r, ((uint32_t *)((char *)argb->pixels + r * argb->pitch))[c]); SDL_UnlockSurface(argb); SDL_FreeSurface(argb); rb_graphics_present(); return 1; }
static double rb_chart_set_x_range(double lo, double hi, int ticks) { rb_chart_x_min = lo; rb_chart_x_max = hi; rb_chart_x_ticks = ticks > 0 ? ticks : 1; return 1; }
static double rb_chart_set_y_range(double lo, double hi, int ticks) { rb_chart_y_min = lo; rb_chart_y_max = hi; rb_chart_y_ticks = ticks > 0 ? ticks : 1; return 1; }
static double rb_chart_set_type(const char *type) { rb_chart_type = type && (*type == 'b' || *type == 'B') ? 1 : type && (*type == 's' || *type == 'S') ? 2 : 0; return 1; }
static double rb_chart_add_series(const char *name, uint32_t colour) { if (rb_chart_total >= 16) return 0; RbChartSeries *s = &rb_chart_series[rb_chart_total++]; memset(s, 0, sizeof *s); snprintf(s->name, sizeof s->name, "%s", name ? name : ""); s->colour = colour & 0xFFFFFFu; return rb_chart_total; }
static double rb_chart_add_value(int series, double x, double y) { RbChartSeries *s = series > 0 && series <= rb_chart_total ? &rb_chart_series[series - 1] : NULL; double *nx = s ? realloc(s->x, sizeof(double) * (s->count + 1)) : NULL, *ny = nx ? realloc(s->y, sizeof(double) * (s->count + 1)) : NULL; if (nx) s->x = nx; if (!ny) return 0; s->y = ny; s->x[s->count] = x; s->y[s->count++] = y; return (double)s->count; }
static double rb_chart_set_legend(int on) { rb_chart_legend = on != 0; return 1; }
static double rb_chart_draw(void) { double x0 = rb_chart_x_min, x1 = rb_chart_x_max, y0 = rb_chart_y_min, y1 = rb_chart_y_max; int left = 60, right = rb_canvas_width - 20, top = 20, bottom = rb_canvas_height - 40, most = 1; char label[32]; if (!rb_graphics_canvas()) return 0; for (int i = 0; i < rb_canvas_width * rb_canvas_height; i++) rb_canvas[i] = 0xFFFFFFFFu; if (x0 >= x1 || y0 >= y1) { int any = 0; for (int s = 0; s < rb_chart_total; s++) for (size_t i = 0; i < rb_chart_series[s].count; i++) { double x = rb_chart_series[s].x[i], y = rb_chart_series[s].y[i]; if (rb_chart_x_min >= rb_chart_x_max) { if (!any || x < x0) x0 = x; if (!any || x > x1) x1 = x; } if (rb_chart_y_min >= rb_chart_y_max) { if (!any || y < y0) y0 = y; if (!any || y > y1) y1 = y; } any = 1; } if (rb_chart_type == 1 && rb_chart_y_min >= rb_chart_y_max && y0 > 0) y0 = 0; if (x0 >= x1) x1 = x0 + 1; if (y0 >= y1) y1 = y0 + 1; }
#define RB_CHART_X(v) (left + (int)lround(((v) - x0) / (x1 - x0) * (right - left)))
#define RB_CHART_Y(v) (bottom - (int)lround(((v) - y0) / (y1 - y0) * (bottom - top)))
    rb_graphics_line(left, top, left, bottom, 0); rb_graphics_line(left, bottom, right, bottom, 0);
    for (int i = 0; i <= rb_chart_x_ticks; i++) { double v = x0 + (x1 - x0) * i / rb_chart_x_ticks; int px = RB_CHART_X(v); rb_graphics_line(px, bottom, px, bottom + 5, 0); snprintf(label, sizeof label, "%g", v); rb_graphics_text(px - (int)strlen(label) * 4, bottom + 10, label, 0); }
    for (int i = 0; i <= rb_chart_y_ticks; i++) { double v = y0 + (y1 - y0) * i / rb_chart_y_ticks; int py = RB_CHART_Y(v); rb_graphics_line(left - 5, py, left, py, 0); snprintf(label, sizeof label, "%g", v); rb_graphics_text(left - 10 - (int)strlen(label) * 8, py - 5, label, 0); }
    for (int s = 0; s < rb_chart_total; s++) if (rb_chart_series[s].count > (size_t)most) most = (int)rb_chart_series[s].count;
    for (int s = 0; s < rb_chart_total; s++) { RbChartSeries *c = &rb_chart_series[s]; int width = (right - left) / (most * (rb_chart_total + 1)) > 1 ? (right - left) / (most * (rb_chart_total + 1)) : 1; for (size_t i = 0; i < c->count; i++) { int px = RB_CHART_X(c->x[i]), py = RB_CHART_Y(c->y[i]); if (rb_chart_type == 1) { int bx = px - width * rb_chart_total / 2 + width * s, base = RB_CHART_Y(y0 > 0 ? y0 : (y1 < 0 ? y1 : 0)); rb_graphics_fill(bx, py, bx + width - 1, base, c->colour); } else if (rb_chart_type == 2) rb_graphics_fill(px - 2, py - 2, px + 2, py + 2, c->colour); else if (i > 0) rb_graphics_line(RB_CHART_X(c->x[i - 1]), RB_CHART_Y(c->y[i - 1]), px, py, c->colour); } }
    for (int s = 0; rb_chart_legend && s < rb_chart_total; s++) { int ly = top + 10 + s * 16, lx = right - 150; rb_graphics_fill(lx, ly, lx + 9, ly + 9, rb_chart_series[s].colour); rb_graphics_text(lx + 16, ly, rb_chart_series[s].name, 0); }
#undef RB_CHART_X
#undef RB_CHART_Y
    rb_graphics_present(); return 1; }
static double rb_chart_save_png(const char *path) { return rb_chart_draw() ? rb_graphics_save_png(path) : 0; }
static double rb_chart_reset(void) { for (int s = 0; s < rb_chart_total; s++) { free(rb_chart_series[s].x); free(rb_chart_series[s].y); } rb_chart_total = rb_chart_type = rb_chart_legend = 0; rb_chart_x_min = rb_chart_x_max = rb_chart_y_min = rb_chart_y_max = 0; rb_chart_x_ticks = rb_chart_y_ticks = 5; return 1; }
static void rb_event_basic_noop(int code) { (void)code; }
static double rb_event_init(void) { rb_event_quit = 0; return SDL_InitSubSystem(SDL_INIT_VIDEO | SDL_INIT_EVENTS) == 0 ? 1 : 0; }
static double rb_event_bind_line(int code, int line) { if (code < 0 || code > 255) return 0; rb_event_lines[code] = line; return 1; }
static double rb_event_bind(int code, RbEventHandler handler) { if (code < 0 || code > 255) return 0; rb_event_handlers[code] = handler; return 1; }
static double rb_event_unbind(int code) { if (code < 0 || code > 255) return 0; rb_event_lines[code] = 0; rb_event_handlers[code] = NULL; return 1; }
static int rb_event_translate(const SDL_Event *e) { switch (e->type) { case SDL_QUIT: rb_event_quit = 1; return 1; case SDL_WINDOWEVENT: if (e->window.event == SDL_WINDOWEVENT_CLOSE) { rb_event_quit = 1; return 2; } if (e->window.event == SDL_WINDOWEVENT_EXPOSED) { rb_canvas_dirty = 1; rb_graphics_present(); } return e->window.event == SDL_WINDOWEVENT_FOCUS_GAINED ? 3 : e->window.event == SDL_WINDOWEVENT_FOCUS_LOST ? 4 : e->window.event == SDL_WINDOWEVENT_RESIZED ? 5 : 0; case SDL_KEYDOWN: case SDL_KEYUP: rb_event_key = e->key.keysym.sym; rb_event_modifiers = e->key.keysym.mod; return e->type == SDL_KEYDOWN ? 100 : 101; case SDL_TEXTINPUT: snprintf(rb_event_text, sizeof rb_event_text, "%s", e->text.text); return 102; case SDL_MOUSEMOTION: rb_event_mouse_x = e->motion.x; rb_event_mouse_y = e->motion.y; rb_event_buttons = (int)e->motion.state; return 200; case SDL_MOUSEBUTTONDOWN: case SDL_MOUSEBUTTONUP: rb_event_mouse_x = e->button.x; rb_event_mouse_y = e->button.y; rb_event_buttons = e->button.button; return e->type == SDL_MOUSEBUTTONDOWN ? 201 : 202; case SDL_MOUSEWHEEL: rb_event_buttons = 0; return 203; default: return 0; } }
static int rb_event_next(int wait) { SDL_Event e; rb_graphics_present(); rb_event_code = 0; rb_event_text[0] = '\0'; while (wait ? SDL_WaitEvent(&e) : SDL_PollEvent(&e)) if ((rb_event_code = rb_event_translate(&e))) return rb_event_code; return 0; }
static double rb_event_poll_line(void) { int code = rb_event_next(0); return code ? rb_event_lines[code] : 0; }
static double rb_event_wait_line(void) { int code = rb_event_next(1); return code ? rb_event_lines[code] : 0; }
static double rb_event_poll(void) { int code = rb_event_next(0); if (code && rb_event_handlers[code]) rb_event_handlers[code](code); return code; }
static double rb_event_wait(void) { int code = rb_event_next(1); if (code && rb_event_handlers[code]) rb_event_handlers[code](code); return code; }
static double rb_event_current_code(void) { return rb_event_code; }
static double rb_event_current_key(void) { return rb_event_key; }
static double rb_event_current_modifiers(void) { return rb_event_modifiers; }
static double rb_event_current_mouse_x(void) { return rb_event_mouse_x; }
static double rb_event_current_mouse_y(void) { return rb_event_mouse_y; }
static double rb_event_current_mouse_buttons(void) { return rb_event_buttons; }
static const char *rb_event_current_text(void) { return rb_event_text; }
static double rb_event_quit_requested(void) { return rb_event_quit ? -1 : 0; }
static double rb_event_shutdown(void) { if (rb_canvas_texture) SDL_DestroyTexture(rb_canvas_texture); if (rb_canvas_renderer) SDL_DestroyRenderer(rb_canvas_renderer); if (rb_canvas_window) SDL_DestroyWindow(rb_canvas_window); rb_canvas_texture = NULL; rb_canvas_renderer = NULL; rb_canvas_window = NULL; SDL_Quit(); return 1; }
static double rb_keyboard_wait_key(void) { SDL_Event e; rb_graphics_present(); while (SDL_WaitEvent(&e)) if (rb_event_translate(&e) == 100) return rb_event_key; else if (rb_event_quit) return 0; return 0; }
static double rb_keyboard_is_down(int code) { int n = 0; const Uint8 *keys = SDL_GetKeyboardState(&n); SDL_Scancode s = SDL_GetScancodeFromKey(code); SDL_PumpEvents(); return (int)s < n && keys[s] ? -1 : 0; }
static double rb_keyboard_start_text_input(void) { SDL_StartTextInput(); return 1; }
static double rb_keyboard_stop_text_input(void) { SDL_StopTextInput(); return 1; }
static const char *rb_keyboard_read_character(void) { SDL_Event e; rb_event_text[0] = '\0'; while (SDL_PollEvent(&e)) if (rb_event_translate(&e) == 102) break; return rb_event_text; }
static double rb_mouse_x(void) { int x = 0; SDL_PumpEvents(); SDL_GetMouseState(&x, NULL); return x; }
static double rb_mouse_y(void) { int y = 0; SDL_PumpEvents(); SDL_GetMouseState(NULL, &y); return y; }
static double rb_mouse_buttons(void) { SDL_PumpEvents(); return SDL_GetMouseState(NULL, NULL); }
static double rb_mouse_set_position(int x, int y) { if (!rb_canvas_window) return 0; SDL_WarpMouseInWindow(rb_canvas_window, x, y); return 1; }
static double rb_mouse_show_cursor(int on) { return SDL_ShowCursor(on ? SDL_ENABLE : SDL_DISABLE) >= 0 ? 1 : 0; }
