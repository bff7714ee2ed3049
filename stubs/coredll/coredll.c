/*
 * Stand-in for coredll.dll, the Windows CE system library, built as libcoredll.so for Mono and
 * placed next to each program that calls it. It provides the two calls the programs make, on X11:
 * SetWindowPos with HWND_BOTTOM lowers the window's top-level X window, and ShowWindow with SW_HIDE
 * unmaps it (any other command maps it). A null handle does nothing and returns FALSE.
 */
#include <stdint.h>
#include <X11/Xlib.h>

#define HWND_BOTTOM ((uintptr_t)1)
#define SW_HIDE 0

static int IgnoreError(Display *display, XErrorEvent *error)
{
    (void)display;
    (void)error;
    return 0;
}

/* Walks up from the handle's window to the child of the root, the window the screen stacks. */
static Window TopLevel(Display *display, Window window)
{
    Window root, parent, *children;
    unsigned int count;

    while (window)
    {
        if (!XQueryTree(display, window, &root, &parent, &children, &count))
            return 0;
        if (children)
            XFree(children);
        if (parent == root || parent == 0)
            return window;
        window = parent;
    }
    return 0;
}

static Display *Open(void)
{
    XSetErrorHandler(IgnoreError);
    return XOpenDisplay(NULL);
}

int SetWindowPos(void *hWnd, void *hWndInsertAfter, int x, int y, int cx, int cy, unsigned int uFlags)
{
    Display *display;
    Window window;

    (void)x; (void)y; (void)cx; (void)cy; (void)uFlags;
    if (!hWnd || !(display = Open()))
        return 0;
    window = TopLevel(display, (Window)(uintptr_t)hWnd);
    if (window && (uintptr_t)hWndInsertAfter == HWND_BOTTOM)
        XLowerWindow(display, window);
    XCloseDisplay(display);
    return window != 0;
}

int ShowWindow(void *hWnd, int nCmdShow)
{
    Display *display;
    Window window;

    if (!hWnd || !(display = Open()))
        return 0;
    window = TopLevel(display, (Window)(uintptr_t)hWnd);
    if (window)
    {
        if (nCmdShow == SW_HIDE)
            XUnmapWindow(display, window);
        else
            XMapWindow(display, window);
    }
    XCloseDisplay(display);
    return window != 0;
}
