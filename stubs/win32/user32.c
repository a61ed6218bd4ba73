/*
 * Stand-in for Windows' user32.dll on an X display (Xlib + XTest), built as libuser32.so.
 * Mono loads it for the agent's DllImport("user32.dll"). It implements only the functions
 * that the agent's Native classes (and stubs/uia) declare: windows are the display's top-level
 * windows (children of the root, topmost first), input is injected with XTest.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef BOOL (*WNDENUMPROC)(void *hwnd, intptr_t lparam);
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t dx, dy; uint32_t mouse_data, flags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

#define SW_MAXIMIZE 3
#define SW_RESTORE 9
#define GW_CHILD 5

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static XErrorHandler previous_handler;
static int x_error;

/* Sizes windows had before ShowWindow(SW_MAXIMIZE), given back by SW_RESTORE. */
static struct saved { Window w; int x, y; unsigned width, height; } saved[64];

/* Errors on our own connection (a window that has gone) are reported as a failed call. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) { x_error = 1; return 0; }
    return previous_handler ? previous_handler(d, e) : 0;
}

static Display *enter(void)
{
    pthread_mutex_lock(&lock);
    if (!dpy) dpy = XOpenDisplay(NULL);
    x_error = 0;
    if (dpy) previous_handler = XSetErrorHandler(on_error);
    return dpy;
}

static int leave(void)
{
    if (dpy) { XSync(dpy, False); XSetErrorHandler(previous_handler); }
    int ok = dpy && !x_error;
    pthread_mutex_unlock(&lock);
    return ok;
}

static int attributes(Window w, XWindowAttributes *a)
{
    return w && XGetWindowAttributes(dpy, w, a) && !x_error;
}

/* ── Windows ── */

BOOL EnumWindows(WNDENUMPROC callback, intptr_t lparam)
{
    Window root, parent, *children = NULL, *list = NULL;
    unsigned n = 0;
    if (enter() && XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &n) && n) {
        list = malloc(n * sizeof(Window));
        for (unsigned i = 0; i < n; i++) list[i] = children[n - 1 - i]; /* Xlib: bottom first */
        XFree(children);
    }
    leave();
    for (unsigned i = 0; list && i < n; i++)
        if (!callback((void *)list[i], lparam)) break;
    free(list);
    return 1;
}

BOOL IsWindowVisible(void *hwnd)
{
    XWindowAttributes a;
    int viewable = enter() && attributes((Window)hwnd, &a) && a.map_state == IsViewable;
    return leave() && viewable;
}

/* The first 32-bit item of a window property; 0 when the window has none. */
static long first_long(Window w, const char *name, Atom type)
{
    Atom actual; int format; unsigned long count, after; unsigned char *data = NULL;
    long value = 0;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 1, False,
            type, &actual, &format, &count, &after, &data) == Success && data) {
        if (count && format == 32) value = *(long *)data;
        XFree(data);
    }
    return value;
}

BOOL IsIconic(void *hwnd)
{
    int iconic = enter() && first_long((Window)hwnd, "WM_STATE", AnyPropertyType) == IconicState;
    return leave() && iconic;
}

/* The window's name (_NET_WM_NAME, else WM_NAME) as UTF-16; returns its length. */
static int window_text(Window w, WCHAR *out, int max)
{
    Atom type; int format; unsigned long count, after; unsigned char *name = NULL;
    char *plain = NULL;
    XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 1024, False,
        XInternAtom(dpy, "UTF8_STRING", False), &type, &format, &count, &after, &name);
    if (!name && XFetchName(dpy, w, &plain) && plain) name = (unsigned char *)plain;
    int n = 0;
    for (unsigned char *p = name; p && *p; ) {
        uint32_t c = *p++;
        if (!plain && c >= 0xC0) {
            int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            c &= 0x3F >> extra;
            while (extra-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        }
        if (c >= 0x10000) {
            if (out && n + 2 < max) { out[n] = 0xD800 | ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 | (c & 0x3FF); }
            n += 2;
        } else {
            if (out && n + 1 < max) out[n] = c;
            n++;
        }
    }
    if (name) XFree(name);
    return n;
}

int GetWindowTextLengthW(void *hwnd)
{
    int n = enter() ? window_text((Window)hwnd, NULL, 0) : 0;
    return leave() ? n : 0;
}

int GetWindowTextW(void *hwnd, WCHAR *buffer, int max)
{
    if (max <= 0) return 0;
    int n = enter() ? window_text((Window)hwnd, buffer, max) : 0;
    if (!leave()) n = 0;
    if (n > max - 1) n = max - 1;
    buffer[n] = 0;
    return n;
}

BOOL GetWindowRect(void *hwnd, RECT *rect)
{
    XWindowAttributes a;
    Window child;
    int x = 0, y = 0;
    int ok = enter() && attributes((Window)hwnd, &a)
        && XTranslateCoordinates(dpy, (Window)hwnd, a.root, 0, 0, &x, &y, &child);
    if (ok) { rect->left = x; rect->top = y; rect->right = x + a.width; rect->bottom = y + a.height; }
    return leave() && ok;
}

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    uint32_t found = enter() ? (uint32_t)first_long((Window)hwnd, "_NET_WM_PID", XA_CARDINAL) : 0;
    if (!leave()) found = 0;
    if (pid) *pid = found;
    return found;
}

/* GW_CHILD: the topmost child window (under Mono, a Form's Handle is the child of its top-level window). */
void *GetWindow(void *hwnd, uint32_t cmd)
{
    Window root, parent, *children = NULL, found = 0;
    unsigned n = 0;
    if (enter() && cmd == GW_CHILD && XQueryTree(dpy, (Window)hwnd, &root, &parent, &children, &n)) {
        if (n) found = children[n - 1];
        if (children) XFree(children);
    }
    return leave() ? (void *)found : NULL;
}

BOOL SetForegroundWindow(void *hwnd)
{
    if (enter()) {
        XRaiseWindow(dpy, (Window)hwnd);
        XSetInputFocus(dpy, (Window)hwnd, RevertToParent, CurrentTime);
    }
    return leave();
}

BOOL ShowWindow(void *hwnd, int cmd)
{
    Window w = (Window)hwnd;
    XWindowAttributes a;
    int was_visible = enter() && attributes(w, &a) && a.map_state == IsViewable;
    struct saved *slot = NULL, *free_slot = NULL;
    for (int i = 0; i < 64; i++) {
        if (saved[i].w == w) slot = &saved[i];
        if (!saved[i].w && !free_slot) free_slot = &saved[i];
    }
    if (cmd == SW_MAXIMIZE && was_visible) {
        Window child;
        if (!slot && (slot = free_slot)) {
            slot->w = w;
            XTranslateCoordinates(dpy, w, a.root, 0, 0, &slot->x, &slot->y, &child);
            slot->width = a.width;
            slot->height = a.height;
        }
        XMoveResizeWindow(dpy, w, 0, 0, DisplayWidth(dpy, DefaultScreen(dpy)), DisplayHeight(dpy, DefaultScreen(dpy)));
    } else if (cmd == SW_RESTORE && dpy) {
        XMapRaised(dpy, w);
        if (slot) {
            XMoveResizeWindow(dpy, w, slot->x, slot->y, slot->width, slot->height);
            slot->w = 0;
        }
    }
    leave();
    return was_visible;
}

/* ── Input ── */

BOOL SetCursorPos(int x, int y)
{
    if (enter()) XTestFakeMotionEvent(dpy, -1, x, y, CurrentTime);
    return leave();
}

static KeySym vk_keysym(uint16_t vk)
{
    if (vk >= 0x30 && vk <= 0x39) return XK_0 + (vk - 0x30);
    if (vk >= 0x41 && vk <= 0x5A) return XK_a + (vk - 0x41);
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x7B) return XK_F1 + (vk - 0x70);
    switch (vk) {
    case 0x08: return XK_BackSpace;   case 0x09: return XK_Tab;        case 0x0D: return XK_Return;
    case 0x10: case 0xA0: return XK_Shift_L;   case 0xA1: return XK_Shift_R;
    case 0x11: case 0xA2: return XK_Control_L; case 0xA3: return XK_Control_R;
    case 0x12: case 0xA4: return XK_Alt_L;     case 0xA5: return XK_Alt_R;
    case 0x13: return XK_Pause;       case 0x14: return XK_Caps_Lock;  case 0x1B: return XK_Escape;
    case 0x20: return XK_space;       case 0x21: return XK_Prior;      case 0x22: return XK_Next;
    case 0x23: return XK_End;         case 0x24: return XK_Home;       case 0x25: return XK_Left;
    case 0x26: return XK_Up;          case 0x27: return XK_Right;      case 0x28: return XK_Down;
    case 0x2D: return XK_Insert;      case 0x2E: return XK_Delete;     case 0x5B: return XK_Super_L;
    case 0x5C: return XK_Super_R;     case 0x6A: return XK_KP_Multiply; case 0x6B: return XK_KP_Add;
    case 0x6D: return XK_KP_Subtract; case 0x6E: return XK_KP_Decimal; case 0x6F: return XK_KP_Divide;
    case 0x90: return XK_Num_Lock;    case 0x91: return XK_Scroll_Lock; case 0xBA: return XK_semicolon;
    case 0xBB: return XK_equal;       case 0xBC: return XK_comma;      case 0xBD: return XK_minus;
    case 0xBE: return XK_period;      case 0xBF: return XK_slash;      case 0xC0: return XK_grave;
    case 0xDB: return XK_bracketleft; case 0xDC: return XK_backslash;  case 0xDD: return XK_bracketright;
    case 0xDE: return XK_apostrophe;
    }
    return NoSymbol;
}

static KeySym char_keysym(uint16_t c)
{
    if (c == '\n' || c == '\r') return XK_Return;
    if (c == '\t') return XK_Tab;
    if (c == '\b') return XK_BackSpace;
    if ((c >= 0x20 && c <= 0x7E) || (c >= 0xA0 && c <= 0xFF)) return c;
    return c < 0x20 ? NoSymbol : 0x01000000 | c;
}

static void buttons(unsigned button, unsigned times)
{
    while (times--) {
        XTestFakeButtonEvent(dpy, button, True, CurrentTime);
        XTestFakeButtonEvent(dpy, button, False, CurrentTime);
    }
}

static void send_mouse(const MOUSEINPUT *m)
{
    int data = (int32_t)m->mouse_data;
    unsigned notches = abs(data) / 120 ? abs(data) / 120 : 1;
    if (m->flags & 0x0002) XTestFakeButtonEvent(dpy, 1, True, CurrentTime);   /* LEFTDOWN */
    if (m->flags & 0x0004) XTestFakeButtonEvent(dpy, 1, False, CurrentTime);  /* LEFTUP */
    if (m->flags & 0x0008) XTestFakeButtonEvent(dpy, 3, True, CurrentTime);   /* RIGHTDOWN */
    if (m->flags & 0x0010) XTestFakeButtonEvent(dpy, 3, False, CurrentTime);  /* RIGHTUP */
    if ((m->flags & 0x0800) && data) buttons(data > 0 ? 4 : 5, notches);     /* WHEEL: positive is up */
    if ((m->flags & 0x1000) && data) buttons(data > 0 ? 7 : 6, notches);     /* HWHEEL: positive is right */
}

static void send_key(const KEYBDINPUT *k)
{
    int unicode = k->flags & 0x0004, up = k->flags & 0x0002;
    KeySym sym = unicode ? char_keysym(k->scan) : vk_keysym(k->vk);
    KeyCode code = sym == NoSymbol ? 0 : XKeysymToKeycode(dpy, sym);
    if (!code) return; /* not in the keymap: skipped */
    int shift = unicode && XkbKeycodeToKeysym(dpy, code, 0, 0) != sym && XkbKeycodeToKeysym(dpy, code, 0, 1) == sym;
    KeyCode shift_code = XKeysymToKeycode(dpy, XK_Shift_L);
    if (shift && !up) XTestFakeKeyEvent(dpy, shift_code, True, CurrentTime);
    XTestFakeKeyEvent(dpy, code, !up, CurrentTime);
    if (shift && up) XTestFakeKeyEvent(dpy, shift_code, False, CurrentTime);
}

uint32_t SendInput(uint32_t count, const INPUT *inputs, int size)
{
    if (size != sizeof(INPUT) || !enter()) { leave(); return 0; }
    for (uint32_t i = 0; i < count; i++) {
        if (inputs[i].type == 0) send_mouse(&inputs[i].u.mi);
        else if (inputs[i].type == 1) send_key(&inputs[i].u.ki);
    }
    return leave() ? count : 0;
}

BOOL DestroyIcon(void *icon)
{
    (void)icon;
    return 1;
}
