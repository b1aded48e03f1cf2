/* Part of the serial line stand-in: preloaded into Mono (LD_PRELOAD=libptyioctl.so), it lets
   SerialPort open a pseudo-terminal. A pty refuses the modem-line requests that Mono makes for
   DTR and RTS (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC); when the real call fails with ENOTTY,
   these answer 0 instead. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real(fd, request, arg);
    if (result < 0 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
