/* Stand-in for the Windows API (user32) functions that Capturix.Core.Interop.Native declares,
 * answered from the X server. Mono loads it as "user32.dll" from the program's folder.
 * Foreground window = input focus, titles = _NET_WM_NAME/WM_NAME, EnumWindows = XQueryTree of the
 * root (topmost first), rectangles = window geometry, mouse wheel = XTest buttons 4/5.
 * RegisterHotKey grabs the key on the root window; a press is posted to the registering window the
 * way Mono's PostMessage does (a ClientMessage of type _SWF_PostMessageAtom: hwnd, WM_HOTKEY, id,
 * lParam). Capture exclusion and foreground rights have no X counterpart and just succeed. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef BOOL (*WNDENUMPROC)(Window, intptr_t);

#define WM_HOTKEY 0x0312
#define MOUSEEVENTF_WHEEL 0x0800
#define MAX_HOTKEYS 64

static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int grab_failed;
static struct { Window hwnd; int id; KeyCode code; unsigned mods, vk, wmods; } hotkeys[MAX_HOTKEYS];
static int hotkey_count, loop_running;

static Display *display(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy;
}

static Window top_level(Window w)
{
    Window root, parent, *children;
    unsigned n;
    while (w && w != PointerRoot && XQueryTree(dpy, w, &root, &parent, &children, &n)) {
        if (children) XFree(children);
        if (parent == root) return w;
        w = parent;
    }
    return 0;
}

Window GetForegroundWindow(void)
{
    Window focus = 0;
    int revert;
    pthread_mutex_lock(&lock);
    if (display()) {
        XGetInputFocus(dpy, &focus, &revert);
        /* With focus PointerRoot (no window manager) keys go to the window under the pointer. */
        if (focus == PointerRoot || focus == None) {
            Window root, child = 0;
            int rx, ry, wx, wy;
            unsigned mask;
            XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &rx, &ry, &wx, &wy, &mask);
            focus = child;
        }
        focus = top_level(focus);
    }
    pthread_mutex_unlock(&lock);
    return focus;
}

/* Title as UTF-8: _NET_WM_NAME first, else WM_NAME. */
static char *title_utf8(Window w)
{
    Atom type, utf8 = XInternAtom(dpy, "UTF8_STRING", False);
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    char *name = NULL;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 1024, False, utf8,
                           &type, &format, &count, &after, &data) == Success && data && count) return (char *)data;
    if (data) XFree(data);
    if (XFetchName(dpy, w, &name) && name) return name;
    return NULL;
}

static int utf8_to_utf16(const unsigned char *s, uint16_t *out, int max)
{
    int n = 0;
    while (*s && n < max - 1) {
        uint32_t c = *s++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        while (extra-- && (*s & 0xC0) == 0x80) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000 && n < max - 2) { c -= 0x10000; out[n++] = 0xD800 | (c >> 10); c = 0xDC00 | (c & 0x3FF); }
        out[n++] = (uint16_t)c;
    }
    out[n] = 0;
    return n;
}

int GetWindowTextW(Window w, uint16_t *buffer, int max)
{
    int n = 0;
    if (max <= 0) return 0;
    buffer[0] = 0;
    pthread_mutex_lock(&lock);
    if (display() && w) {
        char *title = title_utf8(w);
        if (title) { n = utf8_to_utf16((unsigned char *)title, buffer, max); XFree(title); }
    }
    pthread_mutex_unlock(&lock);
    return n;
}

BOOL GetWindowRect(Window w, RECT *rect)
{
    XWindowAttributes a;
    Window child;
    int x, y;
    BOOL ok = 0;
    pthread_mutex_lock(&lock);
    if (display() && w && XGetWindowAttributes(dpy, w, &a)
        && XTranslateCoordinates(dpy, w, a.root, 0, 0, &x, &y, &child)) {
        rect->left = x; rect->top = y; rect->right = x + a.width; rect->bottom = y + a.height;
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

BOOL IsWindowVisible(Window w)
{
    XWindowAttributes a;
    BOOL visible = 0;
    pthread_mutex_lock(&lock);
    if (display() && w && XGetWindowAttributes(dpy, w, &a)) visible = a.map_state == IsViewable;
    pthread_mutex_unlock(&lock);
    return visible;
}

BOOL EnumWindows(WNDENUMPROC proc, intptr_t param)
{
    Window root, parent, *children = NULL;
    unsigned n = 0;
    pthread_mutex_lock(&lock);
    int ok = display() && XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &n);
    pthread_mutex_unlock(&lock);
    if (!ok) return 0;
    /* XQueryTree lists bottom to top; Windows enumerates topmost first. */
    for (int i = (int)n - 1; i >= 0; i--)
        if (!proc(children[i], param)) break;
    if (children) XFree(children);
    return 1;
}

void mouse_event(uint32_t flags, uint32_t dx, uint32_t dy, uint32_t data, uintptr_t extra)
{
    (void)dx; (void)dy; (void)extra;
    if (!(flags & MOUSEEVENTF_WHEEL)) return;
    pthread_mutex_lock(&lock);
    if (display()) {
        int delta = (int32_t)data, button = delta < 0 ? 5 : 4;
        for (int i = 0; i < abs(delta) / 120; i++) {
            XTestFakeButtonEvent(dpy, button, True, CurrentTime);
            XTestFakeButtonEvent(dpy, button, False, CurrentTime);
        }
        XSync(dpy, False);
    }
    pthread_mutex_unlock(&lock);
}

BOOL SetWindowDisplayAffinity(Window w, uint32_t affinity) { (void)w; (void)affinity; return 1; }
BOOL AllowSetForegroundWindow(uint32_t pid) { (void)pid; return 1; }

/* ---- hotkeys ---- */

static KeySym keysym_of(unsigned vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if ((vk >= '0' && vk <= '9') || vk == ' ') return vk;
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x21 && vk <= 0x28) {
        static const KeySym nav[] = { XK_Prior, XK_Next, XK_End, XK_Home, XK_Left, XK_Up, XK_Right, XK_Down };
        return nav[vk - 0x21];
    }
    switch (vk) {
    case 0x08: return XK_BackSpace; case 0x09: return XK_Tab; case 0x0D: return XK_Return;
    case 0x13: return XK_Pause; case 0x1B: return XK_Escape; case 0x2C: return XK_Print;
    case 0x2D: return XK_Insert; case 0x2E: return XK_Delete;
    }
    return NoSymbol;
}

static unsigned x_modifiers(unsigned mods)
{
    return (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) | (mods & 4 ? ShiftMask : 0) | (mods & 8 ? Mod4Mask : 0);
}

/* The grab must also hold with Caps Lock and Num Lock on. */
static const unsigned lock_variants[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static int on_grab_error(Display *d, XErrorEvent *e) { (void)d; if (e->error_code == BadAccess) grab_failed = 1; return 0; }

static void *hotkey_loop(void *unused)
{
    (void)unused;
    struct pollfd fd = { ConnectionNumber(dpy), POLLIN, 0 };
    Atom post = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    for (;;) {
        poll(&fd, 1, 100);
        pthread_mutex_lock(&lock);
        /* With every hotkey unregistered the thread ends; the next registration starts another. */
        if (hotkey_count == 0) { loop_running = 0; pthread_mutex_unlock(&lock); return NULL; }
        while (XPending(dpy)) {
            XEvent ev;
            XNextEvent(dpy, &ev);
            if (ev.type != KeyPress) continue;
            unsigned state = ev.xkey.state & (Mod1Mask | ControlMask | ShiftMask | Mod4Mask);
            for (int i = 0; i < hotkey_count; i++) {
                if (hotkeys[i].code != ev.xkey.keycode || hotkeys[i].mods != state) continue;
                XEvent msg = { 0 };
                msg.xclient.type = ClientMessage;
                msg.xclient.window = hotkeys[i].hwnd;
                msg.xclient.message_type = post;
                msg.xclient.format = 32;
                msg.xclient.data.l[0] = (long)hotkeys[i].hwnd;
                msg.xclient.data.l[1] = WM_HOTKEY;
                msg.xclient.data.l[2] = hotkeys[i].id;
                msg.xclient.data.l[3] = (long)((hotkeys[i].vk << 16) | hotkeys[i].wmods);
                XSendEvent(dpy, hotkeys[i].hwnd, False, NoEventMask, &msg);
                XFlush(dpy);
            }
        }
        pthread_mutex_unlock(&lock);
    }
    return NULL;
}

BOOL RegisterHotKey(Window hwnd, int id, unsigned mods, unsigned vk)
{
    pthread_t thread;
    BOOL ok = 0;
    pthread_mutex_lock(&lock);
    KeySym sym = keysym_of(vk);
    if (!display() || sym == NoSymbol || hotkey_count == MAX_HOTKEYS) goto done;
    KeyCode code = XKeysymToKeycode(dpy, sym);
    unsigned xmods = x_modifiers(mods);
    if (!code) goto done;
    for (int i = 0; i < hotkey_count; i++)
        if (hotkeys[i].code == code && hotkeys[i].mods == xmods) goto done;
    Window root = DefaultRootWindow(dpy);
    XSync(dpy, False);
    grab_failed = 0;
    int (*previous)(Display *, XErrorEvent *) = XSetErrorHandler(on_grab_error);
    for (int i = 0; i < 4; i++) XGrabKey(dpy, code, xmods | lock_variants[i], root, False, GrabModeAsync, GrabModeAsync);
    XSync(dpy, False);
    XSetErrorHandler(previous);
    if (grab_failed) {
        for (int i = 0; i < 4; i++) XUngrabKey(dpy, code, xmods | lock_variants[i], root);
        XSync(dpy, False);
        goto done;
    }
    hotkeys[hotkey_count].hwnd = hwnd; hotkeys[hotkey_count].id = id; hotkeys[hotkey_count].code = code;
    hotkeys[hotkey_count].mods = xmods; hotkeys[hotkey_count].vk = vk; hotkeys[hotkey_count].wmods = mods & 0xF;
    hotkey_count++;
    if (!loop_running && pthread_create(&thread, NULL, hotkey_loop, NULL) == 0) {
        pthread_detach(thread);
        loop_running = 1;
    }
    ok = 1;
done:
    pthread_mutex_unlock(&lock);
    return ok;
}

BOOL UnregisterHotKey(Window hwnd, int id)
{
    BOOL ok = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < hotkey_count; i++) {
        if (hotkeys[i].hwnd != hwnd || hotkeys[i].id != id) continue;
        for (int j = 0; j < 4; j++) XUngrabKey(dpy, hotkeys[i].code, hotkeys[i].mods | lock_variants[j], DefaultRootWindow(dpy));
        XSync(dpy, False);
        hotkeys[i] = hotkeys[--hotkey_count];
        ok = 1;
        break;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}
