/*
 * STAND-IN das linhas de modem (DTR/RTS/CTS/DSR) para pseudo-terminais: NAO e parte do produto.
 * O SerialPort do Mono liga DTR/RTS com ioctl TIOCMGET/TIOCMSET, que um pty recusa ("Inappropriate
 * ioctl"). Carregada com LD_PRELOAD, esta biblioteca repassa cada ioctl ao libc e, so quando um
 * TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC falha com ENOTTY, guarda as linhas por descritor e responde.
 * Compilar: gcc -shared -fPIC -O2 -o libtiocm_pty.so tiocm_pty.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

#define MAX_FD 1024
static int linhas[MAX_FD];

int ioctl(int fd, unsigned long req, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...) = 0;
    va_list ap;
    va_start(ap, req);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real_ioctl(fd, req, arg);
    if (r == 0 || errno != ENOTTY || fd < 0 || fd >= MAX_FD || !arg) return r;
    int *bits = (int *)arg;
    switch (req) {
    case TIOCMGET: *bits = linhas[fd] | TIOCM_CTS | TIOCM_DSR | TIOCM_CD; break;
    case TIOCMSET: linhas[fd] = *bits; break;
    case TIOCMBIS: linhas[fd] |= *bits; break;
    case TIOCMBIC: linhas[fd] &= ~*bits; break;
    default: return r;
    }
    errno = 0;
    return 0;
}
