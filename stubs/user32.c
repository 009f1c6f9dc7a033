/*
 * Stand-in for Windows' user32.dll: GetAsyncKeyState for Ctrl (17, either side) and Esc (27), from
 * the keyboard of the X server on $DISPLAY; the high bit is set while the key is held.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>

short GetAsyncKeyState(int virtualKeyCode)
{
    KeySym keySyms[2] = { NoSymbol, NoSymbol };
    if (virtualKeyCode == 17)
    {
        keySyms[0] = XK_Control_L;
        keySyms[1] = XK_Control_R;
    }
    else if (virtualKeyCode == 27)
    {
        keySyms[0] = XK_Escape;
    }
    Display *display = XOpenDisplay(NULL);
    if (display == NULL)
    {
        return 0;
    }
    char keys[32];
    XQueryKeymap(display, keys);
    short state = 0;
    for (int i = 0; i < 2; i++)
    {
        KeyCode keyCode = keySyms[i] == NoSymbol ? 0 : XKeysymToKeycode(display, keySyms[i]);
        if (keyCode != 0 && (keys[keyCode / 8] & (1 << (keyCode % 8))))
        {
            state = (short)0x8000;
        }
    }
    XCloseDisplay(display);
    return state;
}
