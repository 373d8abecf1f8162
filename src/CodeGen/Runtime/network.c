#ifndef _WIN32
#define _POSIX_C_SOURCE 200809L
#endif
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include <unistd.h>
#include <poll.h>
#include <netdb.h>
#include <netinet/in.h>
#include <sys/socket.h>
#include <sys/time.h>

/* TCP and UDP through POSIX sockets, by handle (1, 2, ...). NETLISTEN listens on 127.0.0.1; NETOPEN("", port, NETWORK_UDP) receives datagrams
   sent to 127.0.0.1:port. NETTIMEOUT sets how long NETACCEPT, NETREAD$ and NETEVENTPOLL wait (0: NETEVENTPOLL does not wait, the others block).
   NETEVENTPOLL(h) looks at h and every watched handle (connections that it accepts are watched too) and returns the line bound to the first event. */
typedef void (*RbNetHandler)(int code);
typedef struct { int fd, protocol, listening, watched, timeout; } RbNetSocket;
static RbNetSocket rb_network_sockets[64];
static int rb_network_error = 0;
static int rb_network_lines[4];
static RbNetHandler rb_network_handlers[4];
static int rb_network_code = 0, rb_network_client = 0;
static char rb_network_text[65536];
static void rb_network_event_noop(int code) { (void)code; }
static RbNetSocket *rb_network_at(int h) { return h > 0 && h <= 64 && rb_network_sockets[h - 1].protocol > 0 ? &rb_network_sockets[h - 1] : NULL; }
static double rb_network_fail(void) { rb_network_error = errno ? errno : EINVAL; return 0; }
static int rb_network_add(int fd, int protocol, int listening) { for (int h = 1; h <= 64; h++) if (rb_network_sockets[h - 1].protocol <= 0) { RbNetSocket s = { fd, protocol, listening, 0, 0 }; rb_network_sockets[h - 1] = s; rb_network_error = 0; return h; } close(fd); errno = EMFILE; return (int)rb_network_fail(); }
static double rb_network_open(const char *host, int port, int protocol) { struct addrinfo hints, *found = NULL; char service[16]; int local = protocol == 2 && (!host || !*host); memset(&hints, 0, sizeof hints); hints.ai_family = AF_INET; hints.ai_socktype = protocol == 2 ? SOCK_DGRAM : SOCK_STREAM; snprintf(service, sizeof service, "%d", port); errno = 0; int rc = getaddrinfo(local ? "127.0.0.1" : host, service, &hints, &found); if (rc) { errno = rc == EAI_SYSTEM ? errno : EHOSTUNREACH; return rb_network_fail(); } int fd = socket(AF_INET, hints.ai_socktype, 0); if (fd < 0 || (local ? bind(fd, found->ai_addr, found->ai_addrlen) : connect(fd, found->ai_addr, found->ai_addrlen))) { int e = errno; if (fd >= 0) close(fd); freeaddrinfo(found); errno = e; return rb_network_fail(); } freeaddrinfo(found); return rb_network_add(fd, protocol == 2 ? 2 : 1, 0); }
static double rb_network_listen(int port) { struct sockaddr_in a; int one = 1, fd = socket(AF_INET, SOCK_STREAM, 0); memset(&a, 0, sizeof a); a.sin_family = AF_INET; a.sin_port = htons((uint16_t)port); a.sin_addr.s_addr = htonl(INADDR_LOOPBACK); if (fd < 0) return rb_network_fail(); setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one); if (bind(fd, (struct sockaddr *)&a, sizeof a) || listen(fd, 16)) { int e = errno; close(fd); errno = e; return rb_network_fail(); } return rb_network_add(fd, 1, 1); }
static int rb_network_wait(RbNetSocket *s, int forever) { struct pollfd p = { s->fd, POLLIN, 0 }; int rc = poll(&p, 1, s->timeout > 0 ? s->timeout : (forever ? -1 : 0)); if (rc == 0) errno = ETIMEDOUT; return rc > 0; }
static double rb_network_accept(int h) { RbNetSocket *s = rb_network_at(h); if (!s || !s->listening) { errno = EBADF; return rb_network_fail(); } if (!rb_network_wait(s, 1)) return rb_network_fail(); int fd = accept(s->fd, NULL, NULL); return fd < 0 ? rb_network_fail() : rb_network_add(fd, 1, 0); }
static double rb_network_set_timeout(int h, int ms) { RbNetSocket *s = rb_network_at(h); if (!s) { errno = EBADF; return rb_network_fail(); } s->timeout = ms < 0 ? 0 : ms; rb_network_error = 0; return 1; }
static double rb_network_write(int h, const char *text) { RbNetSocket *s = rb_network_at(h); size_t n = text ? strlen(text) : 0; if (!s || s->listening) { errno = EBADF; return rb_network_fail(); } ssize_t sent = send(s->fd, text ? text : "", n, MSG_NOSIGNAL); if (sent < 0) return rb_network_fail(); rb_network_error = 0; return (double)sent; }
static const char *rb_network_read(int h, int max) { static char text[4][65536]; static unsigned next; char *out = text[next++ % 4]; RbNetSocket *s = rb_network_at(h); out[0] = '\0'; if (!s || s->listening) { errno = EBADF; rb_network_fail(); return out; } if (!rb_network_wait(s, 1)) { rb_network_fail(); return out; } ssize_t n = recv(s->fd, out, (size_t)(max < 1 ? 1 : max > 65535 ? 65535 : max), 0); if (n < 0) { rb_network_fail(); n = 0; } else rb_network_error = 0; out[n] = '\0'; return out; }
static double rb_network_close(int h) { RbNetSocket *s = rb_network_at(h); if (!s) { errno = EBADF; return rb_network_fail(); } close(s->fd); memset(s, 0, sizeof *s); rb_network_error = 0; return 1; }
static double rb_network_last_error(void) { return rb_network_error; }
static double rb_network_event_watch(int h) { RbNetSocket *s = rb_network_at(h); if (!s) return 0; s->watched = 1; return 1; }
static double rb_network_event_bind_line(int code, int line) { if (code < 1 || code > 3) return 0; rb_network_lines[code] = line; return 1; }
static double rb_network_event_bind(int code, RbNetHandler handler) { if (code < 1 || code > 3) return 0; rb_network_handlers[code] = handler; return 1; }
static double rb_network_event_unbind(int code) { if (code < 1 || code > 3) return 0; rb_network_lines[code] = 0; rb_network_handlers[code] = NULL; return 1; }
static int rb_network_next_event(int h) { struct pollfd p[64]; int handles[64], n = 0; RbNetSocket *first = rb_network_at(h); for (int i = 1; i <= 64; i++) { RbNetSocket *s = rb_network_at(i); if (s && (s->watched || i == h)) { p[n].fd = s->fd; p[n].events = POLLIN; p[n].revents = 0; handles[n++] = i; } } rb_network_code = 0; rb_network_text[0] = '\0'; if (!n || poll(p, (nfds_t)n, first ? first->timeout : 0) <= 0) return 0; for (int i = 0; i < n; i++) { if (!p[i].revents) continue; RbNetSocket *s = rb_network_at(handles[i]); if (s->listening) { int fd = accept(s->fd, NULL, NULL); if (fd < 0) continue; if (!(rb_network_client = rb_network_add(fd, 1, 0))) continue; rb_network_sockets[rb_network_client - 1].watched = 1; return rb_network_code = 1; } ssize_t got = recv(s->fd, rb_network_text, sizeof rb_network_text - 1, 0); rb_network_client = handles[i]; if (got > 0) { rb_network_text[got] = '\0'; return rb_network_code = 2; } s->watched = 0; return rb_network_code = 3; } return 0; }
static double rb_network_event_poll_line(int h) { int code = rb_network_next_event(h); return code ? rb_network_lines[code] : 0; }
static double rb_network_event_poll(int h) { int code = rb_network_next_event(h); if (code && rb_network_handlers[code]) rb_network_handlers[code](code); return code; }
static double rb_network_event_current_code(void) { return rb_network_code; }
static double rb_network_event_current_client(void) { return rb_network_code ? rb_network_client : 0; }
static const char *rb_network_event_current_text(void) { return rb_network_text; }
