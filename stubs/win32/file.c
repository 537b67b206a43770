/* Stand-in for kernel32.dll on Linux: the file calls (CopyFileExW, MoveFileExW, CreateDirectoryW,
 * RemoveDirectoryW, DeleteFileW, Get/SetFileAttributesW, FindFirstFileExW/FindNextFileW/FindClose,
 * GetFileInformationByHandle) and module loading (LoadLibraryExW, GetModuleHandleW), done with POSIX
 * calls and Windows' error codes; plus the path, error and tree helpers of win32.h. */
#define _GNU_SOURCE
#include "win32.h"
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <libgen.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

char *w32_path(const WCHAR *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 3), *p = s;
    if (w[0] == '\\' && w[1] == '\\' && w[2] == '?' && w[3] == '\\')
    {
        w += 4;
        if ((w[0] | 32) == 'u' && (w[1] | 32) == 'n' && (w[2] | 32) == 'c' && w[3] == '\\') { w += 3; *p++ = '/'; }
    }
    for (; *w; w++)
    {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00); w++; }
        if (c == '\\') c = '/';
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return s;
}

void w32_wide(const char *s, WCHAR *out, size_t max)
{
    const unsigned char *u = (const unsigned char *)s;
    size_t n = 0;
    while (*u && n + 2 < max)
    {
        uint32_t c = *u++;
        if (c >= 0xF0 && u[0] && u[1] && u[2]) { c = (c & 7) << 18 | (u[0] & 63) << 12 | (u[1] & 63) << 6 | (u[2] & 63); u += 3; }
        else if (c >= 0xE0 && u[0] && u[1]) { c = (c & 15) << 12 | (u[0] & 63) << 6 | (u[1] & 63); u += 2; }
        else if (c >= 0xC0 && u[0]) { c = (c & 31) << 6 | (u[0] & 63); u++; }
        if (c >= 0x10000) { c -= 0x10000; out[n++] = 0xD800 + (c >> 10); out[n++] = 0xDC00 + (c & 0x3FF); }
        else out[n++] = c;
    }
    out[n] = 0;
}

static int parent_exists(const char *path)
{
    char *c = strdup(path);
    struct stat st;
    int r = stat(dirname(c), &st) == 0 && S_ISDIR(st.st_mode);
    free(c);
    return r;
}

int w32_error(int e, const char *path)
{
    switch (e)
    {
        case ENOENT: return parent_exists(path) ? 2 : 3;      /* FILE_NOT_FOUND / PATH_NOT_FOUND */
        case ENOTDIR: return 3;
        case EACCES: case EPERM: case EROFS: case EISDIR: return 5;  /* ACCESS_DENIED */
        case EEXIST: return 183;                              /* ALREADY_EXISTS */
        case ENOTEMPTY: return 145;                           /* DIR_NOT_EMPTY */
        case EXDEV: return 17;                                /* NOT_SAME_DEVICE */
        case ENOSPC: return 112;                              /* DISK_FULL */
        case ENAMETOOLONG: return 206;                        /* FILENAME_EXCED_RANGE */
        case EBUSY: return 32;                                /* SHARING_VIOLATION */
        case EINVAL: return 87;                               /* INVALID_PARAMETER */
        default: return 31;                                   /* GEN_FAILURE */
    }
}

FILETIME w32_filetime(long sec, long nsec)
{
    uint64_t t = ((uint64_t)sec + 11644473600ULL) * 10000000ULL + nsec / 100;
    FILETIME f = { (uint32_t)t, (uint32_t)(t >> 32) };
    return f;
}

static DWORD mode_attributes(const char *path, const struct stat *st, int link)
{
    const char *b = strrchr(path, '/');
    b = b ? b + 1 : path;
    DWORD a = S_ISDIR(st->st_mode) ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_ARCHIVE;
    if (!(st->st_mode & S_IWUSR)) a |= FILE_ATTRIBUTE_READONLY;
    if (b[0] == '.' && strcmp(b, ".") && strcmp(b, "..")) a |= FILE_ATTRIBUTE_HIDDEN;
    if (link) a |= FILE_ATTRIBUTE_REPARSE_POINT;
    return a;
}

DWORD w32_attributes(const char *path)
{
    struct stat st, target;
    if (lstat(path, &st) != 0) { errno = w32_error(errno, path); return (DWORD)-1; }
    int link = S_ISLNK(st.st_mode);
    if (link) { if (stat(path, &target) == 0) st.st_mode = target.st_mode; else st.st_mode = S_IFREG | 0666; }
    return mode_attributes(path, &st, link);
}

int w32_allowed(const char *path, int bit)
{
    struct stat st;
    return stat(path, &st) != 0 || (st.st_mode & bit);
}

int w32_writable(const char *path) { return w32_allowed(path, S_IWUSR); }

/* The folder holding a name must let its entries change. */
static int parent_writable(const char *path)
{
    char *c = strdup(path);
    int r = w32_writable(dirname(c));
    free(c);
    return r;
}

typedef DWORD (*PROGRESS)(int64_t total, int64_t done, int64_t stream, int64_t streamDone, DWORD number,
    DWORD reason, HANDLE src, HANDLE dst, void *data);

/* One file's copy with its progress calls; 0 or a Win32 error. */
static int copy_file(const char *src, const char *dst, PROGRESS progress, void *data, int *cancel, DWORD flags)
{
    if (cancel && *cancel) return 1235;                       /* REQUEST_ABORTED */
    struct stat st, dt;
    if (!w32_allowed(src, S_IRUSR)) return 5;
    int in = open(src, O_RDONLY);
    if (in < 0) return w32_error(errno, src);
    fstat(in, &st);
    int err = 0, out = -1;
    if (S_ISDIR(st.st_mode)) err = 5;
    else if (stat(dst, &dt) == 0)
        err = (flags & 1) ? 80 : (S_ISDIR(dt.st_mode) || !(dt.st_mode & S_IWUSR)) ? 5 : 0;  /* FILE_EXISTS */
    if (!err && !parent_writable(dst)) err = 5;
    if (!err && (out = open(dst, O_WRONLY | O_CREAT | O_TRUNC, 0600)) < 0) err = w32_error(errno, dst);
    if (err) { close(in); return err; }
    static __thread char buf[1 << 20];
    int64_t done = 0;
    DWORD reason = 1;                                          /* CALLBACK_STREAM_SWITCH, then CHUNK_FINISHED */
    for (;;)
    {
        if (progress)
        {
            DWORD r = progress(st.st_size, done, st.st_size, done, 1, reason, (HANDLE)(intptr_t)in, (HANDLE)(intptr_t)out, data);
            if (r == 1 || r == 2) { err = 1235; break; }      /* PROGRESS_CANCEL, PROGRESS_STOP */
            if (r == 3) progress = NULL;                       /* PROGRESS_QUIET */
        }
        if (cancel && *cancel) { err = 1235; break; }
        reason = 0;
        ssize_t n = read(in, buf, sizeof buf);
        if (n < 0) { err = w32_error(errno, src); break; }
        if (n == 0) break;
        for (ssize_t w = 0, k; w < n; w += k)
            if ((k = write(out, buf + w, n - w)) < 0) { err = w32_error(errno, dst); break; }
        if (err) break;
        done += n;
    }
    if (!err)
    {
        struct timespec times[2] = { st.st_atim, st.st_mtim };
        futimens(out, times);
        fchmod(out, st.st_mode & 07777);
    }
    close(in);
    close(out);
    if (err) unlink(dst);
    return err;
}

int w32_copy_tree(const char *src, const char *dst)
{
    struct stat st;
    if (lstat(src, &st) != 0) return w32_error(errno, src);
    if (S_ISLNK(st.st_mode))
    {
        char target[4096];
        ssize_t n = readlink(src, target, sizeof target - 1);
        if (n < 0) return w32_error(errno, src);
        target[n] = 0;
        unlink(dst);
        return symlink(target, dst) == 0 ? 0 : w32_error(errno, dst);
    }
    if (!S_ISDIR(st.st_mode)) return copy_file(src, dst, NULL, NULL, NULL, 0);
    if (mkdir(dst, 0777) != 0 && errno != EEXIST) return w32_error(errno, dst);
    DIR *d = opendir(src);
    if (!d) return w32_error(errno, src);
    int err = 0;
    for (struct dirent *e; !err && (e = readdir(d));)
    {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        char *s, *t;
        if (asprintf(&s, "%s/%s", src, e->d_name) < 0 || asprintf(&t, "%s/%s", dst, e->d_name) < 0) return 8;
        err = w32_copy_tree(s, t);
        free(s);
        free(t);
    }
    closedir(d);
    return err;
}

int w32_remove_tree(const char *path)
{
    struct stat st;
    if (lstat(path, &st) != 0) return w32_error(errno, path);
    if (!S_ISDIR(st.st_mode)) return unlink(path) == 0 ? 0 : w32_error(errno, path);
    DIR *d = opendir(path);
    if (!d) return w32_error(errno, path);
    int err = 0;
    for (struct dirent *e; !err && (e = readdir(d));)
    {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        char *s;
        if (asprintf(&s, "%s/%s", path, e->d_name) < 0) return 8;
        err = w32_remove_tree(s);
        free(s);
    }
    closedir(d);
    return err ? err : rmdir(path) == 0 ? 0 : w32_error(errno, path);
}

int w32_move(const char *src, const char *dst)
{
    if (rename(src, dst) == 0) return 0;
    if (errno != EXDEV) return w32_error(errno, dst);
    int err = w32_copy_tree(src, dst);
    return err ? err : w32_remove_tree(src);
}

/* Runs a call on a converted path and turns its 0-or-error answer into BOOL + last error. */
#define RESULT(e) do { int e_ = (e); errno = e_; return e_ == 0; } while (0)

DWORD GetFileAttributesW(const WCHAR *name)
{
    char *p = w32_path(name);
    DWORD a = w32_attributes(p);
    int e = errno;
    free(p);
    errno = e;
    return a;
}

BOOL SetFileAttributesW(const WCHAR *name, DWORD attrs)
{
    char *p = w32_path(name);
    struct stat st;
    int err = stat(p, &st) != 0 ? w32_error(errno, p)
        : chmod(p, attrs & FILE_ATTRIBUTE_READONLY ? st.st_mode & ~0222 : st.st_mode | S_IWUSR) != 0 ? w32_error(errno, p) : 0;
    free(p);
    RESULT(err);
}

BOOL CreateDirectoryW(const WCHAR *name, void *security)
{
    char *p = w32_path(name);
    int err = !parent_writable(p) ? 5 : mkdir(p, 0777) != 0 ? w32_error(errno, p) : 0;
    free(p);
    RESULT(err);
}

BOOL RemoveDirectoryW(const WCHAR *name)
{
    char *p = w32_path(name);
    int err = !parent_writable(p) ? 5 : rmdir(p) != 0 ? (errno == ENOTDIR ? 267 : w32_error(errno, p)) : 0;  /* DIRECTORY */
    free(p);
    RESULT(err);
}

BOOL DeleteFileW(const WCHAR *name)
{
    char *p = w32_path(name);
    struct stat st;
    int err = lstat(p, &st) != 0 ? w32_error(errno, p)
        : S_ISDIR(st.st_mode) || !parent_writable(p) || (!S_ISLNK(st.st_mode) && !(st.st_mode & S_IWUSR)) ? 5
        : unlink(p) != 0 ? w32_error(errno, p) : 0;
    free(p);
    RESULT(err);
}

BOOL MoveFileExW(const WCHAR *from, const WCHAR *to, DWORD flags)
{
    char *s = w32_path(from), *d = w32_path(to);
    struct stat ss, ds;
    int err = 0;
    if (lstat(s, &ss) != 0) err = w32_error(errno, s);
    else if (!parent_writable(s) || !parent_writable(d)) err = 5;
    else if (lstat(d, &ds) == 0 && strcmp(s, d))
        err = !(flags & 1) ? 183 : S_ISDIR(ds.st_mode) || S_ISDIR(ss.st_mode) || !(ds.st_mode & S_IWUSR) ? 5 : 0;  /* REPLACE_EXISTING */
    if (!err && rename(s, d) != 0)
        err = errno == EXDEV && (flags & 2) ? w32_move(s, d) : w32_error(errno, d);  /* COPY_ALLOWED */
    free(s);
    free(d);
    RESULT(err);
}

BOOL CopyFileExW(const WCHAR *from, const WCHAR *to, PROGRESS progress, void *data, int *cancel, DWORD flags)
{
    char *s = w32_path(from), *d = w32_path(to);
    int err = copy_file(s, d, progress, data, cancel, flags);
    free(s);
    free(d);
    RESULT(err);
}

typedef struct
{
    DWORD attrs;
    FILETIME created, accessed, written;
    DWORD sizeHigh, sizeLow, reserved0, reserved1;
    WCHAR name[260], alternate[14];
} FIND_DATA;

typedef struct { DIR *dir; char *folder, *pattern; } FIND;

/* Windows' wildcards, case-insensitive: '*' and '?'. */
static int match(const char *p, const char *s)
{
    if (!*p) return !*s;
    if (*p == '*') return match(p + 1, s) || (*s && match(p, s + 1));
    if (!*s) return 0;
    if (*p == '?' || ((*p | (*p >= 'A' && *p <= 'Z' ? 32 : 0)) == (*s | (*s >= 'A' && *s <= 'Z' ? 32 : 0)))) return match(p + 1, s + 1);
    return 0;
}

static int next(FIND *f, FIND_DATA *data)
{
    for (struct dirent *e; (e = readdir(f->dir));)
    {
        if (!match(f->pattern, e->d_name)) continue;
        char *full;
        if (asprintf(&full, "%s/%s", f->folder, e->d_name) < 0) return 0;
        struct stat st, target;
        memset(data, 0, sizeof *data);
        if (lstat(full, &st) == 0)
        {
            int link = S_ISLNK(st.st_mode);
            if (link) { st.st_size = 0; if (stat(full, &target) == 0) st.st_mode = target.st_mode; }
            data->attrs = mode_attributes(full, &st, link);
            data->created = w32_filetime(st.st_ctim.tv_sec, st.st_ctim.tv_nsec);
            data->accessed = w32_filetime(st.st_atim.tv_sec, st.st_atim.tv_nsec);
            data->written = w32_filetime(st.st_mtim.tv_sec, st.st_mtim.tv_nsec);
            if (!S_ISDIR(st.st_mode)) { data->sizeHigh = (uint64_t)st.st_size >> 32; data->sizeLow = (uint32_t)st.st_size; }
        }
        free(full);
        w32_wide(e->d_name, data->name, 260);
        return 1;
    }
    return 0;
}

HANDLE FindFirstFileExW(const WCHAR *name, int level, FIND_DATA *data, int op, void *filter, DWORD flags)
{
    char *p = w32_path(name), *slash = strrchr(p, '/');
    FIND *f = calloc(1, sizeof *f);
    f->folder = strdup(slash ? (slash == p ? "/" : (*slash = 0, p)) : ".");
    f->pattern = strdup(slash ? slash + 1 : p);
    if (!strcmp(f->pattern, "*.*")) f->pattern[1] = 0;
    free(p);
    int err = !w32_allowed(f->folder, S_IRUSR) ? 5 : !(f->dir = opendir(f->folder))
        ? (errno == ENOENT ? 3 : errno == ENOTDIR ? 267 : w32_error(errno, f->folder)) : !next(f, data) ? 2 : 0;
    if (!err) return f;
    if (f->dir) closedir(f->dir);
    free(f->folder);
    free(f->pattern);
    free(f);
    errno = err;
    return INVALID_HANDLE;
}

BOOL FindNextFileW(FIND *f, FIND_DATA *data) { RESULT(next(f, data) ? 0 : 18); }  /* NO_MORE_FILES */

BOOL FindClose(FIND *f)
{
    closedir(f->dir);
    free(f->folder);
    free(f->pattern);
    free(f);
    return 1;
}

typedef struct
{
    DWORD attrs;
    FILETIME created, accessed, written;
    DWORD volume, sizeHigh, sizeLow, links, indexHigh, indexLow;
} FILE_INFO;

/* Mono's file handles are the descriptors themselves. */
BOOL GetFileInformationByHandle(HANDLE file, FILE_INFO *info)
{
    struct stat st;
    if (fstat((int)(intptr_t)file, &st) != 0) { errno = 6; return 0; }   /* INVALID_HANDLE */
    memset(info, 0, sizeof *info);
    info->attrs = mode_attributes("", &st, 0);
    info->created = w32_filetime(st.st_ctim.tv_sec, st.st_ctim.tv_nsec);
    info->accessed = w32_filetime(st.st_atim.tv_sec, st.st_atim.tv_nsec);
    info->written = w32_filetime(st.st_mtim.tv_sec, st.st_mtim.tv_nsec);
    info->volume = (DWORD)st.st_dev;
    info->sizeHigh = (uint64_t)st.st_size >> 32;
    info->sizeLow = (uint32_t)st.st_size;
    info->links = st.st_nlink;
    info->indexHigh = (uint64_t)st.st_ino >> 32;
    info->indexLow = (uint32_t)st.st_ino;
    return 1;
}

HANDLE LoadLibraryExW(const WCHAR *name, HANDLE file, DWORD flags)
{
    char *p = w32_path(name);
    void *h = dlopen(p, RTLD_NOW | RTLD_GLOBAL);
    free(p);
    if (!h) errno = 126;                                      /* MOD_NOT_FOUND */
    return h;
}

HANDLE GetModuleHandleW(const WCHAR *name)
{
    char *p = name ? w32_path(name) : NULL;
    void *h = dlopen(p, RTLD_LAZY | (p ? RTLD_NOLOAD : 0));
    free(p);
    if (!h) errno = 126;
    return h;
}
