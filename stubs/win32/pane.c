/* Stand-in for the calls that FilePane declares itself, on Linux: mpr.dll's network browsing
 * (WNetOpenEnumW, WNetEnumResourceW, WNetCloseEnum) and shell32.dll's SHObjectProperties.
 * The network holds one machine, this one (\\<hostname>, from gethostname), which shares nothing;
 * property sheets are not shown. */
#include "win32.h"
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct
{
    DWORD dwScope, dwType, dwDisplayType, dwUsage;
    WCHAR *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCEW;

#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259

typedef struct { int left; } NETENUM;   /* entries still to give: 1 at the root, 0 elsewhere */

DWORD WNetOpenEnumW(DWORD scope, DWORD type, DWORD usage, NETRESOURCEW *from, HANDLE *handle)
{
    NETENUM *e = malloc(sizeof *e);
    e->left = from == NULL;
    *handle = e;
    return 0;
}

DWORD WNetEnumResourceW(HANDLE handle, DWORD *count, void *buffer, DWORD *size)
{
    NETENUM *e = handle;
    if (!e->left) { *count = 0; return ERROR_NO_MORE_ITEMS; }
    char host[256] = "\\\\";
    gethostname(host + 2, sizeof host - 3);
    size_t len = strlen(host) + 2;   /* w32_wide keeps room for a surrogate pair */
    DWORD need = sizeof(NETRESOURCEW) + len * sizeof(WCHAR);
    if (*size < need) { *size = need; return ERROR_MORE_DATA; }
    /* the name follows the structure in the caller's buffer, as Windows lays it out */
    NETRESOURCEW *r = buffer;
    memset(r, 0, sizeof *r);
    r->dwScope = 2; r->dwType = 1; r->dwDisplayType = 2; r->dwUsage = 2;   /* GLOBALNET, DISK, SERVER, CONTAINER */
    r->lpRemoteName = (WCHAR *)(r + 1);
    w32_wide(host, r->lpRemoteName, len);
    e->left = 0;
    *count = 1;
    return 0;
}

DWORD WNetCloseEnum(HANDLE handle) { free(handle); return 0; }

BOOL SHObjectProperties(HANDLE hwnd, DWORD type, const WCHAR *name, const WCHAR *page) { return 0; }
