/* Stand-in for user32.dll, which does not exist off Windows: Mono loads it as libuser32.so.
   GetForegroundWindow gives the X11 window that holds the keyboard focus; under Mono a
   Form's Handle is its X window. */
#include <X11/Xlib.h>

void *GetForegroundWindow(void)
{
    static Display *display;
    Window focus = None;
    int revert;
    if (!display) display = XOpenDisplay(NULL);
    if (display) XGetInputFocus(display, &focus, &revert);
    return (void *)focus;
}
