#ifndef _WIN32
#define _GNU_SOURCE
#endif
#include <stdio.h>
#include <string.h>
#include <errno.h>
#include <fcntl.h>
#include <unistd.h>
#include <poll.h>
#include <glob.h>
#include <termios.h>

/* Serial ports through termios, by handle (1, 2, ...): raw 8N1 at the baud rate given. The ports present are the tty devices that the kernel
   ties to hardware (/sys/class/tty/NAME/device). SERIALREAD$(h, max, ms) waits up to ms (or the SERIALTIMEOUT, when ms is 0) for data. */
static int rb_serial_fds[16]; /* descriptor + 1; 0 is a free slot */
static int rb_serial_timeouts[16];
static int rb_serial_error = 0;
static double rb_serial_fail(void) { rb_serial_error = errno ? errno : EINVAL; return 0; }
static int rb_serial_ports(int index, char *name) { glob_t g; int n = 0; if (glob("/sys/class/tty/*/device", 0, NULL, &g)) return 0; for (size_t i = 0; i < g.gl_pathc; i++) if (n++ == index && name) { char *tty = g.gl_pathv[i] + strlen("/sys/class/tty/"); snprintf(name, 256, "/dev/%.*s", (int)(strchr(tty, '/') - tty), tty); } globfree(&g); return n; }
static double rb_serial_port_count(void) { return rb_serial_ports(-1, NULL); }
static const char *rb_serial_port_name(int index) { static char name[4][256]; static unsigned next; char *out = name[next++ % 4]; out[0] = '\0'; rb_serial_ports(index, out); return out; }
static speed_t rb_serial_speed(int baud) { switch (baud) { case 1200: return B1200; case 2400: return B2400; case 4800: return B4800; case 9600: return B9600; case 19200: return B19200; case 38400: return B38400; case 57600: return B57600; case 115200: return B115200; case 230400: return B230400; default: return 0; } }
static double rb_serial_open(const char *device, int baud) { struct termios t; speed_t speed = rb_serial_speed(baud); int h = 1; while (h <= 16 && rb_serial_fds[h - 1] > 0) h++; if (!speed || h > 16) { errno = !speed ? EINVAL : EMFILE; return rb_serial_fail(); } int fd = open(device, O_RDWR | O_NOCTTY); if (fd < 0) return rb_serial_fail(); if (tcgetattr(fd, &t)) { int e = errno; close(fd); errno = e; return rb_serial_fail(); } cfmakeraw(&t); t.c_cflag |= CLOCAL | CREAD; t.c_cc[VMIN] = 0; t.c_cc[VTIME] = 0; cfsetispeed(&t, speed); cfsetospeed(&t, speed); if (tcsetattr(fd, TCSANOW, &t)) { int e = errno; close(fd); errno = e; return rb_serial_fail(); } rb_serial_fds[h - 1] = fd + 1; rb_serial_timeouts[h - 1] = 0; rb_serial_error = 0; return h; }
static int rb_serial_fd(int h) { if (h > 0 && h <= 16 && rb_serial_fds[h - 1] > 0) return rb_serial_fds[h - 1] - 1; errno = EBADF; rb_serial_fail(); return -1; }
static double rb_serial_set_timeout(int h, int ms) { if (rb_serial_fd(h) < 0) return 0; rb_serial_timeouts[h - 1] = ms < 0 ? 0 : ms; rb_serial_error = 0; return 1; }
static double rb_serial_write(int h, const char *text) { int fd = rb_serial_fd(h); if (fd < 0) return 0; ssize_t n = write(fd, text ? text : "", text ? strlen(text) : 0); if (n < 0) return rb_serial_fail(); tcdrain(fd); rb_serial_error = 0; return (double)n; }
static const char *rb_serial_read(int h, int max, int ms) { static char text[4][4096]; static unsigned next; char *out = text[next++ % 4]; int fd = rb_serial_fd(h); size_t got = 0, limit = max < 1 ? 1 : max > 4095 ? 4095 : (size_t)max; out[0] = '\0'; if (fd < 0) return out; struct pollfd p = { fd, POLLIN, 0 }; int wait = ms > 0 ? ms : rb_serial_timeouts[h - 1]; while (got < limit && poll(&p, 1, got ? 20 : wait) > 0) { ssize_t n = read(fd, out + got, limit - got); if (n <= 0) break; got += (size_t)n; } out[got] = '\0'; rb_serial_error = 0; return out; }
static double rb_serial_close(int h) { int fd = rb_serial_fd(h); if (fd < 0) return 0; close(fd); rb_serial_fds[h - 1] = 0; rb_serial_error = 0; return 1; }
static double rb_serial_last_error(void) { return rb_serial_error; }
