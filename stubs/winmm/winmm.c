/*
 * Sustituto de winmm.dll (la salida de audio waveOut* de Windows) para Linux, solo para las pruebas.
 * NAudio.WinMM 2.2.1 (WaveOutEvent) llama a winmm.dll por P/Invoke; .NET en Linux busca "libwinmm.dll.so"
 * junto a los ensamblados. Esta biblioteca hace de tarjeta de sonido muda: acepta cada buffer como lo
 * haría un dispositivo y lo devuelve hecho al instante (WHDR_DONE), descartando el sonido. El evento de
 * aviso que pasa NAudio es un handle de .NET que aquí no se puede señalar: WaveOutEvent despierta por su
 * propio tiempo de espera (DesiredLatency) y rellena todos sus buffers, así que tira de la mezcla más o
 * menos al ritmo de la reproducción. Windows nunca carga este archivo (tiene su winmm.dll).
 * Compilado por winmm.targets: gcc -shared -fPIC -O2 -o libwinmm.dll.so winmm.c
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MMSYSERR_NOERROR     0
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_INVALPARAM  11
#define WAVERR_UNPREPARED    34
#define WAVE_FORMAT_QUERY    0x1
#define WHDR_DONE            0x1
#define WHDR_PREPARED        0x2
#define WHDR_INQUEUE         0x10
#define TIME_MS              0x1
#define TIME_SAMPLES         0x2
#define TIME_BYTES           0x4

/* WAVEHDR con los tamaños de Windows (DWORD = 32 bits, punteros nativos): 48 bytes en 64 bits,
 * igual que la clase WaveHeader de NAudio (secuencial). */
typedef struct {
    char     *lpData;
    uint32_t  dwBufferLength;
    uint32_t  dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t  dwFlags;
    uint32_t  dwLoops;
    void     *lpNext;
    uintptr_t reserved;
} WAVEHDR;

/* WAVEFORMATEX (NAudio.WaveFormat, Pack = 2): 18 bytes. */
typedef struct __attribute__((packed)) {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

/* MMTIME tal como lo ordena NAudio (MmTime): tipo + unión de 8 bytes = 12 bytes. */
typedef struct {
    uint32_t wType;
    uint32_t u;
    uint32_t pad;
} MMTIME;

/* WAVEOUTCAPS tal como lo ordena NAudio en Linux (CharSet.Auto = 1 byte por carácter): 100 bytes. */
typedef struct {
    uint16_t wMid, wPid;
    uint32_t vDriverVersion;
    char     szPname[32];
    uint32_t dwFormats;
    uint16_t wChannels, wReserved1;
    uint32_t dwSupport;
    uint8_t  guids[48];
} WAVEOUTCAPS;

typedef struct {
    WAVEFORMATEX fmt;
    uint32_t volume;
    uint64_t bytes;   /* bytes "reproducidos" desde el último reset */
} DEVICE;

static uint32_t g_volume = 0xFFFFFFFFu;

uint32_t waveOutGetNumDevs(void) { return 1; }

uint32_t waveOutGetDevCaps(uintptr_t id, WAVEOUTCAPS *caps, uint32_t size)
{
    WAVEOUTCAPS c;
    (void)id;
    if (!caps) return MMSYSERR_INVALPARAM;
    memset(&c, 0, sizeof c);
    strcpy(c.szPname, "Salida simulada (pruebas)");
    c.dwFormats = 0xFFFFF;
    c.wChannels = 2;
    c.dwSupport = 0x4 | 0x8; /* WAVECAPS_VOLUME | WAVECAPS_LRVOLUME */
    memcpy(caps, &c, size < sizeof c ? size : sizeof c);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutOpen(DEVICE **ph, uintptr_t id, const WAVEFORMATEX *fmt, uintptr_t callback,
                     uintptr_t instance, uint32_t flags)
{
    DEVICE *d;
    (void)id; (void)callback; (void)instance;
    if (!fmt) return MMSYSERR_INVALPARAM;
    if (flags & WAVE_FORMAT_QUERY) return MMSYSERR_NOERROR;
    if (!ph) return MMSYSERR_INVALPARAM;
    d = calloc(1, sizeof *d);
    if (!d) return 7; /* MMSYSERR_NOMEM */
    d->fmt = *fmt;
    d->volume = g_volume;
    *ph = d;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutClose(DEVICE *d)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    free(d);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPrepareHeader(DEVICE *d, WAVEHDR *h, uint32_t size)
{
    (void)size;
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h) return MMSYSERR_INVALPARAM;
    h->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutUnprepareHeader(DEVICE *d, WAVEHDR *h, uint32_t size)
{
    (void)size;
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h) return MMSYSERR_INVALPARAM;
    h->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

/* El "dispositivo" se lo traga entero y lo devuelve hecho en el acto. */
uint32_t waveOutWrite(DEVICE *d, WAVEHDR *h, uint32_t size)
{
    (void)size;
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h) return MMSYSERR_INVALPARAM;
    if (!(h->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    __atomic_add_fetch(&d->bytes, h->dwBufferLength, __ATOMIC_RELAXED);
    h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutReset(DEVICE *d)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    __atomic_store_n(&d->bytes, 0, __ATOMIC_RELAXED);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPause(DEVICE *d)   { return d ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE; }
uint32_t waveOutRestart(DEVICE *d) { return d ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE; }

uint32_t waveOutGetPosition(DEVICE *d, MMTIME *t, uint32_t size)
{
    uint64_t b;
    (void)size;
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!t) return MMSYSERR_INVALPARAM;
    b = __atomic_load_n(&d->bytes, __ATOMIC_RELAXED);
    switch (t->wType) {
    case TIME_SAMPLES: t->u = (uint32_t)(d->fmt.nBlockAlign ? b / d->fmt.nBlockAlign : 0); break;
    case TIME_MS:      t->u = (uint32_t)(d->fmt.nAvgBytesPerSec ? b * 1000 / d->fmt.nAvgBytesPerSec : 0); break;
    default:           t->wType = TIME_BYTES; t->u = (uint32_t)b; break;
    }
    return MMSYSERR_NOERROR;
}

uint32_t waveOutSetVolume(DEVICE *d, uint32_t volume)
{
    if (d) d->volume = volume; else g_volume = volume;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutGetVolume(DEVICE *d, uint32_t *volume)
{
    if (!volume) return MMSYSERR_INVALPARAM;
    *volume = d ? d->volume : g_volume;
    return MMSYSERR_NOERROR;
}
