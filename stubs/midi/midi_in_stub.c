/*
 * Stand-in for the MIDI input half of Windows' winmm.dll, as MidiInputPort
 * (src/AuraHost/Services/MidiInputProcessingService.cs) calls it. Mono maps "winmm.dll" to this
 * libwinmm_stub.so through the <dllmap> in AuraHost.exe.config.
 *
 * One device, id 0, "AURA MIDI In (stand-in FIFO)". It reads raw MIDI bytes from the FIFO named
 * by the environment variable AURA_MIDI_IN_FIFO (default /tmp/aura-midi-in), read when
 * midiInStart opens it; the FIFO is made if the path does not exist yet, and opened O_RDWR so
 * writers may come and go without an end of file. A reader thread parses the bytes (running
 * status; note off/on, poly pressure, control change, program change, channel pressure, pitch
 * bend; system exclusive, system common and real-time bytes are dropped) and, while started,
 * calls the CALLBACK_FUNCTION callback with MIM_DATA, p1 = status | data1 << 8 | data2 << 16 and
 * p2 = milliseconds since midiInStart. MIM_OPEN and MIM_CLOSE are sent from midiInOpen and
 * midiInClose, as winmm does. Bytes that arrive while stopped are read and dropped.
 *
 * Exports (winmm signatures, LP64): UINT = uint32_t, MMRESULT = uint32_t (0 = MMSYSERR_NOERROR),
 * HMIDIIN, UINT_PTR, DWORD_PTR = pointer-sized. Mono on Unix treats CharSet.Auto as Ansi and
 * binds midiInGetDevCaps by its exact name, with the Ansi MIDIINCAPS layout (44 bytes,
 * szPname as 32 bytes of UTF-8).
 */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

#define MMSYSERR_NOERROR 0
#define MMSYSERR_ERROR 1
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_ALLOCATED 4
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_INVALFLAG 10
#define MMSYSERR_INVALPARAM 11

#define CALLBACK_TYPEMASK 0x00070000u
#define CALLBACK_NULL 0x00000000u
#define CALLBACK_FUNCTION 0x00030000u

#define MIM_OPEN 0x3C1u
#define MIM_CLOSE 0x3C2u
#define MIM_DATA 0x3C3u

#define DEVICE_NAME "AURA MIDI In (stand-in FIFO)"
#define DEFAULT_FIFO "/tmp/aura-midi-in"

typedef uint32_t MMRESULT;
typedef void (*midi_in_proc)(void *hmi, uint32_t msg, uintptr_t instance, uintptr_t p1, uintptr_t p2);

/* MIDIINCAPSA. */
typedef struct {
    uint16_t wMid;
    uint16_t wPid;
    uint32_t vDriverVersion;
    char szPname[32];
    uint32_t dwSupport;
} midi_in_caps;

typedef struct {
    midi_in_proc callback;
    uintptr_t instance;
    pthread_mutex_t lock;     /* guards started, start_ms, the parser reset flag */
    int started;
    int reset_parser;
    uint64_t start_ms;
    int fd;                   /* FIFO, -1 until the first midiInStart */
    int wake[2];              /* self-pipe that ends the reader thread */
    pthread_t thread;
    int thread_running;
} midi_in;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static midi_in *g_open; /* the one open handle, or NULL */

static uint64_t now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u;
}

/* Returns the handle if it is the open one; callers hold g_lock. */
static midi_in *checked(void *hmi)
{
    return hmi != NULL && hmi == g_open ? (midi_in *)hmi : NULL;
}

static void notify(midi_in *m, uint32_t msg, uintptr_t p1, uintptr_t p2)
{
    if (m->callback)
        m->callback(m, msg, m->instance, p1, p2);
}

/* Data bytes a channel message with this status needs. */
static int data_length(uint8_t status)
{
    uint8_t kind = status & 0xF0;
    return kind == 0xC0 || kind == 0xD0 ? 1 : 2;
}

typedef struct {
    uint8_t status;  /* running status, 0 when none */
    uint8_t data[2];
    int have;
} parser;

static void deliver(midi_in *m, const parser *p)
{
    pthread_mutex_lock(&m->lock);
    int started = m->started;
    uint64_t start_ms = m->start_ms;
    pthread_mutex_unlock(&m->lock);
    if (!started)
        return;
    uintptr_t p1 = (uintptr_t)p->status | (uintptr_t)p->data[0] << 8 | (uintptr_t)p->data[1] << 16;
    notify(m, MIM_DATA, p1, (uintptr_t)(uint32_t)(now_ms() - start_ms));
}

static void parse_byte(midi_in *m, parser *p, uint8_t b)
{
    if (b >= 0xF8)
        return; /* real-time: dropped, running status kept */
    if (b >= 0x80) {
        /* A channel status starts a message; 0xF0-0xF7 (system exclusive and common) end
         * running status, so their data bytes are dropped until the next channel status. */
        p->status = b < 0xF0 ? b : 0;
        p->have = 0;
        p->data[0] = p->data[1] = 0;
        return;
    }
    if (p->status == 0)
        return;
    p->data[p->have++] = b;
    if (p->have == data_length(p->status)) {
        deliver(m, p);
        p->have = 0;
        p->data[0] = p->data[1] = 0;
    }
}

static void *reader(void *arg)
{
    midi_in *m = arg;
    parser p = {0};
    uint8_t buf[256];
    struct pollfd fds[2] = {{m->fd, POLLIN, 0}, {m->wake[0], POLLIN, 0}};

    for (;;) {
        if (poll(fds, 2, -1) < 0) {
            if (errno == EINTR)
                continue;
            break;
        }
        if (fds[1].revents)
            break;
        if (!(fds[0].revents & POLLIN))
            continue;
        ssize_t n = read(m->fd, buf, sizeof buf);
        if (n < 0 && (errno == EINTR || errno == EAGAIN))
            continue;
        if (n <= 0)
            break;
        pthread_mutex_lock(&m->lock);
        if (m->reset_parser) {
            memset(&p, 0, sizeof p);
            m->reset_parser = 0;
        }
        pthread_mutex_unlock(&m->lock);
        for (ssize_t i = 0; i < n; i++)
            parse_byte(m, &p, buf[i]);
    }
    return NULL;
}

/* Opens the FIFO (making it if needed) and starts the reader thread; m->lock not held. */
static MMRESULT start_reader(midi_in *m)
{
    const char *path = getenv("AURA_MIDI_IN_FIFO");
    if (path == NULL || *path == '\0')
        path = DEFAULT_FIFO;
    if (mkfifo(path, 0666) != 0 && errno != EEXIST)
        return MMSYSERR_ERROR;
    int fd = open(path, O_RDWR | O_NONBLOCK | O_CLOEXEC);
    if (fd < 0)
        return MMSYSERR_ERROR;
    if (pipe(m->wake) != 0) {
        close(fd);
        return MMSYSERR_NOMEM;
    }
    m->fd = fd;
    if (pthread_create(&m->thread, NULL, reader, m) != 0) {
        close(fd);
        close(m->wake[0]);
        close(m->wake[1]);
        m->fd = -1;
        return MMSYSERR_NOMEM;
    }
    m->thread_running = 1;
    return MMSYSERR_NOERROR;
}

static void stop_reader(midi_in *m)
{
    if (!m->thread_running)
        return;
    char one = 1;
    while (write(m->wake[1], &one, 1) < 0 && errno == EINTR)
        ;
    pthread_join(m->thread, NULL);
    m->thread_running = 0;
    close(m->fd);
    close(m->wake[0]);
    close(m->wake[1]);
    m->fd = -1;
}

EXPORT uint32_t midiInGetNumDevs(void)
{
    return 1;
}

EXPORT MMRESULT midiInGetDevCaps(uintptr_t device_id, midi_in_caps *caps, uint32_t size)
{
    if (device_id != 0)
        return MMSYSERR_BADDEVICEID;
    if (caps == NULL)
        return MMSYSERR_INVALPARAM;
    midi_in_caps c = {0};
    c.wMid = 0xFFFF; /* MM_UNMAPPED */
    c.wPid = 0xFFFF; /* MM_PID_UNMAPPED */
    c.vDriverVersion = 0x0100;
    strncpy(c.szPname, DEVICE_NAME, sizeof c.szPname - 1);
    memcpy(caps, &c, size < sizeof c ? size : sizeof c);
    return MMSYSERR_NOERROR;
}

EXPORT MMRESULT midiInOpen(void **handle, uint32_t device_id, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    if (handle == NULL)
        return MMSYSERR_INVALPARAM;
    *handle = NULL;
    if (device_id != 0)
        return MMSYSERR_BADDEVICEID;
    uint32_t type = flags & CALLBACK_TYPEMASK;
    if (type != CALLBACK_NULL && type != CALLBACK_FUNCTION)
        return MMSYSERR_INVALFLAG;

    midi_in *m = calloc(1, sizeof *m);
    if (m == NULL)
        return MMSYSERR_NOMEM;
    m->callback = type == CALLBACK_FUNCTION ? (midi_in_proc)callback : NULL;
    m->instance = instance;
    m->fd = -1;
    pthread_mutex_init(&m->lock, NULL);

    pthread_mutex_lock(&g_lock);
    if (g_open != NULL) {
        pthread_mutex_unlock(&g_lock);
        pthread_mutex_destroy(&m->lock);
        free(m);
        return MMSYSERR_ALLOCATED;
    }
    g_open = m;
    pthread_mutex_unlock(&g_lock);

    *handle = m;
    notify(m, MIM_OPEN, 0, 0);
    return MMSYSERR_NOERROR;
}

EXPORT MMRESULT midiInStart(void *hmi)
{
    pthread_mutex_lock(&g_lock);
    midi_in *m = checked(hmi);
    MMRESULT result = MMSYSERR_INVALHANDLE;
    if (m != NULL) {
        result = m->thread_running ? MMSYSERR_NOERROR : start_reader(m);
        if (result == MMSYSERR_NOERROR) {
            pthread_mutex_lock(&m->lock);
            if (!m->started) {
                m->started = 1;
                m->start_ms = now_ms();
            }
            pthread_mutex_unlock(&m->lock);
        }
    }
    pthread_mutex_unlock(&g_lock);
    return result;
}

static MMRESULT stop(void *hmi, int reset)
{
    pthread_mutex_lock(&g_lock);
    midi_in *m = checked(hmi);
    if (m != NULL) {
        pthread_mutex_lock(&m->lock);
        m->started = 0;
        if (reset)
            m->reset_parser = 1;
        pthread_mutex_unlock(&m->lock);
    }
    pthread_mutex_unlock(&g_lock);
    return m != NULL ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE;
}

EXPORT MMRESULT midiInStop(void *hmi)
{
    return stop(hmi, 0);
}

EXPORT MMRESULT midiInReset(void *hmi)
{
    return stop(hmi, 1);
}

EXPORT MMRESULT midiInClose(void *hmi)
{
    pthread_mutex_lock(&g_lock);
    midi_in *m = checked(hmi);
    if (m == NULL) {
        pthread_mutex_unlock(&g_lock);
        return MMSYSERR_INVALHANDLE;
    }
    g_open = NULL;
    pthread_mutex_unlock(&g_lock);

    pthread_mutex_lock(&m->lock);
    m->started = 0;
    pthread_mutex_unlock(&m->lock);
    stop_reader(m);
    notify(m, MIM_CLOSE, 0, 0);
    pthread_mutex_destroy(&m->lock);
    free(m);
    return MMSYSERR_NOERROR;
}
