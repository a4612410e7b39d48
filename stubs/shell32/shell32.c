/* Stand-in for Windows' shell32.dll, built into libshell32.so beside BelleLix.exe, where Mono finds it
 * for DllImport("shell32.dll"). Only SHFileOperationW, and only what MainForm asks of it: FO_DELETE with
 * FOF_ALLOWUNDO, which moves each path of pFrom into the recycle bin; here the freedesktop trash
 * ($XDG_DATA_HOME or ~/.local/share, Trash/files, with its Trash/info/NAME.trashinfo). */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define FO_DELETE 3
#define FOF_ALLOWUNDO 0x40

typedef struct {
    void *hwnd;
    uint32_t wFunc;
    const uint16_t *pFrom;
    const uint16_t *pTo;
    uint16_t fFlags;
    int32_t fAnyOperationsAborted;
    void *hNameMappings;
    const uint16_t *lpszProgressTitle;
} SHFILEOPSTRUCTW;

/* One UTF-16 string of the list into UTF-8; returns where the next one starts. */
static const uint16_t *utf8(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (n + 4 >= size) break;
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
    return s + 1;
}

static void mkdirs(const char *path)
{
    char tmp[4096];
    snprintf(tmp, sizeof tmp, "%s", path);
    for (char *p = tmp + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(tmp, 0700); *p = '/'; }
    mkdir(tmp, 0700);
}

/* Moves one path into the trash under a name not yet taken there; 0 or an errno. */
static int trash(const char *trashdir, const char *path)
{
    const char *base = strrchr(path, '/') ? strrchr(path, '/') + 1 : path;
    char name[1024], info[4096], dest[4096];
    int fd = -1;
    for (int i = 0; fd < 0; i++) {
        if (i) snprintf(name, sizeof name, "%s.%d", base, i);
        else snprintf(name, sizeof name, "%s", base);
        snprintf(info, sizeof info, "%s/info/%s.trashinfo", trashdir, name);
        snprintf(dest, sizeof dest, "%s/files/%s", trashdir, name);
        fd = open(info, O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (fd < 0 && errno != EEXIST) return errno;
        if (fd >= 0 && access(dest, F_OK) == 0) { close(fd); unlink(info); fd = -1; }
    }
    char when[32];
    time_t now = time(NULL);
    strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", localtime(&now));
    FILE *f = fdopen(fd, "w");
    fputs("[Trash Info]\nPath=", f);
    for (const unsigned char *p = (const unsigned char *)path; *p; p++)
        if ((*p >= 'A' && *p <= 'Z') || (*p >= 'a' && *p <= 'z') || (*p >= '0' && *p <= '9') || strchr("/-_.~", *p)) fputc(*p, f);
        else fprintf(f, "%%%02X", *p);
    fprintf(f, "\nDeletionDate=%s\n", when);
    fclose(f);
    if (rename(path, dest) == 0) return 0;
    int err = errno;
    unlink(info);
    return err;
}

int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    if (op->wFunc != FO_DELETE || !(op->fFlags & FOF_ALLOWUNDO) || !op->pFrom) return EINVAL;
    char trashdir[2048], dir[4096], path[4096];
    const char *data = getenv("XDG_DATA_HOME");
    if (data && *data) snprintf(trashdir, sizeof trashdir, "%s/Trash", data);
    else snprintf(trashdir, sizeof trashdir, "%s/.local/share/Trash", getenv("HOME"));
    snprintf(dir, sizeof dir, "%s/files", trashdir);
    mkdirs(dir);
    snprintf(dir, sizeof dir, "%s/info", trashdir);
    mkdirs(dir);
    int rc = 0;
    for (const uint16_t *s = op->pFrom; *s; ) {
        s = utf8(s, path, sizeof path);
        int err = trash(trashdir, path);
        if (err) rc = err;
    }
    op->fAnyOperationsAborted = 0;
    return rc;
}
