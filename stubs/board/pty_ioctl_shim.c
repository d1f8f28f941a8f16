/*
 * libptyshim.so: STAND-IN shim (LD_PRELOAD) so Mono's System.IO.Ports.SerialPort can open a
 * pseudo-terminal, such as the one the aura-board stand-in links at /tmp/ttyAURA.
 *
 * A pty has no modem-control lines, so the kernel answers TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC
 * with ENOTTY (or EINVAL), and Mono's SerialPort.Open() then fails with "Inappropriate ioctl for
 * device". This wrapper forwards every ioctl to the real one and, only for those four requests
 * when they fail that way, reports success (TIOCMGET reports DSR, CTS and CD raised).
 *
 *   LD_PRELOAD=/path/libptyshim.so mono Program.exe
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

typedef int (*ioctl_fn)(int, unsigned long, ...);

int ioctl(int fd, unsigned long request, ...)
{
    static ioctl_fn real;
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (ioctl_fn)dlsym(RTLD_NEXT, "ioctl");
    if (!real) { errno = ENOSYS; return -1; }
    int saved = errno, r = real(fd, request, arg);
    if (r < 0 && (errno == ENOTTY || errno == EINVAL) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && arg) *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
        errno = saved;
        return 0;
    }
    return r;
}
