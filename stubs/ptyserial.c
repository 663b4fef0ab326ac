/* Stand-in for a real serial line on a socat pseudo-terminal: preloaded into Mono, it lets
 * SerialPort open the pseudo-terminal. Mono sets the modem lines (DTR, RTS) on open, which a
 * pseudo-terminal refuses; those requests are answered as done, with no line set. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int rc = real_ioctl(fd, request, arg);
    if (rc < 0 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return rc;
}
