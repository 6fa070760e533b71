/* STAND-IN for Windows' user32.dll foreground-window calls, built as libuser32.so beside the
   program. The foreground window is the top-most viewable X window on $DISPLAY that carries
   _NET_WM_PID; with no such window the process id is 1, as Windows reports its idle process. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>

static Display *display;

static long window_pid(Window w)
{
    Atom type; int format; unsigned long count, after; unsigned char *data = 0; long pid = 0;
    if (XGetWindowProperty(display, w, XInternAtom(display, "_NET_WM_PID", True), 0, 1, False, XA_CARDINAL,
                           &type, &format, &count, &after, &data) == Success && data && count == 1)
        pid = *(long *)data;
    if (data) XFree(data);
    return pid;
}

/* the top-most viewable window at or below w that carries _NET_WM_PID (a window manager's frame holds it below) */
static Window find_top(Window w)
{
    Window root, parent, *children = 0, found = 0; unsigned int n;
    XWindowAttributes attributes;
    if (!XGetWindowAttributes(display, w, &attributes) || attributes.map_state != IsViewable) return 0;
    if (window_pid(w)) return w;
    if (!XQueryTree(display, w, &root, &parent, &children, &n)) return 0;
    while (n-- > 0 && !found) found = find_top(children[n]);
    if (children) XFree(children);
    return found;
}

void *GetForegroundWindow(void)
{
    Window root, parent, *children = 0, found = 0; unsigned int n;
    if (!display && !(display = XOpenDisplay(0))) return 0;
    if (XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &n))
        while (n-- > 0 && !found) found = find_top(children[n]);
    if (children) XFree(children);
    return (void *)found;
}

int GetWindowThreadProcessId(void *hWnd, void **processId)
{
    long pid = hWnd && display ? window_pid((Window)hWnd) : 0;
    *processId = (void *)(pid ? pid : 1);
    return 1;
}
