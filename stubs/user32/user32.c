/* Stand-in for user32.dll off Windows: the X11 window with the keyboard focus, which under
   Mono is a Form's Handle. */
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
