/* Stand-in for the two Windows functions that IdleInputTracker imports, built as libuser32.so
 * and libkernel32.so beside PresenceItem.dll: GetTickCount from a monotonic clock, and
 * GetLastInputInfo from the X server's idle time (screen-saver extension). */
#include <time.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

typedef struct { int size; unsigned int ticks; } LASTINPUTINFO;

unsigned int GetTickCount(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return (unsigned int)(t.tv_sec * 1000ULL + t.tv_nsec / 1000000);
}

int GetLastInputInfo(LASTINPUTINFO *lii)
{
	static Display *display;
	static XScreenSaverInfo *info;
	if (!display && !(display = XOpenDisplay(NULL)))
		return 0;
	if (!info)
		info = XScreenSaverAllocInfo();
	if (!XScreenSaverQueryInfo(display, DefaultRootWindow(display), info))
		return 0;
	lii->ticks = GetTickCount() - (unsigned int)info->idle;
	return 1;
}
