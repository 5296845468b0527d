/* Stand-in for the Windows API (user32.dll, kernel32.dll, shell32.dll) when
 * BrataDex runs under Mono on Linux. This is NOT Windows code: Mono maps the
 * three DLL names to this library through the <dllmap> lines in
 * BrataDex.exe.config. Each function does the real work where Linux can
 * (MoveFileExW -> rename, SHGetFolderPathW -> $HOME/Documents) and answers
 * "nothing there" where only Windows has the thing (windows, atoms).
 * Build: gcc -shared -fPIC -O2 -o libwin32.so stubs/win32/win32.c
 * Signatures follow the C# [DllImport] declarations in src/: bool is a 4-byte
 * BOOL, strings with CharSet.Unicode are UTF-16 (2-byte units, not wchar_t). */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <pwd.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef BOOL (*ENUMPROC)(void *hwnd, void *lparam);

#define TRUE 1
#define FALSE 0
#define MAX_PATH 260
#define S_OK 0
#define E_FAIL ((int)0x80004005)
#define E_INVALIDARG ((int)0x80070057)

/* Windows error codes the C# side reads through Marshal.GetLastWin32Error
 * (Mono returns errno for SetLastError=true). */
#define ERROR_GEN_FAILURE 31
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NOT_SAME_DEVICE 17
#define ERROR_WRITE_PROTECT 19
#define ERROR_SHARING_VIOLATION 32
#define ERROR_INVALID_PARAMETER 87
#define ERROR_DISK_FULL 112
#define ERROR_ALREADY_EXISTS 183
#define ERROR_FILENAME_EXCED_RANGE 206
#define ERROR_IO_DEVICE 1117
#define ERROR_CANT_RESOLVE_FILENAME 1921

#define MOVEFILE_REPLACE_EXISTING 0x1

/* ---- UTF-16 <-> UTF-8 ------------------------------------------------ */

/* UTF-16 (NUL-terminated) to a fresh UTF-8 string; NULL on no memory. */
static char *utf8_aus(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;   /* 3 bytes per unit at most */
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD;                          /* lone surrogate */
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) {
            *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F);
        } else {
            *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = 0;
    return out;
}

/* UTF-8 to UTF-16 into out[max] with NUL; units written, or -1 if too long. */
static int utf16_nach(const char *s, WCHAR *out, int max)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p) {
        uint32_t c = *p++;
        int mehr = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (mehr) c &= 0x3F >> mehr;
        else if (c >= 0x80) c = 0xFFFD;          /* stray continuation byte */
        for (; mehr && (*p & 0xC0) == 0x80; mehr--) c = c << 6 | (*p++ & 0x3F);
        if (mehr) c = 0xFFFD;                    /* cut-off sequence */
        if (c >= 0x10000) {
            if (n + 2 >= max) return -1;
            c -= 0x10000;
            out[n++] = 0xD800 | c >> 10;
            out[n++] = 0xDC00 | (c & 0x3FF);
        } else {
            if (n + 1 >= max) return -1;
            out[n++] = (WCHAR)c;
        }
    }
    out[n] = 0;
    return n;
}

/* ---- kernel32 --------------------------------------------------------- */

static int windows_fehler(int e, const char *von)
{
    struct stat st;
    switch (e) {
    case ENOSPC: case EDQUOT: return ERROR_DISK_FULL;
    case ENOENT: return lstat(von, &st) == 0 ? ERROR_PATH_NOT_FOUND : ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EISDIR: return ERROR_ACCESS_DENIED;
    case EROFS: return ERROR_WRITE_PROTECT;
    case EBUSY: case ETXTBSY: return ERROR_SHARING_VIOLATION;
    case EXDEV: return ERROR_NOT_SAME_DEVICE;
    /* ENOTEMPTY is 39 on Linux, which the C# would read as a full disk. */
    case EEXIST: case ENOTEMPTY: return ERROR_ALREADY_EXISTS;
    case ENAMETOOLONG: return ERROR_FILENAME_EXCED_RANGE;
    case EINVAL: return ERROR_INVALID_PARAMETER;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    case EIO: return ERROR_IO_DEVICE;
    case ELOOP: return ERROR_CANT_RESOLVE_FILENAME;
    default: return ERROR_GEN_FAILURE;
    }
}

/* rename() always replaces; without MOVEFILE_REPLACE_EXISTING an existing
 * target is refused as on Windows. Other flags (copy across devices, delay
 * until reboot, write through) are not done: EXDEV gives error 17. */
BOOL MoveFileExW(const WCHAR *von, const WCHAR *nach, uint32_t flags)
{
    if (!von || !nach) { errno = ERROR_INVALID_PARAMETER; return FALSE; }
    char *a = utf8_aus(von), *b = utf8_aus(nach);
    int fehler = 0;
    struct stat st;
    if (!a || !b) fehler = ERROR_NOT_ENOUGH_MEMORY;
    else if (!(flags & MOVEFILE_REPLACE_EXISTING) && lstat(b, &st) == 0)
        fehler = ERROR_ALREADY_EXISTS;
    else if (rename(a, b) != 0)
        fehler = windows_fehler(errno, a);
    else if (strlen(b) > 4 && strcasecmp(b + strlen(b) - 4, ".exe") == 0 && stat(b, &st) == 0)
        chmod(b, st.st_mode | 0111);    /* Windows runs any .exe: here it must be executable */
    free(a);
    free(b);
    errno = fehler;                 /* last thing done: Mono reads it now */
    return fehler == 0;
}

/* No global atoms on Linux: 0 characters, empty text. */
uint32_t GlobalGetAtomNameW(uint16_t atom, WCHAR *text, int size)
{
    (void)atom;
    if (text && size > 0) text[0] = 0;
    return 0;
}

/* ---- shell32 ---------------------------------------------------------- */

/* Only CSIDL_PERSONAL (5, flags such as CSIDL_FLAG_CREATE 0x8000 allowed):
 * $HOME/Documents. The folder is not created, so a missing one is reported
 * by Dokumente.Pruefe as Fehlt. Buffer is MAX_PATH units, as on Windows. */
int SHGetFolderPathW(void *fenster, int csidl, void *token, uint32_t art, WCHAR *pfad)
{
    (void)fenster; (void)token; (void)art;
    if (!pfad) return E_INVALIDARG;
    pfad[0] = 0;
    if ((csidl & 0xFF) != 0x05) return E_INVALIDARG;
    const char *heim = getenv("HOME");
    if (!heim || !*heim) {
        struct passwd *pw = getpwuid(getuid());
        heim = pw ? pw->pw_dir : NULL;
    }
    if (!heim || !*heim) return E_FAIL;
    char voll[4 * MAX_PATH];
    int n = snprintf(voll, sizeof voll, "%s%sDocuments", heim,
                     heim[strlen(heim) - 1] == '/' ? "" : "/");
    if (n < 0 || n >= (int)sizeof voll || utf16_nach(voll, pfad, MAX_PATH) < 0) {
        pfad[0] = 0;
        return E_FAIL;
    }
    return S_OK;
}

/* ---- user32: no Windows windows on Linux ------------------------------ */

BOOL EnumWindows(ENUMPROC je, void *wert) { (void)je; (void)wert; return TRUE; }

uint32_t GetWindowThreadProcessId(void *fenster, uint32_t *pid)
{
    (void)fenster;
    if (pid) *pid = 0;
    return 0;
}

BOOL IsWindowVisible(void *fenster) { (void)fenster; return FALSE; }
BOOL IsIconic(void *fenster) { (void)fenster; return FALSE; }

BOOL GetClientRect(void *fenster, RECT *r)
{
    (void)fenster;
    if (r) memset(r, 0, sizeof *r);
    return FALSE;
}

BOOL GetWindowRect(void *fenster, RECT *r)
{
    (void)fenster;
    if (r) memset(r, 0, sizeof *r);
    return FALSE;
}

void *GetAncestor(void *fenster, uint32_t art) { (void)fenster; (void)art; return NULL; }
BOOL PrintWindow(void *fenster, void *dc, uint32_t art) { (void)fenster; (void)dc; (void)art; return FALSE; }
void *GetForegroundWindow(void) { return NULL; }
BOOL SetForegroundWindow(void *fenster) { (void)fenster; return FALSE; }
/* Returns whether the window was visible before: it was not. */
BOOL ShowWindow(void *fenster, int art) { (void)fenster; (void)art; return FALSE; }
BOOL ReleaseCapture(void) { return TRUE; }

/* C# declares (IntPtr, int, int, int) -> IntPtr; nothing answers. */
intptr_t SendMessage(void *fenster, int nachricht, int w, int l)
{
    (void)fenster; (void)nachricht; (void)w; (void)l;
    return 0;
}

/* Every query answers TRUE into the 4-byte BOOL, e.g. 0x1042
 * SPI_GETCLIENTAREAANIMATION: animations on. */
BOOL SystemParametersInfoW(int aktion, int wert, BOOL *antwort, int art)
{
    (void)aktion; (void)wert; (void)art;
    if (antwort) *antwort = TRUE;
    return TRUE;
}
