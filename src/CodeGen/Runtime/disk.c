#ifndef _WIN32
#define _GNU_SOURCE
#endif
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sched.h>
#include <dirent.h>
#include <fnmatch.h>
#include <ifaddrs.h>
#include <netinet/in.h>
#include <arpa/inet.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <sys/utsname.h>

/* Disk search and system information. Disks and disk roots are the mount points of block devices (/proc/self/mounts); free bytes are those
   available to the program, as df shows them. DISKFINDFIRST(folder$, pattern$, attributes) lists the entries of folder$ whose names match the
   shell pattern: directories when attributes has DISK_ATTRIBUTE_DIRECTORY, files when it has DISK_ATTRIBUTE_FILE (both when it has neither),
   names starting with '.' only with DISK_ATTRIBUTE_HIDDEN, and only read-only entries with DISK_ATTRIBUTE_READ_ONLY. It gives a search handle
   on the first match (0 when none); DISKFINDNEXT moves to the next (0 at the end). Networks are the interfaces with an IPv4 address. */
typedef struct { DIR *dir; char folder[1024], pattern[256], name[256]; int mask, attributes; double size; } RbDiskFind;
static RbDiskFind rb_disk_finds[16];
static char *rb_disk_text(void) { static char text[8][1024]; static unsigned next; char *p = text[next++ % 8]; p[0] = '\0'; return p; }
static int rb_disk_mount(int index, char *root) { FILE *f = fopen("/proc/self/mounts", "r"); char device[512], target[1024]; int n = 0, found = 0; if (!f) return 0; while (fscanf(f, "%511s %1023s %*[^\n]", device, target) == 2) if (!strncmp(device, "/dev/", 5)) { if (n++ == index && root) { char *o = root; for (const char *s = target; *s; s++) if (*s == '\\' && s[1] && s[2] && s[3]) { *o++ = (char)((s[1] - '0') * 64 + (s[2] - '0') * 8 + (s[3] - '0')); s += 3; } else *o++ = *s; *o = 0; found = 1; } } fclose(f); return root ? found : n; }
static double rb_disk_root_count(void) { return rb_disk_mount(-1, NULL); }
static const char *rb_disk_root_at(int index) { char *root = rb_disk_text(); rb_disk_mount(index, root); return root; }
static int rb_disk_matches(RbDiskFind *s, const char *name) { char path[1400]; struct stat st; if (!strcmp(name, ".") || !strcmp(name, "..") || fnmatch(s->pattern, name, 0)) return 0; snprintf(path, sizeof path, "%s/%s", s->folder, name); if (stat(path, &st)) return 0; int a = (S_ISDIR(st.st_mode) ? 1 : 8) | (name[0] == '.' ? 2 : 0) | (st.st_mode & 0222 ? 0 : 4), kinds = s->mask & 9 ? s->mask & 9 : 9; if (!(a & kinds) || ((a & 2) && !(s->mask & 2)) || ((s->mask & 4) && !(a & 4))) return 0; snprintf(s->name, sizeof s->name, "%s", name); s->attributes = a; s->size = S_ISDIR(st.st_mode) ? 0 : (double)st.st_size; return 1; }
static double rb_disk_find_next(int h) { RbDiskFind *s = h > 0 && h <= 16 && rb_disk_finds[h - 1].dir ? &rb_disk_finds[h - 1] : NULL; struct dirent *e; if (!s) return 0; while ((e = readdir(s->dir))) if (rb_disk_matches(s, e->d_name)) return 1; s->name[0] = '\0'; return 0; }
static double rb_disk_find_close(int h) { if (h < 1 || h > 16 || !rb_disk_finds[h - 1].dir) return 0; closedir(rb_disk_finds[h - 1].dir); memset(&rb_disk_finds[h - 1], 0, sizeof rb_disk_finds[0]); return 1; }
static double rb_disk_find_first(const char *folder, const char *pattern, int attributes) { int h = 1; while (h <= 16 && rb_disk_finds[h - 1].dir) h++; if (h > 16) return 0; RbDiskFind *s = &rb_disk_finds[h - 1]; if (!(s->dir = opendir(folder && *folder ? folder : "."))) return 0; snprintf(s->folder, sizeof s->folder, "%s", folder && *folder ? folder : "."); snprintf(s->pattern, sizeof s->pattern, "%s", pattern && *pattern ? pattern : "*"); s->mask = attributes; if (rb_disk_find_next(h)) return h; rb_disk_find_close(h); return 0; }
static const char *rb_disk_find_name(int h) { return h > 0 && h <= 16 && rb_disk_finds[h - 1].dir ? rb_disk_finds[h - 1].name : ""; }
static double rb_disk_find_attributes(int h) { return h > 0 && h <= 16 && rb_disk_finds[h - 1].dir ? rb_disk_finds[h - 1].attributes : 0; }
static double rb_disk_find_size(int h) { return h > 0 && h <= 16 && rb_disk_finds[h - 1].dir ? rb_disk_finds[h - 1].size : 0; }
static const char *rb_sysinfo_os_name(void) { static struct utsname u; return uname(&u) ? "" : u.sysname; }
static const char *rb_sysinfo_os_version(void) { static struct utsname u; return uname(&u) ? "" : u.release; }
static const char *rb_sysinfo_host_name(void) { char *name = rb_disk_text(); if (gethostname(name, 1023)) name[0] = '\0'; return name; }
static double rb_sysinfo_cpu_count(void) { cpu_set_t set; return sched_getaffinity(0, sizeof set, &set) ? (double)sysconf(_SC_NPROCESSORS_ONLN) : CPU_COUNT(&set); }
static double rb_sysinfo_meminfo(const char *key) { FILE *f = fopen("/proc/meminfo", "r"); char name[64]; double kb, found = 0; if (!f) return 0; while (fscanf(f, "%63s %lf kB\n", name, &kb) == 2) if (!strcmp(name, key)) { found = kb * 1024; break; } fclose(f); return found; }
static double rb_sysinfo_total_memory(void) { return rb_sysinfo_meminfo("MemTotal:"); }
static double rb_sysinfo_available_memory(void) { return rb_sysinfo_meminfo("MemAvailable:"); }
static int rb_sysinfo_network(int index, char *name, char *address) { struct ifaddrs *all, *i; int n = 0; if (getifaddrs(&all)) return 0; for (i = all; i; i = i->ifa_next) if (i->ifa_addr && i->ifa_addr->sa_family == AF_INET && n++ == index) { if (name) snprintf(name, 1024, "%s", i->ifa_name); if (address) inet_ntop(AF_INET, &((struct sockaddr_in *)i->ifa_addr)->sin_addr, address, 1024); } freeifaddrs(all); return n; }
static double rb_sysinfo_network_count(void) { return rb_sysinfo_network(-1, NULL, NULL); }
static const char *rb_sysinfo_network_name(int index) { char *name = rb_disk_text(); rb_sysinfo_network(index, name, NULL); return name; }
static const char *rb_sysinfo_network_address(int index) { char *address = rb_disk_text(); rb_sysinfo_network(index, NULL, address); return address; }
static double rb_sysinfo_disk_count(void) { return rb_disk_mount(-1, NULL); }
static const char *rb_sysinfo_disk_root(int index) { return rb_disk_root_at(index); }
static double rb_sysinfo_disk_total_bytes(int index) { struct statvfs v; char *root = rb_disk_text(); return rb_disk_mount(index, root) && !statvfs(root, &v) ? (double)v.f_blocks * v.f_frsize : 0; }
static double rb_sysinfo_disk_free_bytes(int index) { struct statvfs v; char *root = rb_disk_text(); return rb_disk_mount(index, root) && !statvfs(root, &v) ? (double)v.f_bavail * v.f_frsize : 0; }
