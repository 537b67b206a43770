/* Stand-in for user32.dll, gdi32.dll, comctl32.dll, uxtheme.dll, dwmapi.dll and query.dll on Linux:
 * plain answers that let the program go on (Mono's Forms windows are no Win32 windows): messages
 * answer 0, menus track nothing, hooks are accepted and never called, themes and DWM accept
 * quietly, icons, image lists, DCs and Windows Search filters are absent. */
#include "win32.h"
#include <errno.h>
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
BOOL DeleteObject(HANDLE object) { return 1; }
int GetObjectA(HANDLE object, int size, void *out) { return 0; }
int GetDIBits(HANDLE dc, HANDLE bitmap, uint32_t start, uint32_t lines, void *bits, void *info, uint32_t usage) { return 0; }
HANDLE ImageList_GetIcon(HANDLE list, int index, uint32_t flags) { return NULL; }
HRESULT SetWindowTheme(HANDLE hwnd, const WCHAR *app, const WCHAR *list) { return S_OK; }
HRESULT DwmSetWindowAttribute(HANDLE hwnd, DWORD attribute, const void *value, DWORD size) { return S_OK; }
HRESULT LoadIFilter(const WCHAR *path, void *outer, void **filter) { *filter = NULL; return (HRESULT)0x80004005; }  /* E_FAIL: no filter */
