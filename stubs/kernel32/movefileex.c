/*
 * Stand-in for kernel32's MoveFileExW, for running the launcher under Mono on Linux.
 * Not part of the launcher: FileOps.ReplaceFile calls kernel32.dll, which Linux lacks; Mono
 * sends kernel32 imports to its own process, so this library, loaded with LD_PRELOAD, answers.
 * Paths come as UTF-16; the move is a rename(). MOVEFILE_REPLACE_EXISTING and
 * MOVEFILE_WRITE_THROUGH are honoured.
 *
 * Build: cc -shared -fPIC -o libkernel32.so movefileex.c
 */
#include <errno.h>
#include <fcntl.h>
#include <libgen.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define MOVEFILE_REPLACE_EXISTING 0x1
#define MOVEFILE_WRITE_THROUGH 0x8

/* UTF-16 to UTF-8, with the Windows separator turned into '/'. */
static char *utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    if (!s) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return s;
}

static void sync_path(const char *path)
{
    int fd = open(path, O_RDONLY);
    if (fd >= 0) { fsync(fd); close(fd); }
}

int MoveFileExW(const uint16_t *existing, const uint16_t *target, uint32_t flags)
{
    char *from = utf8(existing), *to = utf8(target);
    int ok = 0;
    struct stat st;
    if (!from || !to) errno = ENOMEM;
    else if (!(flags & MOVEFILE_REPLACE_EXISTING) && lstat(to, &st) == 0) errno = EEXIST;
    else if (rename(from, to) == 0) {
        ok = 1;
        if (flags & MOVEFILE_WRITE_THROUGH) {
            sync_path(to);
            char *dir = strdup(to);
            if (dir) { sync_path(dirname(dir)); free(dir); }
        }
    }
    free(from);
    free(to);
    return ok;
}
