/*
 * Stand-in for a real serial line: an LD_PRELOAD library that lets Mono's SerialPort open a
 * pseudo-terminal (a socat pty linked as COM<n>). Mono's open sets the RTS/DTR modem lines, and a
 * pty refuses those ioctls with ENOTTY; here they are answered as done (TIOCMGET gives 0).
 * Build: gcc -shared -fPIC -o stubs/ptyserial/libptyserial.so stubs/ptyserial/ptyserial.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return result;
}
