/* Stand-in for Windows' ole32.dll with DirectShow (not the real thing): CoCreateInstance for the
 * filter graph and the system device enumerator that MonitorAudioPlayer creates, with only the COM
 * methods reached from it under Mono. It plays nothing. IGraphBuilder.RenderFile accepts a readable
 * file and refuses others; IMediaControl.Run and Stop set the graph running or stopped; when
 * AIRRADIO_DIRECTSHOW_LOG names a file each of these calls is appended there with the time.
 * ICreateDevEnum lists no devices (S_FALSE, as DirectShow does for an empty category): Mono does
 * not copy interface pointers back out of IEnumMoniker.Next's [Out] IMoniker[] array, so a listed
 * moniker would never reach the program, and the moniker/property bag/filter calls are not made. */
#include <stdarg.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef uint16_t WCHAR;
typedef HRESULT (*Fn)();

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define CLASS_E_CLASSNOTAVAILABLE ((HRESULT)0x80040111)
#define FILE_NOT_FOUND ((HRESULT)0x80070002) /* HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND) */

static const GUID CLSID_FilterGraph = {0xE436EBB3, 0x524F, 0x11CE, {0x9F, 0x53, 0x00, 0x20, 0xAF, 0x0B, 0xA7, 0x70}};
static const GUID CLSID_SystemDeviceEnum = {0x62BE5D10, 0x60EB, 0x11D0, {0xBD, 0x3B, 0x00, 0xA0, 0xC9, 0x11, 0xCE, 0x86}};
static const GUID IID_IUnknown = {0x00000000, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IGraphBuilder = {0x56A868A9, 0x0AD4, 0x11CE, {0xB0, 0x3A, 0x00, 0x20, 0xAF, 0x0B, 0xA7, 0x70}};
static const GUID IID_IMediaControl = {0x56A868B1, 0x0AD4, 0x11CE, {0xB0, 0x3A, 0x00, 0x20, 0xAF, 0x0B, 0xA7, 0x70}};
static const GUID IID_ICreateDevEnum = {0x29840822, 0x5B84, 0x11D0, {0xBD, 0x3B, 0x00, 0xA0, 0xC9, 0x11, 0xCE, 0x86}};

static int Same(const GUID *x, const GUID *y) { return memcmp(x, y, sizeof(GUID)) == 0; }

/* UTF-16 from the caller to UTF-8 (surrogate pairs joined); the result is malloc'ed. */
static char *Utf8(const WCHAR *s)
{
    size_t n = 0, o = 0;
    while (s && s[n]) n++;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; out && i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 0x3F); out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    if (out) out[o] = 0;
    return out;
}

/* Appends "<UTC time> <message>" to the file named by AIRRADIO_DIRECTSHOW_LOG, if set. */
static void Log(const char *format, ...)
{
    const char *path = getenv("AIRRADIO_DIRECTSHOW_LOG");
    if (!path || !*path) return;
    FILE *file = fopen(path, "a");
    if (!file) return;
    struct timespec now; struct tm utc; char stamp[32];
    clock_gettime(CLOCK_REALTIME, &now); gmtime_r(&now.tv_sec, &utc);
    strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%S", &utc);
    fprintf(file, "%s.%03ldZ ", stamp, now.tv_nsec / 1000000);
    va_list args; va_start(args, format); vfprintf(file, format, args); va_end(args);
    fputc('\n', file);
    fclose(file);
}

/* The graph (IGraphBuilder, then IMediaControl) and the device enumerator (ICreateDevEnum). */
typedef struct Object {
    const Fn *vtbl, *control;
    int refs, graph, running;
} Object;
#define OBJ(itf) ((Object *)(itf))
#define GRAPH_OF_CONTROL(itf) ((Object *)((char *)(itf) - offsetof(Object, control)))

static HRESULT AddRefObject(Object *o) { return __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); }
static HRESULT ReleaseObject(Object *o)
{
    int left = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    if (left == 0) free(o);
    return left;
}
static HRESULT QueryObject(Object *o, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (Same(iid, &IID_IUnknown) || Same(iid, o->graph ? &IID_IGraphBuilder : &IID_ICreateDevEnum)) *out = &o->vtbl;
    else if (o->graph && Same(iid, &IID_IMediaControl)) *out = &o->control;
    else { *out = NULL; return E_NOINTERFACE; }
    AddRefObject(o);
    return S_OK;
}
static HRESULT QueryInterface(void *itf, const GUID *iid, void **out) { return QueryObject(OBJ(itf), iid, out); }
static HRESULT AddRef(void *itf) { return AddRefObject(OBJ(itf)); }
static HRESULT Release(void *itf) { return ReleaseObject(OBJ(itf)); }
static HRESULT NotImplemented(void) { return E_NOTIMPL; }

/* IGraphBuilder.RenderFile: a file that exists and can be read is accepted. */
static HRESULT RenderFile(void *itf, const WCHAR *file, const WCHAR *playList)
{
    (void)itf; (void)playList;
    char *path = Utf8(file);
    FILE *f = path ? fopen(path, "rb") : NULL;
    int readable = f != NULL;
    if (f) fclose(f);
    Log("RenderFile %s %s", readable ? "accepted" : "refused", path ? path : "");
    free(path);
    return readable ? S_OK : FILE_NOT_FOUND;
}

/* IMediaControl is dual: four IDispatch slots follow IUnknown. */
static HRESULT ControlQuery(void *itf, const GUID *iid, void **out) { return QueryObject(GRAPH_OF_CONTROL(itf), iid, out); }
static HRESULT ControlAddRef(void *itf) { return AddRefObject(GRAPH_OF_CONTROL(itf)); }
static HRESULT ControlRelease(void *itf) { return ReleaseObject(GRAPH_OF_CONTROL(itf)); }
static HRESULT SetRunning(void *itf, int running)
{
    Object *graph = GRAPH_OF_CONTROL(itf);
    Log("%s: graph %s -> %s", running ? "Run" : "Stop", graph->running ? "running" : "stopped", running ? "running" : "stopped");
    graph->running = running;
    return S_OK;
}
static HRESULT Run(void *itf) { return SetRunning(itf, 1); }
static HRESULT Stop(void *itf) { return SetRunning(itf, 0); }

/* ICreateDevEnum.CreateClassEnumerator: every category is empty (see the top of this file). */
static HRESULT CreateClassEnumerator(void *itf, const GUID *category, void **out, int flags)
{
    (void)itf; (void)category; (void)flags;
    if (!out) return E_POINTER;
    *out = NULL;
    return S_FALSE;
}

#define IUNKNOWN (Fn)QueryInterface, (Fn)AddRef, (Fn)Release
#define N (Fn)NotImplemented
static const Fn GraphVtbl[] = {IUNKNOWN, N, N, N, N, N, N, N, N, N, N, (Fn)RenderFile, N, N, N, N};
static const Fn ControlVtbl[] = {(Fn)ControlQuery, (Fn)ControlAddRef, (Fn)ControlRelease, N, N, N, N, (Fn)Run, N, (Fn)Stop, N, N, N, N, N, N};
static const Fn DevEnumVtbl[] = {IUNKNOWN, (Fn)CreateClassEnumerator};

__attribute__((visibility("default")))
HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    (void)outer; (void)context;
    if (!out) return E_POINTER;
    *out = NULL;
    int graph = Same(clsid, &CLSID_FilterGraph);
    if (!graph && !Same(clsid, &CLSID_SystemDeviceEnum)) return CLASS_E_CLASSNOTAVAILABLE;
    Object *o = calloc(1, sizeof *o);
    if (!o) return E_OUTOFMEMORY;
    o->vtbl = graph ? GraphVtbl : DevEnumVtbl; o->control = graph ? ControlVtbl : NULL;
    o->graph = graph; o->refs = 1;
    HRESULT hr = QueryObject(o, iid, out);
    ReleaseObject(o);
    return hr;
}
