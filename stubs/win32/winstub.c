/*
 * Stand-in for the user32.dll and gdi32.dll functions that Sylevik.exe P/Invokes, for running
 * under Mono on Linux (App.config maps both DLLs here with dllmap). Mono's own user32 and gdi32
 * lack these entry points, so each call would throw. Each function does the plain thing:
 * RegisterWindowMessage gives a stable id of 0xC000 or more per name, window and drawing calls
 * report success and change nothing.
 */
#include <stdint.h>
#include <stddef.h>

typedef void *HANDLE;

static int message_id(uint32_t hash)
{
    /* Registered message ids live in 0xC000..0xFFFF. */
    return 0xC000 + (int)(hash % 0x4000);
}

int RegisterWindowMessageA(const char *name)
{
    uint32_t h = 2166136261u;
    if (name == NULL) return 0;
    for (; *name; name++) { h ^= (unsigned char)*name; h *= 16777619u; }
    return message_id(h);
}

int RegisterWindowMessageW(const uint16_t *name)
{
    uint32_t h = 2166136261u;
    if (name == NULL) return 0;
    for (; *name; name++) { h ^= (unsigned char)(*name & 0xFF); h *= 16777619u; if (*name > 0xFF) { h ^= *name >> 8; h *= 16777619u; } }
    return message_id(h);
}

int RegisterWindowMessage(const char *name) { return RegisterWindowMessageA(name); }

int PostMessageA(HANDLE hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 1; }
int PostMessageW(HANDLE hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 1; }
int PostMessage(HANDLE hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 1; }

intptr_t SendMessageA(HANDLE hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 0; }
intptr_t SendMessageW(HANDLE hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 0; }
intptr_t SendMessage(HANDLE hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 0; }

int SetForegroundWindow(HANDLE hwnd) { return 1; }
int AllowSetForegroundWindow(int process_id) { return 1; }
int ReleaseCapture(void) { return 1; }

/* Device contexts: a non-null dummy handle that every other call accepts. */
static char dummy_dc;
HANDLE GetDC(HANDLE hwnd) { return &dummy_dc; }
int ReleaseDC(HANDLE hwnd, HANDLE hdc) { return 1; }
HANDLE CreateCompatibleDC(HANDLE hdc) { return &dummy_dc; }
int DeleteDC(HANDLE hdc) { return 1; }
HANDLE SelectObject(HANDLE hdc, HANDLE obj) { return obj; }
int DeleteObject(HANDLE obj) { return 1; }
int UpdateLayeredWindow(HANDLE hwnd, HANDLE hdc_dst, void *pt_dst, void *size, HANDLE hdc_src,
                        void *pt_src, uint32_t key, void *blend, uint32_t flags) { return 1; }

/* Taskbar flash and system metrics: nothing flashes, every metric reads 0. */
int FlashWindowEx(void *info) { return 1; }
int GetSystemMetrics(int index) { return 0; }
