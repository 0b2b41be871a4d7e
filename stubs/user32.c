/* Stand-in for Windows' user32 on Xlib: the few window calls the helpers make. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <unistd.h>

typedef struct { int left, top, right, bottom; } RECT;
static Display *display;

static int ignore(Display *d, XErrorEvent *e) { return 0; }

static Display *open_display(void) {
    if (!display) { XSetErrorHandler(ignore); display = XOpenDisplay(NULL); }
    return display;
}

static Atom atom(const unsigned short *name) {
    char text[256];
    int i = 0;
    for (; name[i] && i < 255; i++) text[i] = (char)name[i];
    text[i] = 0;
    return XInternAtom(open_display(), text, False);
}

int SetProcessDPIAware(void) { return 1; }

int GetWindowRect(Window w, RECT *r) {
    XWindowAttributes a;
    Window child;
    int x, y;
    if (!XGetWindowAttributes(open_display(), w, &a) ||
        !XTranslateCoordinates(display, w, a.root, 0, 0, &x, &y, &child)) return 0;
    r->left = x; r->top = y; r->right = x + a.width; r->bottom = y + a.height;
    return 1;
}

int GetClientRect(Window w, RECT *r) {
    XWindowAttributes a;
    if (!XGetWindowAttributes(open_display(), w, &a)) return 0;
    r->left = 0; r->top = 0; r->right = a.width; r->bottom = a.height;
    return 1;
}

unsigned int GetWindowThreadProcessId(Window w, unsigned int *pid) {
    XWindowAttributes a;
    unsigned int id = XGetWindowAttributes(open_display(), w, &a) ? (unsigned int)getpid() : 0;
    if (pid) *pid = id;
    return id;
}

void *GetPropW(Window w, const unsigned short *name) {
    Atom type;
    int format;
    unsigned long count, rest;
    unsigned char *data = NULL;
    long value = 0;
    if (XGetWindowProperty(open_display(), w, atom(name), 0, 1, False, XA_INTEGER, &type, &format, &count, &rest, &data) == Success && data) {
        if (count) value = *(long *)data;
        XFree(data);
    }
    return (void *)value;
}

int SetPropW(Window w, const unsigned short *name, void *value) {
    long v = (long)value;
    XChangeProperty(open_display(), w, atom(name), XA_INTEGER, 32, PropModeReplace, (unsigned char *)&v, 1);
    XFlush(display);
    return 1;
}
