/* Stand-in for Windows' audio output (winmm.dll), which this machine does not have. Built to
 * libwinmm.dll.so, the name .NET on Linux loads for NAudio's "winmm.dll". It holds the waveOut
 * functions that NAudio's WaveOutEvent calls: every buffer it is given is appended to the file named
 * by WAVEOUT_FILE (the samples as NAudio hands them over) and its header is marked done at once. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

enum { MMSYSERR_NOERROR = 0 };
enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10 };

typedef struct {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    void *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct { FILE *out; } waveout_t;

int waveOutOpen(waveout_t **handle, uintptr_t device, const void *format, uintptr_t callback,
                uintptr_t instance, uint32_t flags)
{
    (void)device; (void)format; (void)callback; (void)instance; (void)flags;
    const char *path = getenv("WAVEOUT_FILE");
    waveout_t *w = calloc(1, sizeof *w);
    w->out = path ? fopen(path, "ab") : NULL;
    *handle = w;
    return MMSYSERR_NOERROR;
}

int waveOutPrepareHeader(waveout_t *w, WAVEHDR *h, uint32_t size)
{
    (void)w; (void)size;
    h->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutUnprepareHeader(waveout_t *w, WAVEHDR *h, uint32_t size)
{
    (void)w; (void)size;
    h->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutWrite(waveout_t *w, WAVEHDR *h, uint32_t size)
{
    (void)size;
    if (w->out) { fwrite(h->lpData, 1, h->dwBufferLength, w->out); fflush(w->out); }
    h->dwFlags = (h->dwFlags | WHDR_DONE) & ~WHDR_INQUEUE;
    return MMSYSERR_NOERROR;
}

int waveOutPause(waveout_t *w) { (void)w; return MMSYSERR_NOERROR; }
int waveOutRestart(waveout_t *w) { (void)w; return MMSYSERR_NOERROR; }
int waveOutReset(waveout_t *w) { (void)w; return MMSYSERR_NOERROR; }

int waveOutClose(waveout_t *w)
{
    if (w->out) fclose(w->out);
    free(w);
    return MMSYSERR_NOERROR;
}
