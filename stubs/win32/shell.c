/* Stand-in for shell32.dll and shlwapi.dll on Linux: SHFileOperationW (delete to the freedesktop
 * trash unless FOF_ALLOWUNDO is absent, copy, move), SHGetKnownFolderPath (Downloads = ~/Downloads),
 * SHGetFileInfoW's type and display names (no system image list: icon requests fail),
 * StrCmpLogicalW; SHCreateItemFromParsingName gives an IShellItemImageFactory whose GetImage has
 * libgdiplus decode a picture into a bitmap handle of the stand-in (win32.h); the other item
 * objects (SHParseDisplayName, SHBindTo*) answer E_NOTIMPL. */
#define _GNU_SOURCE
#include "win32.h"
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <libgen.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include <wctype.h>

typedef struct
{
    HANDLE hwnd;
    uint32_t func;
    const WCHAR *from, *to;
    uint16_t flags;
    BOOL aborted;
    void *mappings;
    const WCHAR *title;
} SHFILEOPSTRUCTW;

static void mkdirs(char *path)
{
    for (char *p = path + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(path, 0777); *p = '/'; }
    mkdir(path, 0777);
}

/* Moves a name into $XDG_DATA_HOME/Trash (files/ and info/NAME.trashinfo, the freedesktop layout). */
static int trash(const char *path)
{
    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    char *files, *info, *base = strdup(path), *full = realpath(path, NULL);
    if (!full) { free(base); return w32_error(errno, path); }
    if (data && *data) asprintf(&files, "%s/Trash/files", data); else asprintf(&files, "%s/.local/share/Trash/files", home ? home : "/tmp");
    asprintf(&info, "%.*s/info", (int)(strlen(files) - 6), files);
    mkdirs(files);
    mkdirs(info);
    char *name = NULL, *target = NULL, *note = NULL;
    int fd = -1;
    for (int n = 1; fd < 0 && n < 10000; n++)
    {
        free(name); free(target); free(note);
        if (n == 1) name = strdup(basename(base)); else asprintf(&name, "%s.%d", basename(base), n);
        asprintf(&target, "%s/%s", files, name);
        asprintf(&note, "%s/%s.trashinfo", info, name);
        if (access(target, F_OK) != 0) fd = open(note, O_WRONLY | O_CREAT | O_EXCL, 0600);
    }
    char when[32];
    time_t now = time(NULL);
    strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", localtime(&now));
    dprintf(fd, "[Trash Info]\nPath=");
    for (const unsigned char *c = (const unsigned char *)full; *c; c++)     /* escaped as in a URL */
        dprintf(fd, isalnum(*c) || strchr("/-._~", *c) ? "%c" : "%%%02X", *c);
    dprintf(fd, "\nDeletionDate=%s\n", when);
    close(fd);
    int err = w32_move(path, target);
    if (err) unlink(note);
    free(name); free(target); free(note); free(files); free(info); free(base); free(full);
    return err;
}

/* FO_MOVE 1, FO_COPY 2, FO_DELETE 3; FOF_MULTIDESTFILES 1, FOF_ALLOWUNDO 0x40. No dialog here. */
int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    int err = 0;
    const WCHAR *to = op->to;
    op->aborted = 0;
    for (const WCHAR *from = op->from; !err && *from; )
    {
        char *src = w32_path(from), *dst = NULL;
        while (*from++) ;
        if (op->func == 3) err = !w32_writable(src) ? 5 : (op->flags & 0x40) ? trash(src) : w32_remove_tree(src);
        else if (op->func == 1 || op->func == 2)
        {
            char *folder = w32_path(to), *copy = strdup(src);
            if (op->flags & 1) { dst = folder; while (*to++) ; }
            else { mkdirs(folder); asprintf(&dst, "%s/%s", folder, basename(copy)); free(folder); }
            free(copy);
            if (strcmp(src, dst)) err = op->func == 1 ? w32_move(src, dst) : w32_copy_tree(src, dst);
        }
        else err = 87;
        free(src);
        free(dst);
    }
    errno = err;
    return err;
}

static const GUID FOLDERID_Downloads = { 0x374DE290, 0x123F, 0x4565, { 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B } };

/* The path is malloc'd: Mono's Marshal.FreeCoTaskMem frees it with free(). */
HRESULT SHGetKnownFolderPath(const GUID *id, DWORD flags, HANDLE token, WCHAR **path)
{
    *path = NULL;
    if (memcmp(id, &FOLDERID_Downloads, sizeof *id)) return E_INVALIDARG;
    char *p;
    struct stat st;
    asprintf(&p, "%s/Downloads", getenv("HOME") ? getenv("HOME") : "");
    HRESULT hr = stat(p, &st) == 0 && S_ISDIR(st.st_mode) ? S_OK : (HRESULT)0x80070002;  /* FILE_NOT_FOUND */
    if (hr == S_OK) { *path = malloc(4096 * sizeof(WCHAR)); w32_wide(p, *path, 4096); }
    free(p);
    return hr;
}

typedef struct
{
    HANDLE icon;
    int index;
    DWORD attrs;
    WCHAR display[260], type[80];
} SHFILEINFOW;

/* SHGFI_ICON 0x100, DISPLAYNAME 0x200, TYPENAME 0x400, SYSICONINDEX 0x4000, USEFILEATTRIBUTES 0x10. */
uintptr_t SHGetFileInfoW(const WCHAR *name, DWORD attrs, SHFILEINFOW *info, uint32_t size, uint32_t flags)
{
    char *p = w32_path(name);
    struct stat st;
    int found = stat(p, &st) == 0, dir = flags & 0x10 ? (attrs & FILE_ATTRIBUTE_DIRECTORY) != 0 : found && S_ISDIR(st.st_mode);
    if (!(flags & 0x10) && !found) { free(p); return 0; }
    memset(info, 0, sizeof *info);
    info->index = -1;
    if (flags & 0x200)
    {
        size_t n = strlen(p);
        while (n > 1 && p[n - 1] == '/') p[--n] = 0;
        char *slash = strrchr(p, '/');
        w32_wide(slash && slash[1] ? slash + 1 : p, info->display, 260);
    }
    if (flags & 0x400)
    {
        char type[80], *slash = strrchr(p, '/'), *dot = strrchr(slash ? slash + 1 : p, '.');
        if (dir) strcpy(type, "File folder");
        else if (dot && dot[1] && strlen(dot) < 60)
        {
            int i = 0;
            for (const char *c = dot + 1; *c; c++) type[i++] = *c >= 'a' && *c <= 'z' ? *c - 32 : *c;
            strcpy(type + i, " File");
        }
        else strcpy(type, "File");
        w32_wide(type, info->type, 80);
    }
    free(p);
    return flags & 0x4100 ? 0 : 1;
}

/* Digits compare as numbers ("2" before "10"), the rest without case. */
int StrCmpLogicalW(const WCHAR *a, const WCHAR *b)
{
    while (*a && *b)
    {
        if (*a >= '0' && *a <= '9' && *b >= '0' && *b <= '9')
        {
            while (*a == '0') a++;
            while (*b == '0') b++;
            const WCHAR *x = a, *y = b;
            while (*x >= '0' && *x <= '9') x++;
            while (*y >= '0' && *y <= '9') y++;
            if (x - a != y - b) return x - a < y - b ? -1 : 1;
            for (; a < x; a++, b++) if (*a != *b) return *a < *b ? -1 : 1;
            continue;
        }
        wint_t c = towlower(*a), d = towlower(*b);
        if (c != d) return c < d ? -1 : 1;
        a++, b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}

HRESULT SHParseDisplayName(const WCHAR *name, void *bind, void **pidl, DWORD in, DWORD *out) { *pidl = NULL; if (out) *out = 0; return E_NOTIMPL; }
HRESULT SHBindToParent(void *pidl, const GUID *iid, void **ppv, void **last) { *ppv = NULL; if (last) *last = NULL; return E_NOTIMPL; }
HRESULT SHBindToObject(void *folder, void *pidl, void *bind, const GUID *iid, void **ppv) { *ppv = NULL; return E_NOTIMPL; }
void ILFree(void *pidl) { }

/* libgdiplus's flat API (Debian's libgdiplus.so.0, which Mono's System.Drawing also uses) */
typedef struct { uint32_t version; void *debug; BOOL noThread, noCodecs; } GdiplusStartupInput;
int GdiplusStartup(uintptr_t *token, const GdiplusStartupInput *input, void *output);
int GdipLoadImageFromFile(const WCHAR *name, void **image);
int GdipGetImageWidth(void *image, uint32_t *width);
int GdipGetImageHeight(void *image, uint32_t *height);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, uint8_t *scan0, void **bitmap);
int GdipGetImageGraphicsContext(void *image, void **graphics);
int GdipDrawImageRectI(void *graphics, void *image, int x, int y, int width, int height);
int GdipDeleteGraphics(void *graphics);
int GdipDisposeImage(void *image);

/* IShellItemImageFactory of an existing name: QueryInterface, AddRef, Release, GetImage. */
typedef struct Item Item;
typedef struct
{
    HRESULT (*QueryInterface)(Item *self, const GUID *iid, void **ppv);
    uint32_t (*AddRef)(Item *self);
    uint32_t (*Release)(Item *self);
    HRESULT (*GetImage)(Item *self, uint64_t size, int flags, HANDLE *bitmap);
} ItemVtbl;
struct Item { const ItemVtbl *vtbl; int refs; char *path; };

static const GUID IID_IUnknown = { 0, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IShellItemImageFactory = { 0xBCC18B79, 0xBA16, 0x442F, { 0x80, 0xC4, 0x8A, 0x59, 0xC3, 0x0C, 0x46, 0x3B } };

static uint32_t ItemAddRef(Item *self) { return __sync_add_and_fetch(&self->refs, 1); }

static uint32_t ItemRelease(Item *self)
{
    int n = __sync_sub_and_fetch(&self->refs, 1);
    if (!n) { free(self->path); free(self); }
    return n;
}

static HRESULT ItemQueryInterface(Item *self, const GUID *iid, void **ppv)
{
    *ppv = NULL;
    if (memcmp(iid, &IID_IUnknown, sizeof *iid) && memcmp(iid, &IID_IShellItemImageFactory, sizeof *iid))
        return (HRESULT)0x80004002;   /* E_NOINTERFACE */
    ItemAddRef(self);
    *ppv = self;
    return S_OK;
}

/* size: width in the low 32 bits, height in the high ones. Flag 4 (SIIGBF_ICONONLY), a folder or
 * a file that libgdiplus cannot decode fail, so the caller keeps the icon. The picture is shrunk
 * to fit the size with its proportions kept (SIIGBF_RESIZETOFIT), never enlarged. */
static HRESULT ItemGetImage(Item *self, uint64_t size, int flags, HANDLE *bitmap)
{
    static uintptr_t token;
    struct stat st;
    *bitmap = NULL;
    if (flags & 4 || stat(self->path, &st) != 0 || S_ISDIR(st.st_mode)) return E_FAIL;
    if (!token)
    {
        GdiplusStartupInput input = { 1, NULL, 0, 0 };
        if (GdiplusStartup(&token, &input, NULL) != 0) return E_FAIL;
    }
    size_t n = strlen(self->path) + 2;
    WCHAR *name = malloc(n * sizeof(WCHAR));
    w32_wide(self->path, name, n);
    void *image = NULL, *scaled = NULL, *graphics = NULL;
    int status = GdipLoadImageFromFile(name, &image);
    free(name);
    if (status != 0) return E_FAIL;
    uint32_t w = 0, h = 0;
    GdipGetImageWidth(image, &w);
    GdipGetImageHeight(image, &h);
    double kw = (double)(uint32_t)size / w, kh = (double)(uint32_t)(size >> 32) / h;
    double k = kw < kh ? kw : kh;
    if (k > 1) k = 1;
    int sw = w * k + 0.5, sh = h * k + 0.5;
    if (sw < 1) sw = 1;
    if (sh < 1) sh = 1;
    W32BITMAP *b = calloc(1, sizeof *b + (size_t)sw * sh * 4);
    b->tag = W32_BITMAP_TAG; b->width = sw; b->height = sh;
    /* libgdiplus draws straight into the handle's rows: PixelFormat32bppPARGB (0xE200B), premultiplied BGRA */
    status = GdipCreateBitmapFromScan0(sw, sh, sw * 4, 0xE200B, b->bits, &scaled);
    if (!status) status = GdipGetImageGraphicsContext(scaled, &graphics);
    if (!status) status = GdipDrawImageRectI(graphics, image, 0, 0, sw, sh);
    if (graphics) GdipDeleteGraphics(graphics);
    if (scaled) GdipDisposeImage(scaled);
    GdipDisposeImage(image);
    if (status != 0) { free(b); return E_FAIL; }
    *bitmap = b;
    return S_OK;
}

static const ItemVtbl item_vtbl = { ItemQueryInterface, ItemAddRef, ItemRelease, ItemGetImage };

HRESULT SHCreateItemFromParsingName(const WCHAR *path, void *bind, const GUID *iid, void **ppv)
{
    *ppv = NULL;
    char *p = w32_path(path);
    if (access(p, F_OK) != 0) { free(p); return (HRESULT)0x80070002; }   /* FILE_NOT_FOUND */
    Item *item = malloc(sizeof *item);
    item->vtbl = &item_vtbl; item->refs = 1; item->path = p;
    HRESULT hr = ItemQueryInterface(item, iid, ppv);
    ItemRelease(item);
    return hr;
}
