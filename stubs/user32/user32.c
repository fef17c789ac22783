/* Stand-in for Windows' user32.dll: the calls PrileNix's Hotkey and Typer make, built into libuser32.so, which Mono
   loads for [DllImport("user32.dll")] through LD_LIBRARY_PATH. There is one window "in front" (this process's);
   what SendInput types goes to the file named by USER32_TYPED. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

#define WINDOW ((void *)0x5eed)
static const uint16_t TITLE[] = u"user32 stand-in window";
static struct { void *hwnd; int id; } keys[64];

int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk)
{
    for (int i = 0; i < 64; i++) if (keys[i].hwnd == hwnd && keys[i].id == id) return 0; /* already registered */
    for (int i = 0; i < 64; i++) if (!keys[i].hwnd) { keys[i].hwnd = hwnd; keys[i].id = id; return 1; }
    return 0;
}

int UnregisterHotKey(void *hwnd, int id)
{
    for (int i = 0; i < 64; i++) if (keys[i].hwnd == hwnd && keys[i].id == id) { keys[i].hwnd = 0; return 1; }
    return 0;
}

void *GetForegroundWindow(void) { return WINDOW; }
int SetForegroundWindow(void *hwnd) { return hwnd == WINDOW; }

int GetWindowTextW(void *hwnd, uint16_t *buf, int max)
{
    int n = 0;
    if (hwnd != WINDOW || max <= 0) return 0;
    while (TITLE[n] && n < max - 1) { buf[n] = TITLE[n]; n++; }
    buf[n] = 0;
    return n;
}

unsigned GetWindowThreadProcessId(void *hwnd, unsigned *pid)
{
    if (hwnd != WINDOW) return 0;
    if (pid) *pid = (unsigned)getpid();
    return (unsigned)getpid();
}

static void put_utf8(FILE *f, uint32_t c)
{
    if (c < 0x80) fputc(c, f);
    else if (c < 0x800) { fputc(0xC0 | c >> 6, f); fputc(0x80 | (c & 0x3F), f); }
    else if (c < 0x10000) { fputc(0xE0 | c >> 12, f); fputc(0x80 | (c >> 6 & 0x3F), f); fputc(0x80 | (c & 0x3F), f); }
    else { fputc(0xF0 | c >> 18, f); fputc(0x80 | (c >> 12 & 0x3F), f); fputc(0x80 | (c >> 6 & 0x3F), f); fputc(0x80 | (c & 0x3F), f); }
}

unsigned SendInput(unsigned n, INPUT *in, int size)
{
    static uint32_t high; /* a high surrogate waiting for its low half */
    if (size != (int)sizeof(INPUT)) return 0;
    const char *path = getenv("USER32_TYPED");
    FILE *f = path ? fopen(path, "ab") : NULL;
    for (unsigned i = 0; i < n; i++) {
        KEYBDINPUT *k = &in[i].u.ki;
        if (in[i].type != 1 || (k->dwFlags & 0x2) || !f) continue; /* keyboard key-downs only */
        if (k->dwFlags & 0x4) {
            uint32_t c = k->wScan;
            if (c >= 0xD800 && c < 0xDC00) { high = c; continue; }
            if (c >= 0xDC00 && c < 0xE000 && high) { c = 0x10000 + ((high - 0xD800) << 10) + (c - 0xDC00); high = 0; }
            put_utf8(f, c);
        }
        else if (k->wVk == 0x09) fputc('\t', f);
        else if (k->wVk == 0x0D) fputc('\n', f);
    }
    if (f) fclose(f);
    return n;
}
