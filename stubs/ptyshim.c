/*
 * Stand-in for the modem lines of a real serial port, for running the program against the
 * device stand-in (fcom_device.py) on a pseudo-terminal. Loaded with LD_PRELOAD, it makes the
 * modem-line ioctls that a pty refuses with ENOTTY report success, so that Mono's SerialPort
 * can open the pty (the form also sets DtrEnable). Every other call goes to the real ioctl
 * unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int ret;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    ret = real_ioctl(fd, request, arg);
    if (ret == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        ret = 0;
    }
    return ret;
}
