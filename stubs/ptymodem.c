/*
 * Stand-in for a UART's modem lines, for running the serial components on a pty pair.
 * Load it with LD_PRELOAD. Mono's SerialPort sets RTS/DTR with ioctl (TIOCMGET, TIOCMSET,
 * TIOCMBIS, TIOCMBIC), which a pty refuses with ENOTTY; here the bits are kept in a variable
 * instead. glibc's tcsetattr answers EINVAL after the kernel took the settings when a pty
 * ignores the data bits or parity asked for; here that call succeeds. Every other call goes
 * to libc untouched.
 * Build: gcc -shared -fPIC -o stubs/libptymodem.so stubs/ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

static int modem_bits = TIOCM_DSR | TIOCM_CTS | TIOCM_CAR;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int ret;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    ret = real_ioctl(fd, request, arg);
    if (ret == -1 && (errno == ENOTTY || errno == EINVAL)) {
        switch (request) {
        case TIOCMGET:
            *(int *)arg = modem_bits;
            return 0;
        case TIOCMSET:
            modem_bits = *(int *)arg;
            return 0;
        case TIOCMBIS:
            modem_bits |= *(int *)arg;
            return 0;
        case TIOCMBIC:
            modem_bits &= ~*(int *)arg;
            return 0;
        }
    }
    return ret;
}

int tcsetattr(int fd, int optional_actions, const struct termios *termios_p)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    int ret;

    if (!real_tcsetattr)
        real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    ret = real_tcsetattr(fd, optional_actions, termios_p);
    if (ret == -1 && errno == EINVAL)
        return 0;
    return ret;
}
