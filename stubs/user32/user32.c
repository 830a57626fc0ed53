/*
 * Stand-in for Windows' user32.dll under Mono on X11: only RegisterHotKey and UnregisterHotKey, which the
 * kiosk calls. A hotkey is a key grab on the root window, watched on an X connection and thread of its
 * own; a press is posted to the window as WM_HOTKEY through Mono's _SWF_PostMessageAtom client message.
 */
#include <X11/Xlib.h>
#include <ctype.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

#define WM_HOTKEY 0x0312

typedef struct Hotkey {
    struct Hotkey *next;
    Display *display;
    pthread_t thread;
    volatile int stopping;
    Window window;
    Atom post_message;
    int id;
} Hotkey;

static Hotkey *hotkeys;

static void *watch(void *argument)
{
    Hotkey *hotkey = argument;
    struct pollfd connection = { ConnectionNumber(hotkey->display), POLLIN, 0 };
    while (!hotkey->stopping) {
        while (XPending(hotkey->display)) {
            XEvent event;
            XNextEvent(hotkey->display, &event);
            if (event.type != KeyPress)
                continue;
            XEvent message = { 0 };
            message.xclient.type = ClientMessage;
            message.xclient.window = hotkey->window;
            message.xclient.message_type = hotkey->post_message;
            message.xclient.format = 32;
            message.xclient.data.l[0] = hotkey->window;
            message.xclient.data.l[1] = WM_HOTKEY;
            message.xclient.data.l[2] = hotkey->id;
            XSendEvent(hotkey->display, hotkey->window, False, NoEventMask, &message);
            XFlush(hotkey->display);
        }
        poll(&connection, 1, 100);
    }
    return NULL;
}

int RegisterHotKey(void *window, int id, unsigned int modifiers, unsigned int virtual_key)
{
    /* NumLock (Mod2) and CapsLock (Lock) may be on: the key is grabbed with each of them too. */
    static const unsigned int locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
    Display *display = XOpenDisplay(NULL);
    if (!display)
        return 0;

    Hotkey *hotkey = calloc(1, sizeof *hotkey);
    hotkey->display = display;
    hotkey->window = (Window)(uintptr_t)window;
    hotkey->post_message = XInternAtom(display, "_SWF_PostMessageAtom", False);
    hotkey->id = id;
    /* MOD_ALT 1, MOD_CONTROL 2 and MOD_SHIFT 4; a letter's virtual key is its upper case, its keysym the lower. */
    unsigned int mask = (modifiers & 1 ? Mod1Mask : 0) | (modifiers & 2 ? ControlMask : 0) | (modifiers & 4 ? ShiftMask : 0);
    KeyCode key = XKeysymToKeycode(display, tolower(virtual_key));
    for (int i = 0; i < 4; i++)
        XGrabKey(display, key, mask | locks[i], DefaultRootWindow(display), False, GrabModeAsync, GrabModeAsync);
    XSync(display, False);

    hotkey->next = hotkeys;
    hotkeys = hotkey;
    pthread_create(&hotkey->thread, NULL, watch, hotkey);
    return 1;
}

int UnregisterHotKey(void *window, int id)
{
    for (Hotkey **link = &hotkeys; *link; link = &(*link)->next) {
        Hotkey *hotkey = *link;
        if (hotkey->window != (Window)(uintptr_t)window || hotkey->id != id)
            continue;
        *link = hotkey->next;
        hotkey->stopping = 1;
        pthread_join(hotkey->thread, NULL);
        /* Closing the connection releases its grabs. */
        XCloseDisplay(hotkey->display);
        free(hotkey);
        return 1;
    }
    return 0;
}
