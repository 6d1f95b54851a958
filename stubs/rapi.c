/*
 * Stand-in for ActiveSync's rapi.Dll and for Windows' kernel32.Dll, built under both names:
 * only the functions that RapiProvider imports. ActiveSync counts as connected once the file
 * EmuStub/activesync exists in the temp folder, where the device stand-in writes it when
 * repllog.exe starts.
 */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

typedef struct
{
	unsigned int cbSize;
	unsigned int heRapiInit;
	unsigned int hrRapiInit;
} RAPIINIT;

unsigned int CeRapiInitEx(RAPIINIT *rapiInit)
{
	rapiInit->heRapiInit = 1;
	rapiInit->hrRapiInit = 0;
	return 0;
}

unsigned int CeRapiUninit(void)
{
	return 0;
}

/* Waits for the mark up to dwTimeout ms (0xFFFFFFFF: without limit); WAIT_OBJECT_0 or WAIT_TIMEOUT. */
unsigned int WaitForSingleObject(unsigned int hObject, unsigned int dwTimeout)
{
	/* The temp folder as Mono finds it. */
	const char *tmp = getenv("TMPDIR") ? getenv("TMPDIR") : getenv("TMP") ? getenv("TMP") : getenv("TEMP");
	char mark[4096];
	unsigned int waited = 0;

	snprintf(mark, sizeof(mark), "%s/EmuStub/activesync", tmp ? tmp : "/tmp");
	for (;;)
	{
		if (access(mark, F_OK) == 0)
			return 0;
		if (dwTimeout != 0xFFFFFFFF && waited >= dwTimeout)
			return 0x102;
		usleep(50000);
		waited += 50;
	}
}
