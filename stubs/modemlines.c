/* Stand-in for a UART's modem-control lines (RTS, DTR, CTS, ...), preloaded with LD_PRELOAD.
 * A pseudo-terminal has none, so the modem-line ioctls fail there with ENOTTY; where they do,
 * they are answered from one stored value. Every other call passes through untouched. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modemLines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);
    if (!realIoctl)
        realIoctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    int result = realIoctl(fd, request, argument);
    if (result != -1 || errno != ENOTTY || !argument)
        return result;
    int *lines = argument;
    switch (request)
    {
    case TIOCMGET: *lines = modemLines; return 0;
    case TIOCMSET: modemLines = *lines; return 0;
    case TIOCMBIS: modemLines |= *lines; return 0;
    case TIOCMBIC: modemLines &= ~*lines; return 0;
    default: return result;
    }
}
