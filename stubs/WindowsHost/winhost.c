/* Stand-in for the Windows host: the user32, kernel32 and wininet entry points that the
 * project's DllImports name, for Mono on Linux (mapped there by the dllmap entries in the
 * .config beside each assembly). It keeps a table of windows (handle, parent, class, text,
 * style, control id) and the cache entries, and routes to the IE stand-in (stubs/csExWB)
 * through the callbacks that it registers when it loads:
 * - messages posted to a window of another class than the system ones ("Internet
 *   Explorer_Server") go to the window procedure callback, which queues them to the control;
 * - winhost_get_open_file_name opens the common file dialog (#32770 with an Edit and OK/Cancel
 *   buttons); WM_CHAR types into the Edit, BM_CLICK on OK or Cancel closes the dialog and hands
 *   the typed path (or nothing) to the file dialog callback;
 * - the cache entries are the IE stand-in's cookies, "Cookie:anonymous@host/path" (session
 *   cookies are kept apart: they are not enumerated and go when the browser session ends);
 *   dropping one calls the cookie callback, which removes those cookies from the jar;
 * - the cookie privacy template per zone and party, starting at PRIVACY_TEMPLATE_MEDIUM. */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar;
typedef intptr_t HWND;
typedef int (*WNDENUMPROC)(HWND, intptr_t);
typedef void (*WNDPROC)(HWND, uint32_t, intptr_t, intptr_t);
typedef void (*FILEDIALOGPROC)(HWND, const wchar *);
typedef void (*COOKIEPROC)(const wchar *, int);

#define MAX_WINDOWS 256
#define MAX_ENTRIES 256
#define TEXT_LENGTH 520
#define WS_VISIBLE 0x10000000
#define GWL_ID (-12)
#define GWL_STYLE (-16)
#define WM_CHAR 0x102
#define BM_CLICK 0xF5
#define IDOK 1
#define INTERNET_OPTION_END_BROWSER_SESSION 42
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_INTERNET_INVALID_OPTION 12009
#define COOKIE_CACHE_ENTRY 0x00100000

struct window {
    HWND hwnd, parent;
    int style, id, host;  /* host: a window of the IE stand-in's own controls (only its parent is known) */
    wchar cls[64], text[TEXT_LENGTH];
};

struct entry {
    wchar *url;
    int session;
};

/* INTERNET_CACHE_ENTRY_INFOW */
struct cache_entry_info {
    uint32_t dwStructSize;
    wchar *lpszSourceUrlName, *lpszLocalFileName;
    uint32_t CacheEntryType, dwUseCount, dwHitRate, dwSizeLow, dwSizeHigh;
    uint32_t LastModifiedTime[2], ExpireTime[2], LastAccessTime[2], LastSyncTime[2];
    wchar *lpHeaderInfo;
    uint32_t dwHeaderInfoSize;
    wchar *lpszFileExtension;
    uint32_t dwExemptDelta;
};

struct enumeration {
    wchar pattern[16];
    int has_pattern, next;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct window windows[MAX_WINDOWS];
static int window_count;
static HWND next_hwnd = 0x40000000; /* above every X11 window id, so no control's handle collides */
static HWND focus;
static struct entry entries[MAX_ENTRIES];
static uint32_t privacy[5][2] = { { 3, 3 }, { 3, 3 }, { 3, 3 }, { 3, 3 }, { 3, 3 } };
static WNDPROC window_proc;
static FILEDIALOGPROC file_dialog_proc;
static COOKIEPROC cookie_proc;

static size_t wlen(const wchar *s) { size_t n = 0; while (s[n]) n++; return n; }

static wchar lower(wchar c) { return c >= 'A' && c <= 'Z' ? c + 32 : c; }

static int wprefix(const wchar *s, const wchar *prefix)
{
    for (; *prefix; s++, prefix++) if (lower(*s) != lower(*prefix)) return 0;
    return 1;
}

static int wequal(const wchar *a, const wchar *b) { return wprefix(a, b) && wlen(a) == wlen(b); }

static void wcopy(wchar *to, const wchar *from, size_t size)
{
    size_t n = 0;
    for (; from && from[n] && n + 1 < size; n++) to[n] = from[n];
    to[n] = 0;
}

static void widen(wchar *to, const char *from, size_t size)
{
    size_t n = 0;
    for (; from[n] && n + 1 < size; n++) to[n] = (unsigned char)from[n];
    to[n] = 0;
}

static const wchar COOKIE[] = { 'c', 'o', 'o', 'k', 'i', 'e', ':', 0 };
static const wchar VISITED[] = { 'v', 'i', 's', 'i', 't', 'e', 'd', ':', 0 };
static const wchar EDIT[] = { 'E', 'd', 'i', 't', 0 };
static const wchar BUTTON[] = { 'B', 'u', 't', 't', 'o', 'n', 0 };
static const wchar DIALOG[] = { '#', '3', '2', '7', '7', '0', 0 };

static struct window *find(HWND hwnd)
{
    for (int i = 0; i < window_count; i++) if (windows[i].hwnd == hwnd) return &windows[i];
    errno = ERROR_INVALID_WINDOW_HANDLE;
    return NULL;
}

static HWND create(HWND parent, const wchar *cls, const wchar *text, int style, int id)
{
    if (window_count == MAX_WINDOWS) return 0;
    struct window *w = &windows[window_count++];
    memset(w, 0, sizeof *w);
    w->hwnd = next_hwnd++;
    w->parent = parent;
    w->style = style;
    w->id = id;
    wcopy(w->cls, cls, 64);
    wcopy(w->text, text, TEXT_LENGTH);
    return w->hwnd;
}

/* Removes the window and every window under it. */
static void destroy(HWND hwnd)
{
    for (int i = 0; i < window_count; i++) if (windows[i].parent == hwnd) { destroy(windows[i].hwnd); i = -1; }
    for (int i = 0; i < window_count; i++)
        if (windows[i].hwnd == hwnd) { windows[i] = windows[--window_count]; break; }
    if (focus == hwnd) focus = 0;
}

/* ---- Called by the IE stand-in ---- */

void winhost_register(WNDPROC window, FILEDIALOGPROC file_dialog, COOKIEPROC cookie)
{
    window_proc = window;
    file_dialog_proc = file_dialog;
    cookie_proc = cookie;
}

HWND winhost_create_window(HWND parent, const wchar *cls, const wchar *text, int style, int id)
{
    pthread_mutex_lock(&lock);
    HWND hwnd = create(parent, cls, text, style, id);
    pthread_mutex_unlock(&lock);
    return hwnd;
}

void winhost_destroy_window(HWND hwnd)
{
    pthread_mutex_lock(&lock);
    destroy(hwnd);
    pthread_mutex_unlock(&lock);
}

/* A control's window and its parent, so that a search from an enclosing control finds the
 * windows under it. */
void winhost_set_parent(HWND hwnd, HWND parent)
{
    pthread_mutex_lock(&lock);
    struct window *w = find(hwnd);
    if (!w && create(parent, NULL, NULL, 0, 0)) { w = &windows[window_count - 1]; w->hwnd = hwnd; w->host = 1; }
    if (w) w->parent = parent;
    pthread_mutex_unlock(&lock);
}

/* GetOpenFileName's dialog, without waiting for it: the result comes to the file dialog
 * callback when it is closed. */
HWND winhost_get_open_file_name(void)
{
    static const wchar title[] = { 'C', 'h', 'o', 'o', 's', 'e', ' ', 'F', 'i', 'l', 'e', ' ', 't', 'o', ' ', 'U', 'p', 'l', 'o', 'a', 'd', 0 };
    static const wchar open[] = { '&', 'O', 'p', 'e', 'n', 0 }, cancel[] = { 'C', 'a', 'n', 'c', 'e', 'l', 0 };
    pthread_mutex_lock(&lock);
    HWND dialog = create(0, DIALOG, title, (int)0x96CC20C4, 0);
    create(dialog, EDIT, NULL, 0x50010080, 0x47C);
    create(dialog, BUTTON, open, 0x50010001, 1);
    create(dialog, BUTTON, cancel, 0x50010000, 2);
    pthread_mutex_unlock(&lock);
    return dialog;
}

/* A cookie the IE stand-in stored, as its cache entry name. */
void winhost_add_cookie_entry(const wchar *url, int session)
{
    pthread_mutex_lock(&lock);
    int free_slot = -1, i;
    for (i = 0; i < MAX_ENTRIES; i++)
    {
        if (entries[i].url && entries[i].session == session && wequal(entries[i].url, url)) break;
        if (!entries[i].url && free_slot < 0) free_slot = i;
    }
    if (i == MAX_ENTRIES && free_slot >= 0)
    {
        entries[free_slot].url = calloc(wlen(url) + 1, sizeof(wchar));
        wcopy(entries[free_slot].url, url, wlen(url) + 1);
        entries[free_slot].session = session;
    }
    pthread_mutex_unlock(&lock);
}

/* ---- user32 ---- */

/* The window procedures of the system classes (Edit, Button) and the IE stand-in's for the
 * others; called without the lock held. */
static intptr_t dispatch(HWND hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    pthread_mutex_lock(&lock);
    struct window *w = find(hwnd);
    if (!w)
    {
        pthread_mutex_unlock(&lock);
        return 0;
    }
    if (wequal(w->cls, EDIT) && msg == WM_CHAR)
    {
        size_t n = wlen(w->text);
        if (wparam == '\b' && n > 0) w->text[n - 1] = 0;
        else if (wparam >= ' ' && n + 1 < TEXT_LENGTH) { w->text[n] = (wchar)wparam; w->text[n + 1] = 0; }
    }
    else if (wequal(w->cls, BUTTON) && msg == BM_CLICK)
    {
        struct window *dialog = find(w->parent);
        if (dialog && wequal(dialog->cls, DIALOG))
        {
            HWND handle = dialog->hwnd;
            wchar path[TEXT_LENGTH] = { 0 };
            for (int i = 0; i < window_count; i++)
                if (windows[i].parent == handle && wequal(windows[i].cls, EDIT)) wcopy(path, windows[i].text, TEXT_LENGTH);
            int ok = w->id == IDOK;
            destroy(handle);
            pthread_mutex_unlock(&lock);
            if (file_dialog_proc) file_dialog_proc(handle, ok ? path : NULL);
            return 0;
        }
    }
    else if (!w->host && !wequal(w->cls, EDIT) && !wequal(w->cls, BUTTON) && !wequal(w->cls, DIALOG))
    {
        pthread_mutex_unlock(&lock);
        if (window_proc) window_proc(hwnd, msg, wparam, lparam);
        return 0;
    }
    pthread_mutex_unlock(&lock);
    return 0;
}

/* To the IE stand-in's windows the message is queued (its callback hands it to the control's
 * thread); the system classes handle it at once. */
int PostMessageA(HWND hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    pthread_mutex_lock(&lock);
    int exists = find(hwnd) != NULL;
    pthread_mutex_unlock(&lock);
    if (exists) dispatch(hwnd, msg, wparam, lparam);
    return exists;
}

intptr_t SendMessageW(HWND hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    return dispatch(hwnd, msg, wparam, lparam);
}

uint32_t MapVirtualKeyA(uint32_t code, uint32_t type)
{
    static const uint8_t keys[][2] = { { 0x08, 0x0E }, { 0x09, 0x0F }, { 0x0D, 0x1C }, { 0x21, 0x49 }, { 0x22, 0x51 }, { 0x23, 0x4F },
                                       { 0x24, 0x47 }, { 0x25, 0x4B }, { 0x26, 0x48 }, { 0x27, 0x4D }, { 0x28, 0x50 }, { 0x2E, 0x53 } };
    if (type != 0) return 0; /* MAPVK_VK_TO_VSC only */
    for (size_t i = 0; i < sizeof keys / sizeof keys[0]; i++) if (keys[i][0] == code) return keys[i][1];
    return 0;
}

HWND FindWindowExW(HWND parent, HWND after, const wchar *cls, const wchar *title)
{
    HWND found = 0;
    pthread_mutex_lock(&lock);
    int i = 0;
    while (after && i < window_count && windows[i++].hwnd != after) continue;
    for (; i < window_count && !found; i++)
    {
        struct window *w = &windows[i];
        if (w->parent == parent && (!cls || wequal(w->cls, cls)) && (!title || wequal(w->text, title))) found = w->hwnd;
    }
    pthread_mutex_unlock(&lock);
    return found;
}

HWND FindWindowExA(HWND parent, HWND after, const char *cls, const char *title)
{
    wchar wcls[64], wtitle[TEXT_LENGTH];
    if (cls) widen(wcls, cls, 64);
    if (title) widen(wtitle, title, TEXT_LENGTH);
    return FindWindowExW(parent, after, cls ? wcls : NULL, title ? wtitle : NULL);
}

int EnumWindows(WNDENUMPROC proc, intptr_t lparam)
{
    HWND top[MAX_WINDOWS];
    int count = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < window_count; i++) if (windows[i].parent == 0) top[count++] = windows[i].hwnd;
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < count; i++) if (!proc(top[i], lparam)) break;
    return 1;
}

int ShowWindow(HWND hwnd, int show)
{
    pthread_mutex_lock(&lock);
    struct window *w = find(hwnd);
    int was_visible = w && (w->style & WS_VISIBLE);
    if (w) w->style = show == 0 ? w->style & ~WS_VISIBLE : w->style | WS_VISIBLE;
    pthread_mutex_unlock(&lock);
    return was_visible;
}

int IsWindowVisible(HWND hwnd)
{
    pthread_mutex_lock(&lock);
    struct window *w = find(hwnd);
    int visible = w && (w->style & WS_VISIBLE);
    pthread_mutex_unlock(&lock);
    return visible;
}

int GetWindowTextW(HWND hwnd, wchar *text, int size)
{
    pthread_mutex_lock(&lock);
    struct window *w = find(hwnd);
    if (size > 0) wcopy(text, w ? w->text : NULL, size);
    pthread_mutex_unlock(&lock);
    return size > 0 ? (int)wlen(text) : 0;
}

int GetWindowLongA(HWND hwnd, int index)
{
    pthread_mutex_lock(&lock);
    struct window *w = find(hwnd);
    int value = !w ? 0 : index == GWL_STYLE ? w->style : index == GWL_ID ? w->id : 0;
    pthread_mutex_unlock(&lock);
    return value;
}

HWND GetDlgItem(HWND dialog, int id)
{
    HWND item = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < window_count && !item; i++) if (windows[i].parent == dialog && windows[i].id == id) item = windows[i].hwnd;
    pthread_mutex_unlock(&lock);
    return item;
}

HWND SetFocus(HWND hwnd)
{
    pthread_mutex_lock(&lock);
    HWND previous = focus;
    if (find(hwnd)) focus = hwnd;
    else previous = 0;
    pthread_mutex_unlock(&lock);
    return previous;
}

/* ---- kernel32 ---- */

int CloseHandle(intptr_t handle)
{
    if (handle == 0 || handle == -1)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    return 1;
}

/* ---- wininet ---- */

uint32_t PrivacyGetZonePreferenceW(uint32_t zone, uint32_t type, uint32_t *template, wchar *buffer, uint32_t *length)
{
    if (zone > 4 || type > 1) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    *template = privacy[zone][type];
    pthread_mutex_unlock(&lock);
    if (buffer && length && *length > 0) buffer[0] = 0;
    if (length) *length = 0;
    return 0;
}

uint32_t PrivacySetZonePreferenceW(uint32_t zone, uint32_t type, uint32_t template, const wchar *preference)
{
    if (zone > 4 || type > 1) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    privacy[zone][type] = template;
    pthread_mutex_unlock(&lock);
    return 0;
}

/* Drops the entries that match (a session's or a stored one) and tells the IE stand-in. */
static int drop_entries(const wchar *url, int session)
{
    wchar *dropped[MAX_ENTRIES];
    int count = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_ENTRIES; i++)
        if (entries[i].url && entries[i].session == session && (!url || wequal(entries[i].url, url)))
        {
            dropped[count++] = entries[i].url;
            entries[i].url = NULL;
        }
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < count; i++)
    {
        if (cookie_proc) cookie_proc(dropped[i], session);
        free(dropped[i]);
    }
    return count;
}

int InternetSetOptionA(intptr_t internet, int option, void *buffer, int length)
{
    if (option != INTERNET_OPTION_END_BROWSER_SESSION)
    {
        errno = ERROR_INTERNET_INVALID_OPTION;
        return 0;
    }
    drop_entries(NULL, 1);
    return 1;
}

/* The next stored entry at or after the enumeration's position that its pattern names
 * ("cookie:", "visited:", or none for the content entries), copied into the caller's buffer. */
static int next_entry(struct enumeration *e, struct cache_entry_info *info, int *size)
{
    pthread_mutex_lock(&lock);
    for (; e->next < MAX_ENTRIES; e->next++)
    {
        wchar *url = entries[e->next].url;
        if (!url || entries[e->next].session) continue;
        if (e->has_pattern ? !wprefix(url, e->pattern) : wprefix(url, COOKIE) || wprefix(url, VISITED)) continue;
        int needed = (int)(sizeof *info + (wlen(url) + 1) * sizeof(wchar));
        if (*size < needed)
        {
            *size = needed;
            pthread_mutex_unlock(&lock);
            errno = ERROR_INSUFFICIENT_BUFFER;
            return 0;
        }
        memset(info, 0, sizeof *info);
        info->dwStructSize = sizeof *info;
        info->lpszSourceUrlName = (wchar *)(info + 1);
        info->CacheEntryType = wprefix(url, COOKIE) ? COOKIE_CACHE_ENTRY : 0;
        wcopy(info->lpszSourceUrlName, url, wlen(url) + 1);
        *size = needed;
        e->next++;
        pthread_mutex_unlock(&lock);
        return 1;
    }
    pthread_mutex_unlock(&lock);
    errno = ERROR_NO_MORE_ITEMS;
    return 0;
}

struct enumeration *FindFirstUrlCacheEntryW(const wchar *pattern, struct cache_entry_info *info, int *size)
{
    struct enumeration *e = calloc(1, sizeof *e);
    e->has_pattern = pattern != NULL;
    wcopy(e->pattern, pattern, 16);
    if (next_entry(e, info, size)) return e;
    int error = errno;
    free(e);
    errno = error;
    return NULL;
}

int FindNextUrlCacheEntryW(struct enumeration *e, struct cache_entry_info *info, int *size)
{
    return next_entry(e, info, size);
}

int FindCloseUrlCache(struct enumeration *e)
{
    free(e);
    return 1;
}

int DeleteUrlCacheEntryW(const wchar *url)
{
    if (url && drop_entries(url, 0)) return 1;
    errno = ERROR_FILE_NOT_FOUND;
    return 0;
}
