/* Stand-in for Regnessem (nsmsgs.exe) with its RestoreMsg plug-in, the messenger that
 * RegneRedo keeps alive. Built to stubs/Regnessem/nsmsgs.exe. It writes alive=1 to
 * Plugins/RestoreMsg/RestoreMsg.ini beside itself while it runs, and alive=0 when it is
 * quit normally (SIGTERM or SIGINT); killed with SIGKILL it leaves alive=1, as a crash does. */
#include <limits.h>
#include <signal.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

static char ini[PATH_MAX];

static void alive(int n)
{
	FILE *f = fopen(ini, "w");
	if (f)
	{
		fprintf(f, "[restore message]\nalive=%d\n", n);
		fclose(f);
	}
}

int main(void)
{
	sigset_t quit;
	int sig;
	ssize_t n = readlink("/proc/self/exe", ini, sizeof ini - 64);
	if (n <= 0)
		return 1;
	ini[n] = 0;
	strcpy(strrchr(ini, '/'), "/Plugins/RestoreMsg/RestoreMsg.ini");
	sigemptyset(&quit);
	sigaddset(&quit, SIGTERM);
	sigaddset(&quit, SIGINT);
	sigprocmask(SIG_BLOCK, &quit, NULL);
	alive(1);
	sigwait(&quit, &sig);
	alive(0);
	return 0;
}
