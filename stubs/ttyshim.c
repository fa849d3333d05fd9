/*
 * Stand-in for a host part missing under Mono on Linux: SerialPort.Open on a pty (the analyzer's
 * serial line from socat) fails on the modem-line ioctls TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC.
 * Loaded with LD_PRELOAD, this answers those four with 0 (no lines set) and passes every other
 * ioctl on.  Build: gcc -shared -fPIC -o /tmp/ttyshim.so stubs/ttyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
    {
        if (request == TIOCMGET && arg != NULL)
            *(int *)arg = 0;
        return 0;
    }
    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    return real_ioctl(fd, request, arg);
}
