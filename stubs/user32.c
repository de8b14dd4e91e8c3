/* user32.dll の代役（Linux の Mono 用）。GetLastInputInfo は X サーバーの無操作時間を、
   Mono の Environment.TickCount より先に進まない CLOCK_MONOTONIC_COARSE で返す。
   GetForegroundWindow は常に窓なし。 */
#include <time.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

typedef struct { unsigned int cbSize, dwTime; } LastInput;

int GetLastInputInfo(LastInput *li)
{
    static Display *d;
    XScreenSaverInfo info;
    struct timespec ts;
    if (!d && !(d = XOpenDisplay(NULL))) return 0;
    if (!XScreenSaverQueryInfo(d, DefaultRootWindow(d), &info)) return 0;
    clock_gettime(CLOCK_MONOTONIC_COARSE, &ts);
    li->dwTime = (unsigned int)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000 - info.idle);
    return 1;
}

void *GetForegroundWindow(void) { return 0; }
