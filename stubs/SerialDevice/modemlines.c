/*
 * Stand-in for a serial device's modem lines (DTR, RTS, ...), preloaded into MixForward only
 * (LD_PRELOAD) by serial-device.sh's users. A pseudo-terminal has no such lines, so the
 * modem-line ioctls fail on it ("Inappropriate ioctl for device") and Mono's SerialPort.Open
 * with them. Here they succeed on a terminal and keep the lines in a variable.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real)(int, unsigned long, ...);
	va_list args;
	va_start(args, request);
	int *arg = va_arg(args, int *);
	va_end(args);
	if (!real)
		real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	int result = real(fd, request, arg), error = errno;
	if (result != 0 && isatty(fd))
		switch (request)
		{
		case TIOCMBIS: lines |= *arg; return 0;
		case TIOCMBIC: lines &= ~*arg; return 0;
		case TIOCMSET: lines = *arg; return 0;
		case TIOCMGET: *arg = lines; return 0;
		}
	errno = error;
	return result;
}
