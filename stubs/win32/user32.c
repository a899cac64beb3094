/* Stand-in for Windows' user32.dll under Mono: the calls NativeInput makes, done on the X display
   with XTest; each call is printed. Mono finds it as libuser32.so through LD_LIBRARY_PATH. */
#include <stdio.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>

static Display *display;
static Display *open_display(void) { if (!display) display = XOpenDisplay(NULL); return display; }
static void flush(void) { XFlush(display); }

int SetProcessDPIAware(void) { printf("user32: SetProcessDPIAware\n"); fflush(stdout); return 1; }
int LockWorkStation(void) { printf("user32: LockWorkStation\n"); fflush(stdout); return 1; }

int SetCursorPos(int x, int y)
{
    printf("user32: SetCursorPos %d %d\n", x, y); fflush(stdout);
    if (!open_display()) return 0;
    XTestFakeMotionEvent(display, -1, x, y, CurrentTime); flush(); return 1;
}

/* MOUSEEVENTF_*: LEFTDOWN 2, LEFTUP 4, RIGHTDOWN 8, RIGHTUP 0x10, MIDDLEDOWN 0x20, MIDDLEUP 0x40, WHEEL 0x800. */
void mouse_event(unsigned flags, int dx, int dy, int data, void *extra)
{
    static const unsigned bits[] = { 2, 4, 8, 0x10, 0x20, 0x40 }, buttons[] = { 1, 1, 3, 3, 2, 2 };
    printf("user32: mouse_event %#x %d\n", flags, data); fflush(stdout);
    if (!open_display()) return;
    for (int i = 0; i < 6; i++) if (flags & bits[i]) XTestFakeButtonEvent(display, buttons[i], i % 2 == 0, CurrentTime);
    if (flags & 0x800) { unsigned button = data > 0 ? 4 : 5; XTestFakeButtonEvent(display, button, 1, CurrentTime); XTestFakeButtonEvent(display, button, 0, CurrentTime); }
    flush();
}

/* Windows virtual-key codes to X keysyms; letters and digits share their ASCII codes. */
static KeySym keysym(unsigned char vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x70 && vk <= 0x7B) return XK_F1 + (vk - 0x70);
    switch (vk)
    {
        case 0x08: return XK_BackSpace; case 0x09: return XK_Tab; case 0x0D: return XK_Return; case 0x10: return XK_Shift_L;
        case 0x11: return XK_Control_L; case 0x12: return XK_Alt_L; case 0x1B: return XK_Escape; case 0x20: return XK_space;
        case 0x25: return XK_Left; case 0x26: return XK_Up; case 0x27: return XK_Right; case 0x28: return XK_Down;
        case 0x2E: return XK_Delete; case 0xBE: return XK_period; case 0xBC: return XK_comma; case 0xBD: return XK_minus;
    }
    return NoSymbol;
}

/* KEYEVENTF_KEYUP is 2. */
void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, void *extra)
{
    printf("user32: keybd_event %#x %s\n", vk, flags & 2 ? "up" : "down"); fflush(stdout);
    KeySym sym = keysym(vk);
    if (!open_display() || sym == NoSymbol) return;
    XTestFakeKeyEvent(display, XKeysymToKeycode(display, sym), !(flags & 2), CurrentTime); flush();
}
