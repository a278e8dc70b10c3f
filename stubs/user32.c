/* Stand-in for the raw-input calls of Windows' user32.dll, so that MTFnKeyMapper2026 runs under
   Mono on X11; on Windows the real user32.dll is used. It plays a keyboard and a HID device from a
   text feed, one input a line (hex): "key MAKECODE VKEY FLAGS" or "hid BYTE BYTE ...".
   Build: gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c -lX11 -lpthread */
#include <X11/Xlib.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t dwType, dwSize; uintptr_t hDevice, wParam; } RAWINPUTHEADER;
typedef struct { uint16_t MakeCode, Flags, Reserved, VKey; uint32_t Message, ExtraInformation; } RAWKEYBOARD;
typedef struct { uint16_t usUsagePage, usUsage; uint32_t dwFlags; uintptr_t hwndTarget; } RAWINPUTDEVICE;

/* The raw-input types, which also serve as the two devices' handles. */
#define KEYBOARD 1
#define HID 2
static const char *names[] = { "", "\\\\?\\HID#STUB_KEYBOARD", "\\\\?\\HID#STUB_HID" };

typedef struct { FILE *feed; unsigned long hwnd; } Reader;

/* A client message carries 32 bits a field, too few for a pointer, so a raw-input handle is a slot
   number; a slot is reused after as many inputs as there are slots. */
#define SLOTS 1024
static RAWINPUTHEADER *slots[SLOTS];
static unsigned next_slot;

static long record(uint32_t type, const void *data, size_t size)
{
    RAWINPUTHEADER *rec = malloc(sizeof *rec + size);
    *rec = (RAWINPUTHEADER){ type, sizeof *rec + size, type, 0 };
    memcpy(rec + 1, data, size);
    unsigned slot = __atomic_fetch_add(&next_slot, 1, __ATOMIC_RELAXED) % SLOTS;
    free(__atomic_exchange_n(&slots[slot], rec, __ATOMIC_ACQ_REL));
    return slot + 1;
}

/* Mono's WinForms turns a _SWF_PostMessageAtom client message into a message for the window whose
   handle is data.l[0]; lParam is the raw-input handle. */
static void *read_feed(void *arg)
{
    Reader r = *(Reader *)arg;
    free(arg);
    Display *display = XOpenDisplay(NULL);
    XEvent ev = { 0 };
    ev.xclient.type = ClientMessage;
    ev.xclient.window = r.hwnd;
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = r.hwnd;
    ev.xclient.data.l[1] = 0x00FF; /* WM_INPUT */
    if (display) ev.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    char line[1024];
    while (display && fgets(line, sizeof line, r.feed))
    {
        unsigned make, vkey, flags, byte;
        long handle = 0;
        if (sscanf(line, "key %x %x %x", &make, &vkey, &flags) == 3)
        {
            /* Message is WM_KEYUP for a release, else WM_KEYDOWN. */
            RAWKEYBOARD kb = { make, flags, 0, vkey, flags & 1 ? 0x101 : 0x100, 0 };
            handle = record(KEYBOARD, &kb, sizeof kb);
        }
        else if (strncmp(line, "hid ", 4) == 0)
        {
            /* RAWHID: dwSizeHid and dwCount, then one report of the bytes given */
            uint32_t hid[2 + 64] = { 0, 1 };
            unsigned char *bytes = (unsigned char *)(hid + 2);
            int used;
            for (char *p = line + 4; hid[0] < 256 && sscanf(p, "%x%n", &byte, &used) == 1; p += used) bytes[hid[0]++] = byte;
            if (hid[0]) handle = record(HID, hid, 8 + hid[0]);
        }
        if (!handle) continue;
        ev.xclient.data.l[3] = handle;
        XSendEvent(display, r.hwnd, False, 0, &ev);
        XFlush(display);
    }
    if (display) XCloseDisplay(display);
    if (r.feed != stdin) fclose(r.feed);
    return NULL;
}

int RegisterRawInputDevices(const RAWINPUTDEVICE *devices, unsigned count, unsigned size)
{
    const char *path = getenv("RAWINPUT_FEED");
    FILE *feed = path ? fopen(path, "r") : stdin;
    if (!feed || !count || size != sizeof *devices) return 0;
    Reader *r = malloc(sizeof *r);
    *r = (Reader){ feed, devices[0].hwndTarget };
    pthread_t thread;
    pthread_create(&thread, NULL, read_feed, r);
    pthread_detach(thread);
    return 1;
}

unsigned GetRawInputData(uintptr_t raw_input, unsigned command, void *data, unsigned *size, unsigned header_size)
{
    RAWINPUTHEADER *handle = raw_input - 1 < SLOTS ? slots[raw_input - 1] : NULL;
    if (!handle || header_size != sizeof *handle) return (unsigned)-1;
    if (!data)
    {
        *size = handle->dwSize;
        return 0;
    }
    if (*size < handle->dwSize) return (unsigned)-1;
    memcpy(data, handle, handle->dwSize);
    return handle->dwSize;
}

/* Answers the name length in characters, then the UTF-16 name. */
int GetRawInputDeviceInfo(uintptr_t device, unsigned command, uint16_t *data, unsigned *size)
{
    if (device != KEYBOARD && device != HID) return -1;
    unsigned length = strlen(names[device]) + 1;
    if (!data || *size < length)
    {
        *size = length;
        return data ? -1 : 0;
    }
    for (unsigned i = 0; i < length; i++) data[i] = (unsigned char)names[device][i];
    return length;
}

int GetRawInputDeviceInfoW(uintptr_t, unsigned, uint16_t *, unsigned *) __attribute__((alias("GetRawInputDeviceInfo")));
