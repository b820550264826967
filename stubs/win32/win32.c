/*
 * Stands in for the Windows API functions (user32, kernel32, winmm) that XnaUtils' NativeMethods
 * calls through P/Invoke; Mono on Linux has none of them. Built by build.sh into libwin32.so and
 * reached through the <dllmap> entries of XnaUtils.dll.config.
 *
 * Real work: GetAsyncKeyState asks the X server for the key and pointer-button state
 * (XQueryKeymap, XQueryPointer); GlobalMemoryStatusEx reads the machine's memory (sysinfo, and
 * /proc/self/statm for the process); QueryPerformanceCounter/Frequency read CLOCK_MONOTONIC in
 * nanoseconds; MonitorFromWindow/GetMonitorInfo report the X screen.
 * Plain (no native window system behind them here): SetCapture/ReleaseCapture keep the capture
 * window, SetClipboardViewer/ChangeClipboardChain keep the head of the viewer chain,
 * GetForegroundWindow answers the window that has the X input focus, GetCaretBlinkTime answers
 * the Windows default of 530 ms, timeBeginPeriod succeeds without doing anything.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <sys/sysinfo.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef void *HWND;

static pthread_mutex_t x_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *x_display;
static int x_tried;

/* One connection of our own, opened on first use; NULL where there is no X display. */
static Display *display(void)
{
    if (!x_tried) {
        x_tried = 1;
        x_display = XOpenDisplay(NULL);
    }
    return x_display;
}

/* Windows virtual-key code -> X keysym, for the keyboard keys (0 = none). */
static KeySym vk_keysym(int vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    switch (vk) {
    case 0x08: return XK_BackSpace;
    case 0x09: return XK_Tab;
    case 0x0D: return XK_Return;
    case 0x13: return XK_Pause;
    case 0x14: return XK_Caps_Lock;
    case 0x1B: return XK_Escape;
    case 0x20: return XK_space;
    case 0x21: return XK_Page_Up;
    case 0x22: return XK_Page_Down;
    case 0x23: return XK_End;
    case 0x24: return XK_Home;
    case 0x25: return XK_Left;
    case 0x26: return XK_Up;
    case 0x27: return XK_Right;
    case 0x28: return XK_Down;
    case 0x2D: return XK_Insert;
    case 0x2E: return XK_Delete;
    case 0x6A: return XK_KP_Multiply;
    case 0x6B: return XK_KP_Add;
    case 0x6D: return XK_KP_Subtract;
    case 0x6E: return XK_KP_Decimal;
    case 0x6F: return XK_KP_Divide;
    case 0xA0: return XK_Shift_L;
    case 0xA1: return XK_Shift_R;
    case 0xA2: return XK_Control_L;
    case 0xA3: return XK_Control_R;
    case 0xA4: return XK_Alt_L;
    case 0xA5: return XK_Alt_R;
    }
    return 0;
}

static int key_down(Display *d, const char keys[32], KeySym sym)
{
    KeyCode code = XKeysymToKeycode(d, sym);
    return code != 0 && (keys[code / 8] & (1 << (code % 8)));
}

/* High bit set while the key or mouse button is down now. */
short GetAsyncKeyState(int vk)
{
    int down = 0;
    pthread_mutex_lock(&x_lock);
    Display *d = display();
    if (d) {
        if ((vk >= 0x01 && vk <= 0x02) || (vk >= 0x04 && vk <= 0x06)) {
            Window root, child;
            int rx, ry, wx, wy;
            unsigned int mask = 0;
            XQueryPointer(d, DefaultRootWindow(d), &root, &child, &rx, &ry, &wx, &wy, &mask);
            /* VK_LBUTTON, VK_RBUTTON, VK_MBUTTON, VK_XBUTTON1, VK_XBUTTON2; X has no mask bits
               for buttons 8 and 9, so the side buttons read up. */
            switch (vk) {
            case 0x01: down = (mask & Button1Mask) != 0; break;
            case 0x02: down = (mask & Button3Mask) != 0; break;
            case 0x04: down = (mask & Button2Mask) != 0; break;
            }
        } else {
            char keys[32];
            XQueryKeymap(d, keys);
            /* VK_SHIFT, VK_CONTROL and VK_MENU stand for either side. */
            if (vk == 0x10) down = key_down(d, keys, XK_Shift_L) || key_down(d, keys, XK_Shift_R);
            else if (vk == 0x11) down = key_down(d, keys, XK_Control_L) || key_down(d, keys, XK_Control_R);
            else if (vk == 0x12) down = key_down(d, keys, XK_Alt_L) || key_down(d, keys, XK_Alt_R);
            else {
                KeySym sym = vk_keysym(vk);
                down = sym != 0 && key_down(d, keys, sym);
            }
        }
    }
    pthread_mutex_unlock(&x_lock);
    return down ? (short)0x8000 : 0;
}

static HWND capture_window;

HWND SetCapture(HWND window)
{
    HWND previous = capture_window;
    capture_window = window;
    return previous;
}

BOOL ReleaseCapture(void)
{
    capture_window = NULL;
    return 1;
}

static HWND clipboard_viewer;

/* Returns the viewer that was first in the chain before, which the new one passes messages to. */
HWND SetClipboardViewer(HWND window)
{
    HWND next = clipboard_viewer;
    clipboard_viewer = window;
    return next;
}

BOOL ChangeClipboardChain(HWND remove, HWND next)
{
    if (clipboard_viewer == remove) clipboard_viewer = next;
    return 0;
}

HWND GetForegroundWindow(void)
{
    Window focus = 0;
    int revert;
    pthread_mutex_lock(&x_lock);
    Display *d = display();
    if (d) XGetInputFocus(d, &focus, &revert);
    pthread_mutex_unlock(&x_lock);
    return (HWND)(uintptr_t)focus;
}

int GetCaretBlinkTime(void)
{
    return 530;
}

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t cbSize; RECT rcMonitor; RECT rcWork; uint32_t dwFlags; } MONITORINFO;

/* One monitor: the X default screen. */
HWND MonitorFromWindow(HWND window, uint32_t flags)
{
    return (HWND)1;
}

BOOL GetMonitorInfo(HWND monitor, MONITORINFO *info)
{
    if (info->cbSize != sizeof(MONITORINFO)) return 0;
    pthread_mutex_lock(&x_lock);
    Display *d = display();
    RECT r = { 0, 0, 0, 0 };
    if (d) {
        r.right = DisplayWidth(d, DefaultScreen(d));
        r.bottom = DisplayHeight(d, DefaultScreen(d));
    }
    pthread_mutex_unlock(&x_lock);
    if (!d) return 0;
    info->rcMonitor = r;
    info->rcWork = r;
    info->dwFlags = 1; /* MONITORINFOF_PRIMARY */
    return 1;
}

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
    uint64_t ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    struct sysinfo si;
    if (status->dwLength != sizeof(MEMORYSTATUSEX) || sysinfo(&si) != 0) return 0;
    uint64_t unit = si.mem_unit;
    uint64_t total = si.totalram * unit, avail = (si.freeram + si.bufferram) * unit;
    status->ullTotalPhys = total;
    status->ullAvailPhys = avail;
    status->dwMemoryLoad = total ? (uint32_t)(100 - avail * 100 / total) : 0;
    status->ullTotalPageFile = total + si.totalswap * unit;
    status->ullAvailPageFile = avail + si.freeswap * unit;
    /* The user address space of a 64-bit process, less what this process has mapped. */
    unsigned long pages = 0;
    FILE *f = fopen("/proc/self/statm", "r");
    if (f) {
        if (fscanf(f, "%lu", &pages) != 1) pages = 0;
        fclose(f);
    }
    status->ullTotalVirtual = (uint64_t)1 << 47;
    status->ullAvailVirtual = status->ullTotalVirtual - (uint64_t)pages * sysconf(_SC_PAGESIZE);
    status->ullAvailExtendedVirtual = 0;
    return 1;
}

BOOL QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = 1000000000;
    return 1;
}

BOOL QueryPerformanceCounter(int64_t *count)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    *count = (int64_t)ts.tv_sec * 1000000000 + ts.tv_nsec;
    return 1;
}

/* winmm: the timers here already have millisecond resolution; TIMERR_NOERROR. */
uint32_t timeBeginPeriod(uint32_t period)
{
    return 0;
}
