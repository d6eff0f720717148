/*
 * Stand-in for Windows' user32.dll on an X server (Xlib, XFixes, XTest, X-Resource), built to libuser32.so,
 * which Mono loads for DllImport("user32.dll"). It exports the functions that src/Interop
 * declares, with their Windows meaning. Messages reach Mono's windows as the ClientMessage
 * "_SWF_PostMessageAtom" (data.l = hwnd, msg, wParam, lParam), which Mono's X11 driver posts to
 * the window's WndProc. One thread reads this library's own X connection.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <X11/extensions/Xfixes.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef unsigned int UINT;
typedef intptr_t HWND;

#define HWND_BROADCAST ((HWND)0xFFFF)
#define WM_HOTKEY 0x0312
#define WM_CLIPBOARDUPDATE 0x031D
#define MOD_ALT 0x1
#define MOD_CONTROL 0x2
#define MOD_SHIFT 0x4
#define MOD_WIN 0x8
#define KEYEVENTF_KEYUP 0x2
#define MAX_ENTRIES 256

struct hotkey { HWND hwnd; int id; UINT vk; UINT mods; KeyCode keycode; unsigned int mask; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static Window root;
static Atom post_atom, clipboard_atom;
static int xfixes_event_base;
static struct hotkey hotkeys[MAX_ENTRIES];
static int hotkey_count;
static HWND listeners[MAX_ENTRIES];
static int listener_count;
static char *messages[MAX_ENTRIES];
static int message_count;
static int x_error;
static XErrorHandler previous_handler;

/* Windows virtual-key codes to X keysyms, for the keys hotkeys and keystrokes use. */
static KeySym vk_to_keysym(UINT vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    switch (vk) {
    case 0x08: return XK_BackSpace;
    case 0x09: return XK_Tab;
    case 0x0D: return XK_Return;
    case 0x10: case 0xA0: return XK_Shift_L;
    case 0xA1: return XK_Shift_R;
    case 0x11: case 0xA2: return XK_Control_L;
    case 0xA3: return XK_Control_R;
    case 0x12: case 0xA4: return XK_Alt_L;
    case 0xA5: return XK_Alt_R;
    case 0x1B: return XK_Escape;
    case 0x20: return XK_space;
    case 0x21: return XK_Prior;
    case 0x22: return XK_Next;
    case 0x23: return XK_End;
    case 0x24: return XK_Home;
    case 0x25: return XK_Left;
    case 0x26: return XK_Up;
    case 0x27: return XK_Right;
    case 0x28: return XK_Down;
    case 0x2D: return XK_Insert;
    case 0x2E: return XK_Delete;
    case 0x5B: return XK_Super_L;
    case 0x5C: return XK_Super_R;
    case 0xBA: return XK_semicolon;
    case 0xBB: return XK_equal;
    case 0xBC: return XK_comma;
    case 0xBD: return XK_minus;
    case 0xBE: return XK_period;
    case 0xBF: return XK_slash;
    case 0xC0: return XK_grave;
    case 0xDB: return XK_bracketleft;
    case 0xDC: return XK_backslash;
    case 0xDD: return XK_bracketright;
    case 0xDE: return XK_apostrophe;
    default: return NoSymbol;
    }
}

static unsigned int mods_to_mask(UINT mods)
{
    unsigned int mask = 0;
    if (mods & MOD_ALT) mask |= Mod1Mask;
    if (mods & MOD_CONTROL) mask |= ControlMask;
    if (mods & MOD_SHIFT) mask |= ShiftMask;
    if (mods & MOD_WIN) mask |= Mod4Mask;
    return mask;
}

/* Must be called with lock held. */
static void send_message(Window target, UINT msg, intptr_t wparam, intptr_t lparam)
{
    XEvent ev;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = target;
    ev.xclient.message_type = post_atom;
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)target;
    ev.xclient.data.l[1] = (long)msg;
    ev.xclient.data.l[2] = (long)wparam;
    ev.xclient.data.l[3] = (long)lparam;
    XSendEvent(dpy, target, False, NoEventMask, &ev);
    XFlush(dpy);
}

static void handle_event(XEvent *ev)
{
    if (ev->type == KeyPress) {
        unsigned int state = ev->xkey.state & (ControlMask | ShiftMask | Mod1Mask | Mod4Mask);
        for (int i = 0; i < hotkey_count; i++) {
            struct hotkey *h = &hotkeys[i];
            if (h->keycode == ev->xkey.keycode && h->mask == state)
                send_message((Window)h->hwnd, WM_HOTKEY, h->id, (intptr_t)((h->vk << 16) | (h->mods & 0xF)));
        }
        /* The grab ends at once, as Windows holds none, so keystrokes that follow (the
         * paste's Ctrl+V) reach the focused window even while the hotkey is still held. */
        XUngrabKeyboard(dpy, CurrentTime);
        XFlush(dpy);
    } else if (ev->type == xfixes_event_base + XFixesSelectionNotify) {
        for (int i = 0; i < listener_count; i++)
            send_message((Window)listeners[i], WM_CLIPBOARDUPDATE, 0, 0);
    }
}

static void *event_thread(void *arg)
{
    (void)arg;
    struct pollfd pfd = { ConnectionNumber(dpy), POLLIN, 0 };
    for (;;) {
        pthread_mutex_lock(&lock);
        while (XPending(dpy)) {
            XEvent ev;
            XNextEvent(dpy, &ev);
            handle_event(&ev);
        }
        pthread_mutex_unlock(&lock);
        poll(&pfd, 1, 100);
    }
    return NULL;
}

/* Errors on this library's connection (a window gone before a message or property reached
 * it, a grab another client holds) are recorded, never passed on: Mono's handler must not
 * run on the reader thread. Errors on other connections go to the handler before this one. */
static int error_handler(Display *d, XErrorEvent *e)
{
    if (d == dpy) {
        x_error = 1;
        return 0;
    }
    return previous_handler ? previous_handler(d, e) : 0;
}

/* Opens this library's X connection and its reader thread on first use; lock must be held. */
static BOOL ensure_display(void)
{
    /* Kept in place on every call, in case Mono set its own after this library did. */
    XErrorHandler current = XSetErrorHandler(error_handler);
    if (current != error_handler) previous_handler = current;
    if (dpy) return 1;
    int error_base;
    Display *d = XOpenDisplay(NULL);
    if (!d) return 0;
    dpy = d;
    root = DefaultRootWindow(dpy);
    post_atom = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    clipboard_atom = XInternAtom(dpy, "CLIPBOARD", False);
    int major = 5, minor = 0;
    XFixesQueryExtension(dpy, &xfixes_event_base, &error_base);
    XFixesQueryVersion(dpy, &major, &minor);
    pthread_t thread;
    pthread_create(&thread, NULL, event_thread, NULL);
    pthread_detach(thread);
    return 1;
}

/* The grab is also made with NumLock (Mod2) and CapsLock on, so they don't block the hotkey. */
static void grab(struct hotkey *h, BOOL on)
{
    static const unsigned int extra[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
    for (int i = 0; i < 4; i++) {
        if (on) XGrabKey(dpy, h->keycode, h->mask | extra[i], root, False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(dpy, h->keycode, h->mask | extra[i], root);
    }
}

BOOL RegisterHotKey(HWND hwnd, int id, UINT mods, UINT vk)
{
    BOOL ok = 0;
    pthread_mutex_lock(&lock);
    KeySym sym = vk_to_keysym(vk);
    if (ensure_display() && sym != NoSymbol && hotkey_count < MAX_ENTRIES) {
        struct hotkey h = { hwnd, id, vk, mods, XKeysymToKeycode(dpy, sym), mods_to_mask(mods) };
        ok = h.keycode != 0;
        for (int i = 0; ok && i < hotkey_count; i++)
            if ((hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) ||
                (hotkeys[i].keycode == h.keycode && hotkeys[i].mask == h.mask)) ok = 0;
        if (ok) {
            /* Another client's grab of the same combination fails with BadAccess. */
            XSync(dpy, False);
            x_error = 0;
            grab(&h, 1);
            XSync(dpy, False);
            if (x_error) {
                grab(&h, 0);
                XFlush(dpy);
                ok = 0;
            } else {
                hotkeys[hotkey_count++] = h;
            }
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

BOOL UnregisterHotKey(HWND hwnd, int id)
{
    BOOL ok = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < hotkey_count; i++) {
        if (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) {
            grab(&hotkeys[i], 0);
            XFlush(dpy);
            hotkeys[i] = hotkeys[--hotkey_count];
            ok = 1;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

BOOL AddClipboardFormatListener(HWND hwnd)
{
    BOOL ok = 0;
    pthread_mutex_lock(&lock);
    if (ensure_display() && listener_count < MAX_ENTRIES) {
        if (listener_count == 0) {
            /* Synced, so a change another client makes right after this call is reported. */
            XFixesSelectSelectionInput(dpy, root, clipboard_atom, XFixesSetSelectionOwnerNotifyMask);
            XSync(dpy, False);
        }
        listeners[listener_count++] = hwnd;
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

BOOL RemoveClipboardFormatListener(HWND hwnd)
{
    BOOL ok = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < listener_count; i++) {
        if (listeners[i] == hwnd) {
            listeners[i] = listeners[--listener_count];
            ok = 1;
            break;
        }
    }
    if (ok && listener_count == 0) {
        XFixesSelectSelectionInput(dpy, root, clipboard_atom, 0);
        XFlush(dpy);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* HWND_BROADCAST reaches every top-level window: the children of the root window, and the
 * window each of them holds, which is the handle Mono gives a top-level NativeWindow. */
static void broadcast(Window parent, int depth, UINT msg, intptr_t wparam, intptr_t lparam)
{
    Window root_return, parent_return, *children = NULL;
    unsigned int count = 0;
    if (!XQueryTree(dpy, parent, &root_return, &parent_return, &children, &count)) return;
    for (unsigned int i = 0; i < count; i++) {
        send_message(children[i], msg, wparam, lparam);
        if (depth > 1) broadcast(children[i], depth - 1, msg, wparam, lparam);
    }
    if (children) XFree(children);
}

BOOL PostMessage(HWND hwnd, UINT msg, intptr_t wparam, intptr_t lparam)
{
    BOOL ok = 0;
    pthread_mutex_lock(&lock);
    if (ensure_display()) {
        if (hwnd == HWND_BROADCAST) {
            broadcast(root, 2, msg, wparam, lparam);
            ok = 1;
        } else if (hwnd) {
            send_message((Window)hwnd, msg, wparam, lparam);
            ok = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* The same name always gives the same id, from 0xC000 on, as on Windows. */
UINT RegisterWindowMessageW(const uint16_t *name)
{
    size_t len = 0;
    while (name && name[len]) len++;
    char *utf8 = malloc(len + 1);
    if (!utf8) return 0;
    for (size_t i = 0; i < len; i++) utf8[i] = name[i] < 0x80 ? (char)name[i] : '?';
    utf8[len] = 0;
    UINT id = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < message_count && !id; i++)
        if (strcmp(messages[i], utf8) == 0) id = 0xC000 + i;
    if (!id && message_count < MAX_ENTRIES) {
        messages[message_count] = utf8;
        id = 0xC000 + message_count++;
        utf8 = NULL;
    }
    pthread_mutex_unlock(&lock);
    free(utf8);
    return id;
}

/* _NET_ACTIVE_WINDOW when a window manager sets it, else the input focus. */
HWND GetForegroundWindow(void)
{
    Window result = None;
    pthread_mutex_lock(&lock);
    if (ensure_display()) {
        Atom type;
        int format;
        unsigned long count, after;
        unsigned char *data = NULL;
        Atom active = XInternAtom(dpy, "_NET_ACTIVE_WINDOW", False);
        if (XGetWindowProperty(dpy, root, active, 0, 1, False, XA_WINDOW, &type, &format, &count, &after, &data) == Success && data && count == 1)
            result = *(Window *)data;
        if (data) XFree(data);
        if (result == None) {
            int revert;
            XGetInputFocus(dpy, &result, &revert);
            if (result == PointerRoot) {
                /* The focus follows the pointer: the top-level window under it. */
                Window root_return, child = None;
                int rx, ry, wx, wy;
                unsigned int mask;
                XQueryPointer(dpy, root, &root_return, &child, &rx, &ry, &wx, &wy, &mask);
                result = child;
            }
        }
    }
    pthread_mutex_unlock(&lock);
    return (HWND)result;
}

/* The process is _NET_WM_PID of the window or its nearest ancestor that has one, else the X
 * client that made the window, from the X-Resource extension (Mono's windows carry no
 * _NET_WM_PID). The thread id returned is that pid, and 0 when there is none. */
UINT GetWindowThreadProcessId(HWND hwnd, UINT *pid)
{
    UINT result = 0;
    pthread_mutex_lock(&lock);
    if (ensure_display() && hwnd) {
        Atom pid_atom = XInternAtom(dpy, "_NET_WM_PID", False);
        Window w = (Window)hwnd;
        while (w && w != root && !result) {
            Atom type;
            int format;
            unsigned long count, after;
            unsigned char *data = NULL;
            if (XGetWindowProperty(dpy, w, pid_atom, 0, 1, False, XA_CARDINAL, &type, &format, &count, &after, &data) == Success && data && count == 1)
                result = (UINT)*(unsigned long *)data;
            if (data) XFree(data);
            Window root_return, parent = None, *children = NULL;
            unsigned int n;
            if (!result && XQueryTree(dpy, w, &root_return, &parent, &children, &n) && children) XFree(children);
            w = parent;
        }
        XResClientIdSpec spec = { (XID)hwnd, XRES_CLIENT_ID_PID_MASK };
        long count = 0;
        XResClientIdValue *ids = NULL;
        if (!result && XResQueryClientIds(dpy, 1, &spec, &count, &ids) == Success) {
            for (long i = 0; i < count && !result; i++) {
                pid_t p = XResGetClientPid(&ids[i]);
                if (p > 0) result = (UINT)p;
            }
            XResClientIdsDestroy(count, ids);
        }
    }
    pthread_mutex_unlock(&lock);
    if (pid) *pid = result;
    return result;
}

short GetAsyncKeyState(int vk)
{
    short state = 0;
    pthread_mutex_lock(&lock);
    KeySym syms[2] = { vk_to_keysym((UINT)vk), NoSymbol };
    if (vk == 0x10) syms[1] = XK_Shift_R;
    if (vk == 0x11) syms[1] = XK_Control_R;
    if (vk == 0x12) syms[1] = XK_Alt_R;
    if (ensure_display() && syms[0] != NoSymbol) {
        char keys[32];
        XQueryKeymap(dpy, keys);
        for (int i = 0; i < 2; i++) {
            KeyCode code = syms[i] == NoSymbol ? 0 : XKeysymToKeycode(dpy, syms[i]);
            if (code && (keys[code / 8] & (1 << (code % 8)))) state = (short)0x8000;
        }
    }
    pthread_mutex_unlock(&lock);
    return state;
}

void keybd_event(unsigned char vk, unsigned char scan, unsigned int flags, uintptr_t extra)
{
    (void)scan;
    (void)extra;
    pthread_mutex_lock(&lock);
    KeySym sym = vk_to_keysym(vk);
    if (ensure_display() && sym != NoSymbol) {
        KeyCode code = XKeysymToKeycode(dpy, sym);
        if (code) {
            XTestFakeKeyEvent(dpy, code, (flags & KEYEVENTF_KEYUP) ? False : True, CurrentTime);
            XFlush(dpy);
        }
    }
    pthread_mutex_unlock(&lock);
}
