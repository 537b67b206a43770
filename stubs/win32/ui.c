/* Stand-in for user32.dll, gdi32.dll, comctl32.dll, uxtheme.dll, dwmapi.dll and query.dll on Linux:
 * plain answers that let the program go on (Mono's Forms windows are no Win32 windows): messages
 * answer 0, menus track nothing, hooks are accepted and never called, themes and DWM accept
 * quietly, icons, image lists, DCs and Windows Search filters are absent. GetObjectA, GetDIBits
 * and DeleteObject read and free the stand-in's own bitmaps (the thumbnails of shell.c). */
#include "win32.h"
#include <errno.h>
#include <stdlib.h>
#include <string.h>

intptr_t SendMessageW(HANDLE hwnd, uint32_t msg, uintptr_t wparam, intptr_t lparam) { return 0; }
BOOL GetWindowRect(HANDLE hwnd, int *rect) { memset(rect, 0, 4 * sizeof(int)); errno = 1400; return 0; }  /* INVALID_WINDOW_HANDLE */
HANDLE CreatePopupMenu(void) { return (HANDLE)1; }
BOOL DestroyMenu(HANDLE menu) { return 1; }
BOOL TrackPopupMenuEx(HANDLE menu, uint32_t flags, int x, int y, HANDLE hwnd, void *tpm) { return 0; }
HANDLE SetWindowsHookExA(int id, void *proc, HANDLE module, DWORD thread) { return (HANDLE)1; }
BOOL UnhookWindowsHookEx(HANDLE hook) { return 1; }
intptr_t CallNextHookEx(HANDLE hook, int code, uintptr_t wparam, intptr_t lparam) { return 0; }
HANDLE WindowFromPoint(int64_t point) { return NULL; }
HANDLE GetParent(HANDLE hwnd) { return NULL; }
HANDLE GetAncestor(HANDLE hwnd, uint32_t flags) { return NULL; }
int GetClassNameW(HANDLE hwnd, WCHAR *name, int max) { if (max > 0) name[0] = 0; return 0; }
void SwitchToThisWindow(HANDLE hwnd, BOOL altTab) { }
HANDLE GetDC(HANDLE hwnd) { return NULL; }
int ReleaseDC(HANDLE hwnd, HANDLE dc) { return 1; }
BOOL DestroyIcon(HANDLE icon) { return 1; }

static W32BITMAP *own(HANDLE object) { W32BITMAP *b = object; return b && b->tag == W32_BITMAP_TAG ? b : NULL; }

BOOL DeleteObject(HANDLE object)
{
    W32BITMAP *b = own(object);
    if (b) { b->tag = 0; free(b); }
    return 1;
}

typedef struct { int type, width, height, widthBytes; uint16_t planes, bitsPixel; void *bits; } BITMAP;

int GetObjectA(HANDLE object, int size, void *out)
{
    W32BITMAP *b = own(object);
    if (!b) return 0;
    BITMAP bm = { 0, b->width, b->height, b->width * 4, 1, 32, b->bits };
    memcpy(out, &bm, sizeof bm);
    return sizeof bm;
}

/* Copies rows of 32-bit pixels: a negative height in the caller's BITMAPINFO asks for them
 * top-down, a positive one bottom-up; start and lines count in that order. */
int GetDIBits(HANDLE dc, HANDLE bitmap, uint32_t start, uint32_t lines, void *bits, void *info, uint32_t usage)
{
    W32BITMAP *b = own(bitmap);
    if (!b) return 0;
    int topDown = ((int32_t *)info)[2] < 0, stride = b->width * 4;
    if (lines > b->height - start) lines = b->height - start;
    for (uint32_t i = 0; i < lines; i++)
    {
        int row = topDown ? start + i : b->height - 1 - (start + i);
        memcpy((uint8_t *)bits + (size_t)i * stride, b->bits + (size_t)row * stride, stride);
    }
    return lines;
}
HANDLE ImageList_GetIcon(HANDLE list, int index, uint32_t flags) { return NULL; }
HRESULT SetWindowTheme(HANDLE hwnd, const WCHAR *app, const WCHAR *list) { return S_OK; }
HRESULT DwmSetWindowAttribute(HANDLE hwnd, DWORD attribute, const void *value, DWORD size) { return S_OK; }
HRESULT LoadIFilter(const WCHAR *path, void *outer, void **filter) { *filter = NULL; return (HRESULT)0x80004005; }  /* E_FAIL: no filter */
