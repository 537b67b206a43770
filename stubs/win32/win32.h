/* Stand-in for the Windows DLLs (kernel32, user32, shell32, shlwapi, comctl32, uxtheme, dwmapi,
 * gdi32, query, mpr) on Linux: types and helpers shared by the files of stubs/win32, which gcc
 * builds into libwin32.so (see Makefile; Obdara.exe.config maps the DLL names to it), and the
 * stand-in's own bitmap handle (made by shell.c's thumbnails, read and freed by ui.c's gdi32 calls).
 * Mono reads errno as the "last error" of a SetLastError import: the stand-in sets Win32 codes there. */
#ifndef WIN32_STANDIN_H
#define WIN32_STANDIN_H
#include <stdint.h>
#include <stddef.h>

typedef uint16_t WCHAR;
typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;
typedef int32_t HRESULT;
typedef struct { uint32_t lo, hi; } FILETIME;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_FAIL ((HRESULT)0x80004005)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define INVALID_HANDLE ((HANDLE)(intptr_t)-1)

#define FILE_ATTRIBUTE_READONLY 0x1
#define FILE_ATTRIBUTE_HIDDEN 0x2
#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_ARCHIVE 0x20
#define FILE_ATTRIBUTE_NORMAL 0x80
#define FILE_ATTRIBUTE_REPARSE_POINT 0x400

/* UTF-16 name -> UTF-8 POSIX path (malloc'd): "\\?\" and "\\?\UNC\" dropped, '\' taken as '/'. */
char *w32_path(const WCHAR *w);
/* UTF-8 -> UTF-16 into out (max units, NUL included). */
void w32_wide(const char *s, WCHAR *out, size_t max);
/* errno of a failed POSIX call on path -> Win32 error code (2 or 3 for a missing name...). */
int w32_error(int e, const char *path);
/* Windows attributes of a name, from lstat/stat; returns (DWORD)-1 and sets errno if absent. */
DWORD w32_attributes(const char *path);
FILETIME w32_filetime(long sec, long nsec);
/* Whether a name may be read or changed: its mode has the owner's bit (S_IRUSR, S_IWUSR) (the stand-in applies it
 * even to root, as a Windows access check would). */
int w32_allowed(const char *path, int bit);
int w32_writable(const char *path);
/* Copies a file or a tree, removes a tree, moves (rename or copy+remove): 0 or a Win32 error. */
int w32_copy_tree(const char *src, const char *dst);
int w32_remove_tree(const char *path);
int w32_move(const char *src, const char *dst);

/* A bitmap handle of the stand-in: top-down rows of 32-bit BGRA pixels, known by its tag. */
#define W32_BITMAP_TAG 0x504D4257   /* "WBMP" */
typedef struct { uint32_t tag; int width, height; uint8_t bits[]; } W32BITMAP;
#endif
