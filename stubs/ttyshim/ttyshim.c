/* Stand-in for a serial port's modem lines, which a pty (socat's linked pair, this machine's
 * replacement for a serial cable) lacks. Loaded with LD_PRELOAD, its ioctl hands every call to the
 * real one and turns a failed TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC into success, TIOCMGET
 * reporting no lines, so that a port opened with DtrEnable or RtsEnable works on a pty. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    if (result == -1 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
