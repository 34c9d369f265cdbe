/*
 * Test shim, not part of the program: loaded with LD_PRELOAD so that Mono's SerialPort can open
 * the pseudo-terminal of the controller's stand-in. Mono sets DTR and RTS through TIOCMGET and
 * TIOCMSET, which Linux answers on a pty with ENOTTY; there they are answered as a port with no
 * modem lines set. Every other request goes to the real ioctl.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real)(int, unsigned long, void *);
	va_list args;
	va_start(args, request);
	void *arg = va_arg(args, void *);
	va_end(args);

	if (!real)
		real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	int result = real(fd, request, arg);
	if (result < 0 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
	{
		if (request == TIOCMGET)
			*(int *)arg = 0;
		return 0;
	}
	return result;
}
