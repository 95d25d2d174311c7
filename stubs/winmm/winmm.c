/* Stand-in for the Windows sound card (winmm.dll wave functions), used only off Windows (Linux/Mono). */
/*
 * One output device and one input device. Output consumes each buffer at real-time pace and,
 * when AIRRADIO_WINMM_CAPTURE names a file, appends the PCM it played there (after volume).
 * Input fills each buffer at real-time pace from the 16-bit PCM WAV named by
 * AIRRADIO_WINMM_INPUT, looping it, or with silence when there is none.
 * Callbacks: CALLBACK_EVENT (an event handle of Mono, set through the Mono embedding API),
 * CALLBACK_FUNCTION and CALLBACK_NULL. Window and thread callbacks are not supported.
 * Build: gcc -shared -fPIC -O2 -o libwinmm.so winmm.c -lpthread -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef int MMRESULT;
enum { MMSYSERR_NOERROR = 0, MMSYSERR_ERROR = 1, MMSYSERR_BADDEVICEID = 2, MMSYSERR_INVALHANDLE = 5,
       MMSYSERR_NOMEM = 7, MMSYSERR_NOTSUPPORTED = 8, MMSYSERR_INVALPARAM = 11,
       WAVERR_BADFORMAT = 32, WAVERR_STILLPLAYING = 33, WAVERR_UNPREPARED = 34 };
enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10 };
enum { CALLBACK_TYPEMASK = 0x70000, CALLBACK_NULL = 0, CALLBACK_WINDOW = 0x10000,
       CALLBACK_FUNCTION = 0x30000, CALLBACK_EVENT = 0x50000, WAVE_FORMAT_QUERY = 1 };
enum { WOM_OPEN = 0x3BB, WOM_CLOSE = 0x3BC, WOM_DONE = 0x3BD, WIM_OPEN = 0x3BE, WIM_CLOSE = 0x3BF, WIM_DATA = 0x3C0 };
enum { TIME_MS = 1, TIME_SAMPLES = 2, TIME_BYTES = 4 };

typedef struct wavehdr {
    char *lpData; uint32_t dwBufferLength; uint32_t dwBytesRecorded; uintptr_t dwUser;
    uint32_t dwFlags; uint32_t dwLoops; struct wavehdr *lpNext; uintptr_t reserved;
} WAVEHDR;

#pragma pack(push, 2)
typedef struct { uint16_t wFormatTag, nChannels; uint32_t nSamplesPerSec, nAvgBytesPerSec;
                 uint16_t nBlockAlign, wBitsPerSample, cbSize; } WAVEFORMATEX;
#pragma pack(pop)

typedef struct { uint16_t wMid, wPid; uint32_t vDriverVersion; char szPname[32]; uint32_t dwFormats;
                 uint16_t wChannels, wReserved1; uint32_t dwSupport; } WAVEOUTCAPSA;
typedef struct { uint16_t wMid, wPid; uint32_t vDriverVersion; char szPname[32]; uint32_t dwFormats;
                 uint16_t wChannels, wReserved1; } WAVEINCAPSA;
typedef struct { uint32_t wType; uint32_t u; uint32_t pad; } MMTIME;

typedef void (*WAVECALLBACK)(void *handle, uint32_t msg, uintptr_t instance, uintptr_t p1, uintptr_t p2);

typedef struct device {
    struct device *next_open;          /* list of open handles, for validation */
    int input;
    pthread_mutex_t lock;
    pthread_cond_t cond;
    pthread_t thread;
    WAVEFORMATEX fmt;
    uint32_t callback_type;
    uintptr_t callback, instance;
    WAVEHDR *head, *tail;              /* queued buffers, linked through lpNext */
    uint32_t offset;                   /* bytes of head already played */
    uint64_t position;                 /* bytes played or recorded since open or reset */
    int paused, started, running, quit;
    struct timespec deadline;          /* real time at which the bytes handed out so far are due */
    uint32_t volume;                   /* low word left, high word right, 0xFFFF full */
    int capture_fd;                    /* output: capture file, or -1 */
    int16_t *source; uint32_t source_frames, source_rate, source_channels; uint64_t frames_made;
} DEVICE;

static pthread_mutex_t open_lock = PTHREAD_MUTEX_INITIALIZER;
static DEVICE *open_devices;
static uint32_t device_volume = 0xFFFFFFFF;   /* waveOutSetVolume on a device id (no handle yet) */

/* ---- Mono event signalling ---- */

static void *(*p_get_root_domain)(void), *(*p_get_corlib)(void), *(*p_class_from_name)(void *, const char *, const char *);
static void *(*p_get_method)(void *, const char *, int), *(*p_invoke)(void *, void *, void **, void **);
static void *(*p_thread_attach)(void *); static void (*p_thread_detach)(void *);
static int (*p_shutting_down)(void);
static void *set_event_method;
static pthread_once_t mono_once = PTHREAD_ONCE_INIT;

static void mono_lookup(void)
{
    p_get_root_domain = (void *(*)(void))dlsym(RTLD_DEFAULT, "mono_get_root_domain");
    p_get_corlib = (void *(*)(void))dlsym(RTLD_DEFAULT, "mono_get_corlib");
    p_class_from_name = (void *(*)(void *, const char *, const char *))dlsym(RTLD_DEFAULT, "mono_class_from_name");
    p_get_method = (void *(*)(void *, const char *, int))dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    p_invoke = (void *(*)(void *, void *, void **, void **))dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    p_thread_attach = (void *(*)(void *))dlsym(RTLD_DEFAULT, "mono_thread_attach");
    p_thread_detach = (void (*)(void *))dlsym(RTLD_DEFAULT, "mono_thread_detach");
    p_shutting_down = (int (*)(void))dlsym(RTLD_DEFAULT, "mono_runtime_is_shutting_down");
}

/* Runs fn(arg) on this native thread, attached to Mono only for the call. Once Mono is shutting
 * down the call is skipped, as an attach then never returns. */
static void attached_call(void (*fn)(void *), void *arg)
{
    pthread_once(&mono_once, mono_lookup);
    if (p_shutting_down && p_shutting_down()) return;
    void *thread = NULL;
    if (p_thread_attach && p_thread_detach && p_get_root_domain) thread = p_thread_attach(p_get_root_domain());
    fn(arg);
    if (thread) p_thread_detach(thread);
}

static void set_event(void *handle)
{
    if (!set_event_method && p_get_corlib && p_class_from_name && p_get_method) {
        void *klass = p_class_from_name(p_get_corlib(), "System.Threading", "NativeEventCalls");
        if (klass) set_event_method = p_get_method(klass, "SetEvent_internal", 1);
    }
    if (set_event_method && p_invoke) {
        void *exc = NULL, *args[1] = { &handle };
        p_invoke(set_event_method, NULL, args, &exc);
    }
}

typedef struct { DEVICE *d; uint32_t msg; WAVEHDR *hdr; } CALL;
static void call_function(void *arg)
{
    CALL *c = (CALL *)arg;
    ((WAVECALLBACK)c->d->callback)(c->d, c->msg, c->d->instance, (uintptr_t)c->hdr, 0);
}

/* Called by the device thread with d->lock held; the lock is dropped around each call into Mono,
 * so a caller of the other wave functions never waits on a thread that is inside the runtime. */
static void notify_from_thread(DEVICE *d, uint32_t msg, WAVEHDR *hdr)
{
    if (d->callback_type == CALLBACK_EVENT && d->callback) {
        pthread_mutex_unlock(&d->lock);
        attached_call(set_event, (void *)d->callback);
        pthread_mutex_lock(&d->lock);
    } else if (d->callback_type == CALLBACK_FUNCTION && d->callback) {
        CALL c = { d, msg, hdr };
        pthread_mutex_unlock(&d->lock);
        attached_call(call_function, &c);
        pthread_mutex_lock(&d->lock);
    }
}

/* Called on the caller's (already managed) thread, without d->lock: only function callbacks. */
static void notify_from_caller(DEVICE *d, uint32_t msg, WAVEHDR *hdr)
{
    if (d->callback_type == CALLBACK_FUNCTION && d->callback)
        ((WAVECALLBACK)d->callback)(d, msg, d->instance, (uintptr_t)hdr, 0);
}

/* ---- helpers ---- */

static void now(struct timespec *t) { clock_gettime(CLOCK_MONOTONIC, t); }
static int before(const struct timespec *a, const struct timespec *b)
{ return a->tv_sec < b->tv_sec || (a->tv_sec == b->tv_sec && a->tv_nsec < b->tv_nsec); }
static void add_bytes(struct timespec *t, uint64_t bytes, uint32_t bytes_per_second)
{
    uint64_t ns = bytes * 1000000000ull / (bytes_per_second ? bytes_per_second : 1);
    t->tv_sec += (time_t)(ns / 1000000000ull);
    t->tv_nsec += (long)(ns % 1000000000ull);
    if (t->tv_nsec >= 1000000000L) { t->tv_sec++; t->tv_nsec -= 1000000000L; }
}

static DEVICE *lookup(void *handle)
{
    DEVICE *d;
    pthread_mutex_lock(&open_lock);
    for (d = open_devices; d && d != handle; d = d->next_open) { }
    pthread_mutex_unlock(&open_lock);
    return d;
}

static int device_id_ok(intptr_t id) { return id == 0 || id == -1 || (uint32_t)id == 0xFFFFFFFFu; }

static void pop_head(DEVICE *d, WAVEHDR *h)
{
    d->head = h->lpNext;
    if (!d->head) d->tail = NULL;
    h->lpNext = NULL;
    h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
}

static void apply_volume(DEVICE *d, char *data, uint32_t bytes)
{
    uint32_t left = d->volume & 0xFFFF, right = d->volume >> 16;
    if (d->fmt.wBitsPerSample != 16 || (left == 0xFFFF && right == 0xFFFF)) return;
    int16_t *s = (int16_t *)data;
    for (uint32_t i = 0; i < bytes / 2; i++) {
        uint32_t gain = (d->fmt.nChannels == 2 && (i & 1)) ? right : left;
        s[i] = (int16_t)((int32_t)s[i] * (int32_t)gain / 0xFFFF);
    }
}

/* ---- output ---- */

static void *output_thread(void *arg)
{
    DEVICE *d = (DEVICE *)arg;
    uint32_t chunk_max = d->fmt.nAvgBytesPerSec / 100;            /* about 10 ms per step */
    if (d->fmt.nBlockAlign) chunk_max -= chunk_max % d->fmt.nBlockAlign;
    if (chunk_max == 0) chunk_max = d->fmt.nBlockAlign ? d->fmt.nBlockAlign : 1;
    char *scratch = malloc(chunk_max);
    pthread_mutex_lock(&d->lock);
    while (!d->quit) {
        if (d->paused || !d->head) { d->running = 0; pthread_cond_wait(&d->cond, &d->lock); continue; }
        struct timespec t; now(&t);
        if (!d->running) { d->deadline = t; d->running = 1; }
        WAVEHDR *h = d->head;
        uint32_t chunk = h->dwBufferLength - d->offset;
        if (chunk > chunk_max) chunk = chunk_max;
        struct timespec due = d->deadline;
        add_bytes(&due, chunk, d->fmt.nAvgBytesPerSec);
        if (before(&t, &due)) { pthread_cond_timedwait(&d->cond, &d->lock, &due); continue; }
        if (d->capture_fd >= 0 && chunk && scratch) {
            memcpy(scratch, h->lpData + d->offset, chunk);
            apply_volume(d, scratch, chunk);
            if (write(d->capture_fd, scratch, chunk) < 0) { /* capture is best effort */ }
        }
        d->offset += chunk;
        d->position += chunk;
        d->deadline = due;
        if (d->offset >= h->dwBufferLength) {
            d->offset = 0;
            pop_head(d, h);
            notify_from_thread(d, WOM_DONE, h);
        }
    }
    pthread_mutex_unlock(&d->lock);
    free(scratch);
    return NULL;
}

static MMRESULT check_format(const WAVEFORMATEX *f)
{
    if (!f || !f->nChannels || !f->nSamplesPerSec || !f->nAvgBytesPerSec || !f->nBlockAlign) return WAVERR_BADFORMAT;
    return MMSYSERR_NOERROR;
}

static MMRESULT open_device(DEVICE **out, intptr_t id, const WAVEFORMATEX *fmt, uintptr_t callback,
                            uintptr_t instance, uint32_t flags, int input)
{
    if (!device_id_ok(id)) return MMSYSERR_BADDEVICEID;
    MMRESULT r = check_format(fmt);
    if (r) return r;
    uint32_t type = flags & CALLBACK_TYPEMASK;
    if (type != CALLBACK_NULL && type != CALLBACK_EVENT && type != CALLBACK_FUNCTION) return MMSYSERR_NOTSUPPORTED;
    if (flags & WAVE_FORMAT_QUERY) return MMSYSERR_NOERROR;
    if (!out) return MMSYSERR_INVALPARAM;
    DEVICE *d = calloc(1, sizeof(DEVICE));
    if (!d) return MMSYSERR_NOMEM;
    d->input = input;
    d->fmt = *fmt;
    d->callback_type = type;
    d->callback = callback;
    d->instance = instance;
    d->volume = device_volume;
    d->capture_fd = -1;
    pthread_mutex_init(&d->lock, NULL);
    pthread_condattr_t ca;
    pthread_condattr_init(&ca);
    pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_cond_init(&d->cond, &ca);
    pthread_condattr_destroy(&ca);
    *out = d;
    return MMSYSERR_NOERROR;
}

static void register_device(DEVICE *d)
{
    pthread_mutex_lock(&open_lock);
    d->next_open = open_devices;
    open_devices = d;
    pthread_mutex_unlock(&open_lock);
}

static void free_device(DEVICE *d)
{
    if (d->capture_fd >= 0) close(d->capture_fd);
    free(d->source);
    pthread_cond_destroy(&d->cond);
    pthread_mutex_destroy(&d->lock);
    free(d);
}

static MMRESULT close_device(DEVICE *d)
{
    pthread_mutex_lock(&d->lock);
    if (d->head) { pthread_mutex_unlock(&d->lock); return WAVERR_STILLPLAYING; }
    d->quit = 1;
    pthread_cond_broadcast(&d->cond);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    pthread_mutex_lock(&open_lock);
    for (DEVICE **p = &open_devices; *p; p = &(*p)->next_open)
        if (*p == d) { *p = d->next_open; break; }
    pthread_mutex_unlock(&open_lock);
    notify_from_caller(d, d->input ? WIM_CLOSE : WOM_CLOSE, NULL);
    free_device(d);
    return MMSYSERR_NOERROR;
}

static MMRESULT prepare(void *handle, WAVEHDR *h, uint32_t size)
{
    if (!lookup(handle)) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    h->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

static MMRESULT unprepare(void *handle, WAVEHDR *h, uint32_t size)
{
    DEVICE *d = lookup(handle);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    int queued = (h->dwFlags & WHDR_INQUEUE) != 0;
    if (!queued) h->dwFlags &= ~WHDR_PREPARED;
    pthread_mutex_unlock(&d->lock);
    return queued ? WAVERR_STILLPLAYING : MMSYSERR_NOERROR;
}

static MMRESULT enqueue(void *handle, WAVEHDR *h, uint32_t size)
{
    DEVICE *d = lookup(handle);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    if (!(h->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    pthread_mutex_lock(&d->lock);
    if (h->dwFlags & WHDR_INQUEUE) { pthread_mutex_unlock(&d->lock); return WAVERR_STILLPLAYING; }
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    h->lpNext = NULL;
    if (d->input) h->dwBytesRecorded = 0;
    if (d->tail) d->tail->lpNext = h; else d->head = h;
    d->tail = h;
    pthread_cond_broadcast(&d->cond);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

/* Returns every queued buffer marked done and the position to zero. Event callers are not
 * signalled here (the caller is on its own thread and NAudio sets its event itself after reset);
 * function callers get their done message for each buffer, as from Windows. */
static MMRESULT reset(void *handle)
{
    DEVICE *d = lookup(handle);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    WAVEHDR *returned = d->head;
    for (WAVEHDR *h = d->head; h; h = h->lpNext) h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    d->head = d->tail = NULL;
    d->offset = 0;
    d->position = 0;
    d->paused = 0;
    d->started = 0;
    d->running = 0;
    pthread_cond_broadcast(&d->cond);
    pthread_mutex_unlock(&d->lock);
    while (returned) {
        WAVEHDR *next = returned->lpNext;
        returned->lpNext = NULL;
        notify_from_caller(d, d->input ? WIM_DATA : WOM_DONE, returned);
        returned = next;
    }
    return MMSYSERR_NOERROR;
}

static MMRESULT get_position(void *handle, MMTIME *t, uint32_t size)
{
    DEVICE *d = lookup(handle);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!t || size < sizeof(MMTIME)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    uint64_t bytes = d->position;
    pthread_mutex_unlock(&d->lock);
    if (t->wType == TIME_MS) t->u = (uint32_t)(bytes * 1000 / d->fmt.nAvgBytesPerSec);
    else if (t->wType == TIME_SAMPLES) t->u = (uint32_t)(bytes / d->fmt.nBlockAlign);
    else { t->wType = TIME_BYTES; t->u = (uint32_t)bytes; }
    return MMSYSERR_NOERROR;
}

static MMRESULT set_paused(void *handle, int paused)
{
    DEVICE *d = lookup(handle);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    d->paused = paused;
    pthread_cond_broadcast(&d->cond);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutGetNumDevs(void) { return 1; }

MMRESULT waveOutGetDevCaps(intptr_t id, WAVEOUTCAPSA *caps, uint32_t size)
{
    if (!device_id_ok(id)) return MMSYSERR_BADDEVICEID;
    if (!caps || size < sizeof(WAVEOUTCAPSA)) return MMSYSERR_INVALPARAM;
    memset(caps, 0, size);
    caps->vDriverVersion = 0x0100;
    strcpy(caps->szPname, "Stand-in Speakers");
    caps->dwFormats = 0xFFFFF;
    caps->wChannels = 2;
    caps->dwSupport = 0x4 | 0x8;        /* WAVECAPS_VOLUME | WAVECAPS_LRVOLUME */
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutOpen(void **out, intptr_t id, const WAVEFORMATEX *fmt, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    DEVICE *d = NULL;
    MMRESULT r = open_device(&d, id, fmt, callback, instance, flags, 0);
    if (r || !d) return r;
    const char *capture = getenv("AIRRADIO_WINMM_CAPTURE");
    if (capture && *capture) d->capture_fd = open(capture, O_WRONLY | O_CREAT | O_APPEND, 0644);
    if (pthread_create(&d->thread, NULL, output_thread, d)) { free_device(d); return MMSYSERR_NOMEM; }
    register_device(d);
    *out = d;
    notify_from_caller(d, WOM_OPEN, NULL);
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutPrepareHeader(void *h, WAVEHDR *hdr, uint32_t size) { return prepare(h, hdr, size); }
MMRESULT waveOutUnprepareHeader(void *h, WAVEHDR *hdr, uint32_t size) { return unprepare(h, hdr, size); }
MMRESULT waveOutWrite(void *h, WAVEHDR *hdr, uint32_t size) { return enqueue(h, hdr, size); }
MMRESULT waveOutReset(void *h) { return reset(h); }
MMRESULT waveOutPause(void *h) { return set_paused(h, 1); }
MMRESULT waveOutRestart(void *h) { return set_paused(h, 0); }
MMRESULT waveOutGetPosition(void *h, MMTIME *t, uint32_t size) { return get_position(h, t, size); }

MMRESULT waveOutClose(void *h)
{
    DEVICE *d = lookup(h);
    return d ? close_device(d) : MMSYSERR_INVALHANDLE;
}

/* A handle below 64K is a device id (NAudio sets the volume before it opens the device). */
MMRESULT waveOutSetVolume(void *h, uint32_t volume)
{
    if ((uintptr_t)h < 0x10000) {
        if (!device_id_ok((intptr_t)h)) return MMSYSERR_BADDEVICEID;
        device_volume = volume;
        return MMSYSERR_NOERROR;
    }
    DEVICE *d = lookup(h);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    d->volume = volume;
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutGetVolume(void *h, uint32_t *volume)
{
    if (!volume) return MMSYSERR_INVALPARAM;
    if ((uintptr_t)h < 0x10000) {
        if (!device_id_ok((intptr_t)h)) return MMSYSERR_BADDEVICEID;
        *volume = device_volume;
        return MMSYSERR_NOERROR;
    }
    DEVICE *d = lookup(h);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    *volume = d->volume;
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

/* ---- input ---- */

/* Loads a 16-bit PCM WAV file into memory; on any problem the device records silence. */
static void load_source(DEVICE *d, const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return;
    char id[4]; uint32_t size; uint16_t tag = 0, channels = 0, bits = 0; uint32_t rate = 0;
    if (fread(id, 1, 4, f) != 4 || memcmp(id, "RIFF", 4) || fread(&size, 4, 1, f) != 1 ||
        fread(id, 1, 4, f) != 4 || memcmp(id, "WAVE", 4)) { fclose(f); return; }
    while (fread(id, 1, 4, f) == 4 && fread(&size, 4, 1, f) == 1) {
        long next = ftell(f) + size + (size & 1);
        if (!memcmp(id, "fmt ", 4) && size >= 16) {
            uint8_t b[16];
            if (fread(b, 1, 16, f) != 16) break;
            memcpy(&tag, b, 2); memcpy(&channels, b + 2, 2); memcpy(&rate, b + 4, 4); memcpy(&bits, b + 14, 2);
        } else if (!memcmp(id, "data", 4) && (tag == 1 || tag == 0xFFFE) && bits == 16 && channels && rate) {
            uint32_t frames = size / (2u * channels);
            int16_t *data = malloc((size_t)frames * channels * 2 + 2);
            if (data && frames && fread(data, 2u * channels, frames, f) == frames) {
                d->source = data; d->source_frames = frames; d->source_rate = rate; d->source_channels = channels;
            } else free(data);
            break;
        }
        if (fseek(f, next, SEEK_SET)) break;
    }
    fclose(f);
}

/* Fills a 16-bit PCM buffer from the source (looped, nearest sample); else silence. */
static void fill(DEVICE *d, char *data, uint32_t bytes)
{
    int pcm16 = (d->fmt.wFormatTag == 1 || d->fmt.wFormatTag == 0xFFFE) && d->fmt.wBitsPerSample == 16;
    if (!d->source || !pcm16) {
        memset(data, d->fmt.wBitsPerSample == 8 ? 0x80 : 0, bytes);
        return;
    }
    int16_t *out = (int16_t *)data;
    uint32_t channels = d->fmt.nChannels, frames = bytes / (2u * channels);
    for (uint32_t i = 0; i < frames; i++, d->frames_made++) {
        uint64_t src = d->frames_made * d->source_rate / d->fmt.nSamplesPerSec % d->source_frames;
        const int16_t *in = d->source + src * d->source_channels;
        for (uint32_t c = 0; c < channels; c++) {
            int32_t v;
            if (channels == 1 && d->source_channels == 2) v = (in[0] + in[1]) / 2;
            else v = in[c < d->source_channels ? c : d->source_channels - 1];
            out[i * channels + c] = (int16_t)v;
        }
    }
    memset(data + frames * 2u * channels, 0, bytes - frames * 2u * channels);
}

static void *input_thread(void *arg)
{
    DEVICE *d = (DEVICE *)arg;
    pthread_mutex_lock(&d->lock);
    while (!d->quit) {
        if (!d->started || !d->head) { d->running = 0; pthread_cond_wait(&d->cond, &d->lock); continue; }
        struct timespec t; now(&t);
        if (!d->running) { d->deadline = t; d->running = 1; }
        WAVEHDR *h = d->head;
        uint32_t bytes = h->dwBufferLength - h->dwBufferLength % d->fmt.nBlockAlign;
        struct timespec due = d->deadline;
        add_bytes(&due, bytes, d->fmt.nAvgBytesPerSec);
        if (before(&t, &due)) { pthread_cond_timedwait(&d->cond, &d->lock, &due); continue; }
        fill(d, h->lpData, bytes);
        h->dwBytesRecorded = bytes;
        d->position += bytes;
        d->deadline = due;
        pop_head(d, h);
        notify_from_thread(d, WIM_DATA, h);
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

uint32_t waveInGetNumDevs(void) { return 1; }

MMRESULT waveInGetDevCaps(intptr_t id, WAVEINCAPSA *caps, uint32_t size)
{
    if (!device_id_ok(id)) return MMSYSERR_BADDEVICEID;
    if (!caps || size < sizeof(WAVEINCAPSA)) return MMSYSERR_INVALPARAM;
    memset(caps, 0, size);
    caps->vDriverVersion = 0x0100;
    strcpy(caps->szPname, "Stand-in Microphone");
    caps->dwFormats = 0xFFFFF;
    caps->wChannels = 2;
    return MMSYSERR_NOERROR;
}

MMRESULT waveInOpen(void **out, intptr_t id, const WAVEFORMATEX *fmt, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    DEVICE *d = NULL;
    MMRESULT r = open_device(&d, id, fmt, callback, instance, flags, 1);
    if (r || !d) return r;
    const char *input = getenv("AIRRADIO_WINMM_INPUT");
    if (input && *input) load_source(d, input);
    if (pthread_create(&d->thread, NULL, input_thread, d)) { free_device(d); return MMSYSERR_NOMEM; }
    register_device(d);
    *out = d;
    notify_from_caller(d, WIM_OPEN, NULL);
    return MMSYSERR_NOERROR;
}

MMRESULT waveInPrepareHeader(void *h, WAVEHDR *hdr, uint32_t size) { return prepare(h, hdr, size); }
MMRESULT waveInUnprepareHeader(void *h, WAVEHDR *hdr, uint32_t size) { return unprepare(h, hdr, size); }
MMRESULT waveInAddBuffer(void *h, WAVEHDR *hdr, uint32_t size) { return enqueue(h, hdr, size); }
MMRESULT waveInReset(void *h) { return reset(h); }
MMRESULT waveInGetPosition(void *h, MMTIME *t, uint32_t size) { return get_position(h, t, size); }

static MMRESULT set_started(void *handle, int started)
{
    DEVICE *d = lookup(handle);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    d->started = started;
    pthread_cond_broadcast(&d->cond);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

MMRESULT waveInStart(void *h) { return set_started(h, 1); }
MMRESULT waveInStop(void *h) { return set_started(h, 0); }

MMRESULT waveInClose(void *h)
{
    DEVICE *d = lookup(h);
    return d ? close_device(d) : MMSYSERR_INVALHANDLE;
}
