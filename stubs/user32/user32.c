/* Stand-in for the five user32.dll calls that the preview mode makes (GetClientRect, SetParent,
 * GetWindowLong, SetWindowLong, IsWindow), done on the X server with Xlib. Under Mono a handle is
 * an X window id. Mono finds this library as libuser32.dll.so on LD_LIBRARY_PATH. */
#include <X11/Xlib.h>

typedef struct { int left, top, right, bottom; } RECT;

static Display *dpy;
static int failed;

static int on_error(Display *d, XErrorEvent *e) { failed = 1; return 0; }

static Display *display(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy;
}

/* Gets a window's attributes; 0 when the window is gone. The X error that a gone window gives is
 * caught here, and the program's own error handler is put back afterwards. */
static int attributes(Window w, XWindowAttributes *a)
{
    XErrorHandler old = XSetErrorHandler(on_error);
    failed = 0;
    int ok = XGetWindowAttributes(display(), w, a) && !failed;
    XSetErrorHandler(old);
    return ok;
}

int IsWindow(Window w)
{
    XWindowAttributes a;
    return attributes(w, &a);
}

int GetClientRect(Window w, RECT *r)
{
    XWindowAttributes a;
    if (!attributes(w, &a)) return 0;
    r->left = r->top = 0;
    r->right = a.width;
    r->bottom = a.height;
    return 1;
}

/* Moves the top-level X window that holds the child into the new parent, at its top left. */
Window SetParent(Window child, Window parent)
{
    Window root, up, *kids, top = child;
    unsigned int n;
    while (XQueryTree(display(), top, &root, &up, &kids, &n))
    {
        if (kids) XFree(kids);
        if (up == root) break;
        top = up;
    }
    XReparentWindow(dpy, top, parent, 0, 0);
    XSync(dpy, False);
    return root;
}

/* Styles are only kept, per window and index, so that GetWindowLong gives back what was set. */
static struct { Window w; int index, value; } styles[64];
static int nstyles;

int GetWindowLong(Window w, int index)
{
    for (int i = 0; i < nstyles; i++)
        if (styles[i].w == w && styles[i].index == index) return styles[i].value;
    return 0;
}

int SetWindowLong(Window w, int index, int value)
{
    int i = 0, old = GetWindowLong(w, index);
    while (i < nstyles && (styles[i].w != w || styles[i].index != index)) i++;
    if (i == 64) return old;
    if (i == nstyles) nstyles++;
    styles[i].w = w; styles[i].index = index; styles[i].value = value;
    return old;
}
