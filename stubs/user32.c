/* Stand-in for the parts of Windows' user32.dll that Softpad Companion imports
 * (Foreground.cs, TrayApp.cs), built as libuser32.so for Mono. A "window" is an X11 window id;
 * the window in front is the one with the input focus, or its nearest parent that names its
 * process in _NET_WM_PID. */
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>

typedef int (*EnumWindowsProc)(uintptr_t hwnd, intptr_t lparam);

static Display *display;
static XErrorHandler chained;

/* A window may close between two calls; errors on this connection are dropped instead of
 * ending the program, and those of Mono's own connection go to its handler as before. */
static int drop_errors(Display *d, XErrorEvent *e) {
    return d == display || chained == NULL ? 0 : chained(d, e);
}

static Display *x(void) {
    if (display == NULL && (display = XOpenDisplay(NULL)) != NULL)
        chained = XSetErrorHandler(drop_errors);
    return display;
}

static unsigned long pid_of(Window w) {
    Atom type;
    int format;
    unsigned long count, after, pid = 0;
    unsigned char *data = NULL;
    if (XGetWindowProperty(x(), w, XInternAtom(display, "_NET_WM_PID", False), 0, 1, False,
                           XA_CARDINAL, &type, &format, &count, &after, &data) == Success
        && data != NULL && count == 1 && format == 32)
        pid = *(unsigned long *)data;
    if (data != NULL) XFree(data);
    return pid;
}

uintptr_t GetForegroundWindow(void) {
    Window w, root, parent, *children;
    unsigned int n;
    int revert;
    if (x() == NULL) return 0;
    XGetInputFocus(display, &w, &revert);
    while (w != None && w != PointerRoot) {
        if (pid_of(w) != 0) return w;
        if (!XQueryTree(display, w, &root, &parent, &children, &n)) return 0;
        if (children != NULL) XFree(children);
        if (w == root) return 0;
        w = parent;
    }
    return 0;
}

/* X has no threads of windows: the process id stands for both. */
uint32_t GetWindowThreadProcessId(uintptr_t hwnd, uint32_t *pid) {
    *pid = x() == NULL ? 0 : (uint32_t)pid_of(hwnd);
    return *pid;
}

/* Like Windows, walks the children's children too; a false answer ends the whole walk. */
static int walk(Window parent, EnumWindowsProc callback, intptr_t lparam) {
    Window root, up, *children;
    unsigned int n, i;
    int go = 1;
    if (!XQueryTree(display, parent, &root, &up, &children, &n)) return 1;
    for (i = 0; i < n && go; i++)
        go = callback(children[i], lparam) && walk(children[i], callback, lparam);
    if (children != NULL) XFree(children);
    return go;
}

int EnumChildWindows(uintptr_t parent, EnumWindowsProc callback, intptr_t lparam) {
    if (x() != NULL) walk(parent, callback, lparam);
    return 1;
}

/* Mono's Icon.FromHandle holds no system handle, so there is nothing to free. */
int DestroyIcon(uintptr_t handle) {
    return 1;
}
