/* Stand-in for what a USB serial driver answers and a pseudo-terminal doesn't: the modem-line
 * ioctls. Mono's SerialPort raises DTR and RTS on open, and Linux (5.13 on) refuses those
 * requests on a pty with ENOTTY. Preloaded, this answers the four of them with success where the
 * kernel says ENOTTY (TIOCMGET: no lines set) and changes nothing else. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...) {
    static int (*real)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;
    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (real == NULL) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET
                                            || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return result;
}
