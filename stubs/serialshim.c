/* Stand-in for a real USB serial adapter (a device, not rebuilt): an LD_PRELOAD library that lets
   Mono's SerialPort run unchanged on a socat pseudo-terminal pair. A pseudo-terminal has no modem
   lines, so TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC answer ENOTTY; here they keep the lines of each
   descriptor as an adapter would. A pseudo-terminal also drops PARENB (and forces CS8), which
   glibc's tcsetattr reports as EINVAL; here that one check is answered as an adapter that keeps
   the parity and data bits would. Everything else goes to the real calls. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

static int lines[4096];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int rc = real(fd, request, arg);
    if (rc == 0 || errno != ENOTTY || fd < 0 || fd >= 4096 || !isatty(fd)) return rc;
    int *bits = arg;
    switch (request) {
    case TIOCMGET: *bits = lines[fd]; return 0;
    case TIOCMSET: lines[fd] = *bits; return 0;
    case TIOCMBIS: lines[fd] |= *bits; return 0;
    case TIOCMBIC: lines[fd] &= ~*bits; return 0;
    }
    errno = ENOTTY;
    return rc;
}

int tcsetattr(int fd, int action, const struct termios *wanted)
{
    static int (*real)(int, int, const struct termios *);
    struct termios now;
    if (!real) real = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    int rc = real(fd, action, wanted);
    if (rc == 0 || errno != EINVAL || tcgetattr(fd, &now) != 0) return rc;
    /* The settings were applied; accept them if only the bits the pseudo-terminal rewrites differ. */
    if ((now.c_cflag ^ wanted->c_cflag) & ~(tcflag_t)(PARENB | PARODD | CSIZE | CREAD)) { errno = EINVAL; return rc; }
    return 0;
}
