/* Stand-in for winmm.dll, the Windows audio device that WinAudio plays through; this machine has
 * none. Built into winmm.dll.so beside the example and the tests, so DllImport("winmm.dll") finds
 * it. Each buffer written prints one line, its format, byte count and peak sample, to standard
 * output, or appends it to the file that the WINMM_OUT environment variable names. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#pragma pack(push, 1)
typedef struct { uint16_t formatTag, channels; uint32_t sampleRate, avgBytesPerSec; uint16_t blockAlign, bitsPerSample, extraSize; } WaveFormat;
typedef struct { int16_t *data; uint32_t bufferLength, bytesRecorded; void *user; uint32_t flags, loops; void *next, *reserved; } WaveHeader;
#pragma pack(pop)

enum { NOERROR = 0, INVALHANDLE = 5, WHDR_PREPARED = 2 };

int waveOutOpen(void **device, uint32_t deviceId, const WaveFormat *format, void *callback, void *instance, uint32_t flags)
{
    WaveFormat *open = malloc(sizeof *open);
    *open = *format;
    *device = open;
    return NOERROR;
}

int waveOutPrepareHeader(void *device, WaveHeader *header, uint32_t size)
{
    if (!device) return INVALHANDLE;
    header->flags |= WHDR_PREPARED;
    return NOERROR;
}

int waveOutWrite(void *device, WaveHeader *header, uint32_t size)
{
    if (!device) return INVALHANDLE;
    const WaveFormat *f = device;
    int peak = 0;
    for (uint32_t i = 0; f->bitsPerSample == 16 && i < header->bufferLength / 2; i++)
        if (abs(header->data[i]) > peak) peak = abs(header->data[i]);
    const char *path = getenv("WINMM_OUT");
    FILE *out = path ? fopen(path, "a") : stdout;
    if (!out) return NOERROR;
    fprintf(out, "winmm: %u ch %u Hz %u bit, %u bytes, peak %d\n", f->channels, f->sampleRate, f->bitsPerSample, header->bufferLength, peak);
    if (path) fclose(out); else fflush(out);
    return NOERROR;
}

int waveOutReset(void *device) { return device ? NOERROR : INVALHANDLE; }

int waveOutUnprepareHeader(void *device, WaveHeader *header, uint32_t size)
{
    if (!device) return INVALHANDLE;
    header->flags &= ~WHDR_PREPARED;
    return NOERROR;
}

int waveOutClose(void *device)
{
    if (!device) return INVALHANDLE;
    free(device);
    return NOERROR;
}
