/*
 * Stand-in for the modem-control lines (DTR, RTS, ...) of the terminal's serial line,
 * which a pseudo-terminal lacks. Loaded with LD_PRELOAD into the caller's process:
 * where the real ioctl fails with ENOTTY, TIOCMGET reports no lines set and
 * TIOCMSET, TIOCMBIS and TIOCMBIC succeed, so Mono's SerialPort.Open() works on the
 * pseudo-terminal that stubs/terminal.py links as the COM port.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (real_ioctl == 0)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY)
    {
        switch (request)
        {
        case TIOCMGET:
            *(int *)arg = 0;
            return 0;
        case TIOCMSET:
        case TIOCMBIS:
        case TIOCMBIC:
            return 0;
        }
    }
    return result;
}
