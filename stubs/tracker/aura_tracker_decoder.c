/*
 * Stand-in for the native tracker decoder Aura.TrackerDecoder.dll that AuraHost loads,
 * written over Debian's libopenmpt. Built as an ELF shared object named *.dll, because the
 * decoder worker (NativeDecoderProcess) dlopens it from a full path.
 *
 * Export: int aura_decoder_run(int argc, const uint16_t **argv), cdecl, argc 6, argv UTF-16:
 *   argv[0] DLL name, [1] "--probe" | "--render", [2] input path, [3] output path,
 *   [4] preview seconds (0 = whole song, N > 0 = at most the first N seconds), [5] subsong (1-based).
 * Writes <output>.json (the TrackerDecodeInfo fields); --render also writes <output>:
 *   "AURAMOD1", int32 LE h[8] (h[0] = 44100, h[1] = frames, rest 0), frames x (int16 L, int16 R) LE.
 * Frames are capped at 52,920,000 (20 minutes). Stdout lines are progress, stderr is error text.
 * Returns 0 on success; on failure 1, with the message on stderr and, when the output path is
 * known, in the JSON "Error" field as well.
 */
#include <libopenmpt/libopenmpt.h>
#include <math.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define RATE 44100
#define MAX_FRAMES 52920000L
#define MAX_INPUT (64L * 1024 * 1024)
#define CHUNK 4096

typedef struct { char text[8192]; size_t len; } Log;

static void log_add(Log *log, const char *msg)
{
    size_t n = strlen(msg);
    while (n > 0 && (msg[n - 1] == '\n' || msg[n - 1] == '\r')) n--;
    if (n == 0 || log->len + n + 3 >= sizeof log->text) return;
    if (log->len) { memcpy(log->text + log->len, "; ", 2); log->len += 2; }
    memcpy(log->text + log->len, msg, n);
    log->text[log->len += n] = 0;
}

static void on_log(const char *message, void *user) { if (message) log_add((Log *)user, message); }

/* UTF-16 (surrogate pairs joined, lone surrogates -> U+FFFD) to a malloc'd UTF-8 string. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0, o = 0;
    if (!s) return NULL;
    while (s[n]) n++;
    char *r = malloc(n * 3 + 1);
    if (!r) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c <= 0xDFFF) c = 0xFFFD;
        if (c < 0x80) r[o++] = (char)c;
        else if (c < 0x800) { r[o++] = (char)(0xC0 | c >> 6); r[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { r[o++] = (char)(0xE0 | c >> 12); r[o++] = (char)(0x80 | (c >> 6 & 0x3F)); r[o++] = (char)(0x80 | (c & 0x3F)); }
        else { r[o++] = (char)(0xF0 | c >> 18); r[o++] = (char)(0x80 | (c >> 12 & 0x3F)); r[o++] = (char)(0x80 | (c >> 6 & 0x3F)); r[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    r[o] = 0;
    return r;
}

/* Writes "key": "value" with JSON escapes; last = no trailing comma. */
static void jstr(FILE *f, const char *key, const char *s, int last)
{
    fprintf(f, "  \"%s\": \"", key);
    for (const unsigned char *p = (const unsigned char *)(s ? s : ""); *p; p++) {
        if (*p == '"' || *p == '\\') fprintf(f, "\\%c", *p);
        else if (*p == '\n') fputs("\\n", f);
        else if (*p == '\r') fputs("\\r", f);
        else if (*p == '\t') fputs("\\t", f);
        else if (*p < 0x20 || *p == 0x7F) fprintf(f, "\\u%04x", *p);
        else fputc(*p, f);
    }
    fputs(last ? "\"\n" : "\",\n", f);
}

typedef struct {
    char *format, *format_long, *title, *artist, *tracker, *library;
    int channels, orders, patterns, samples, instruments, subsongs, subsong, frames, peak, amiga;
    double duration;
    long long clipped;
    Log warnings;
    char error[1024];
} Info;

static int write_json(const char *out, const Info *in)
{
    size_t n = strlen(out);
    char *path = malloc(n + 6);
    if (!path) return -1;
    memcpy(path, out, n);
    memcpy(path + n, ".json", 6);
    FILE *f = fopen(path, "wb");
    free(path);
    if (!f) return -1;
    /* Integer milliseconds keep the decimal point a '.', whatever the process locale is. */
    long long ms = (isfinite(in->duration) && in->duration > 0) ? llround(in->duration * 1000.0) : 0;
    fputs("{\n", f);
    jstr(f, "Format", in->format, 0); jstr(f, "FormatLong", in->format_long, 0);
    jstr(f, "Title", in->title, 0); jstr(f, "Artist", in->artist, 0);
    jstr(f, "Tracker", in->tracker, 0); jstr(f, "Library", in->library, 0);
    fprintf(f, "  \"Channels\": %d,\n  \"Orders\": %d,\n  \"Patterns\": %d,\n  \"Samples\": %d,\n"
               "  \"Instruments\": %d,\n  \"Subsongs\": %d,\n  \"Subsong\": %d,\n",
            in->channels, in->orders, in->patterns, in->samples, in->instruments, in->subsongs, in->subsong);
    fprintf(f, "  \"DurationSeconds\": %lld.%03lld,\n  \"Frames\": %d,\n  \"SampleRate\": %d,\n"
               "  \"Peak\": %d,\n  \"ClippedSamples\": %lld,\n  \"AmigaResampler\": %s,\n",
            ms / 1000, ms % 1000, in->frames, RATE, in->peak, in->clipped, in->amiga ? "true" : "false");
    jstr(f, "Warnings", in->warnings.text, 0);
    jstr(f, "Error", in->error, 1);
    fputs("}\n", f);
    return fclose(f) == 0 ? 0 : -1;
}

static void put32(unsigned char *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }

static char *meta(openmpt_module *m, const char *key)
{
    const char *s = openmpt_module_get_metadata(m, key);
    char *r = strdup(s ? s : "");
    openmpt_free_string(s);
    return r;
}

static int fail(Info *in, const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(in->error, sizeof in->error, fmt, ap);
    va_end(ap);
    return 1;
}

/* Renders the selected subsong into out; returns 0 or sets in->error and returns 1. */
static int render(openmpt_module *mod, const char *out, long limit, Info *in)
{
    FILE *f = fopen(out, "wb");
    if (!f) return fail(in, "Cannot create %s", out);
    unsigned char head[40] = "AURAMOD1";
    memset(head + 8, 0, 32);
    int16_t pcm[CHUNK * 2];
    unsigned char bytes[CHUNK * 4];
    long frames = 0;
    int step = 0, ok = fwrite(head, 1, 40, f) == 40;
    while (ok && frames < limit) {
        size_t want = (size_t)(limit - frames < CHUNK ? limit - frames : CHUNK);
        size_t got = openmpt_module_read_interleaved_stereo(mod, RATE, want, pcm);
        if (got == 0) break;
        for (size_t i = 0; i < got * 2; i++) {
            int v = pcm[i], a = v < 0 ? -v : v;
            if (a > in->peak) in->peak = a;
            if (v >= 32767 || v <= -32768) in->clipped++;
            bytes[i * 2] = (unsigned char)(v & 0xFF);
            bytes[i * 2 + 1] = (unsigned char)((v >> 8) & 0xFF);
        }
        ok = fwrite(bytes, 4, got, f) == got;
        frames += (long)got;
        int pct = (int)(frames * 100 / (in->frames > 0 ? in->frames : limit));
        if (pct / 10 > step && pct < 100) { step = pct / 10; printf("Rendering %d%%\n", step * 10); fflush(stdout); }
    }
    if (ok && frames >= limit && limit == MAX_FRAMES && openmpt_module_read_interleaved_stereo(mod, RATE, 1, pcm) > 0)
        log_add(&in->warnings, "Output cut at the 20-minute limit");
    put32(head + 8, RATE);
    put32(head + 12, (uint32_t)frames);
    ok = ok && fseek(f, 0, SEEK_SET) == 0 && fwrite(head, 1, 40, f) == 40;
    if (fclose(f) != 0) ok = 0;
    in->frames = (int)frames;
    if (!ok) { remove(out); return fail(in, "Cannot write %s", out); }
    if (frames == 0) { remove(out); return fail(in, "Subsong %d rendered no audio", in->subsong); }
    return 0;
}

static int run(int probe, const char *inpath, const char *out, long preview, long subsong, Info *in)
{
    FILE *f = fopen(inpath, "rb");
    if (!f) return fail(in, "Cannot open %s", inpath);
    long size = (fseek(f, 0, SEEK_END) == 0) ? ftell(f) : -1;
    if (size < 48 || size > MAX_INPUT) { fclose(f); return fail(in, "Tracker input must be between 48 bytes and 64 MiB."); }
    char *data = malloc((size_t)size);
    int rd = data && fseek(f, 0, SEEK_SET) == 0 && fread(data, 1, (size_t)size, f) == (size_t)size;
    fclose(f);
    if (!rd) { free(data); return fail(in, "Cannot read %s", inpath); }
    printf("Loading %s (%ld bytes)\n", inpath, size); fflush(stdout);
    int err = 0;
    const char *msg = NULL;
    openmpt_module *mod = openmpt_module_create_from_memory2(data, (size_t)size, on_log, &in->warnings, NULL, NULL, &err, &msg, NULL);
    free(data);
    if (!mod) {
        const char *es = msg ? NULL : openmpt_error_string(err);
        fail(in, "libopenmpt cannot load the module: %s", msg ? msg : es ? es : "unknown error");
        openmpt_free_string(msg); openmpt_free_string(es);
        return 1;
    }
    openmpt_free_string(msg);
    in->format = meta(mod, "type"); in->format_long = meta(mod, "type_long");
    in->title = meta(mod, "title"); in->artist = meta(mod, "artist"); in->tracker = meta(mod, "tracker");
    in->channels = openmpt_module_get_num_channels(mod); in->orders = openmpt_module_get_num_orders(mod);
    in->patterns = openmpt_module_get_num_patterns(mod); in->samples = openmpt_module_get_num_samples(mod);
    in->instruments = openmpt_module_get_num_instruments(mod); in->subsongs = openmpt_module_get_num_subsongs(mod);
    /* Paula emulation (A500 filter) applies to Amiga modules only; libopenmpt leaves others alone. */
    const char *ctls = openmpt_module_get_ctls(mod);
    if (ctls && strstr(ctls, "render.resampler.emulate_amiga_type")) openmpt_module_ctl_set_text(mod, "render.resampler.emulate_amiga_type", "a500");
    int amiga_ctl = ctls && strstr(ctls, "render.resampler.emulate_amiga") && openmpt_module_ctl_set_boolean(mod, "render.resampler.emulate_amiga", 1);
    if (ctls && strstr(ctls, "play.at_end")) openmpt_module_ctl_set_text(mod, "play.at_end", "stop");
    openmpt_free_string(ctls);
    in->amiga = amiga_ctl && strcmp(in->format, "mod") == 0 && in->channels <= 4;
    openmpt_module_set_repeat_count(mod, 0);
    if (subsong < 1 || subsong > in->subsongs || !openmpt_module_select_subsong(mod, (int32_t)(subsong - 1))) {
        openmpt_module_destroy(mod);
        return fail(in, "Subsong %ld does not exist (the module has %d).", subsong, in->subsongs);
    }
    in->subsong = (int)subsong;
    in->duration = openmpt_module_get_duration_seconds(mod);
    long limit = preview > 0 && preview < MAX_FRAMES / RATE ? preview * RATE : MAX_FRAMES;
    double est = isfinite(in->duration) && in->duration > 0 ? in->duration * RATE + 0.5 : 0;
    in->frames = (int)(est < (double)limit ? est : (double)limit);
    printf("%s: \"%s\", %d channels, subsong %d of %d, %.1f s\n", in->format_long, in->title,
           in->channels, in->subsong, in->subsongs, in->duration); fflush(stdout);
    int rc = probe ? 0 : render(mod, out, limit, in);
    openmpt_module_destroy(mod);
    if (rc == 0 && !probe) { printf("Rendered %d frames, peak %d, %lld clipped samples\n", in->frames, in->peak, in->clipped); fflush(stdout); }
    return rc;
}

static int number(const char *s, long *v)
{
    char *end;
    if (!s || !*s) return 0;
    *v = strtol(s, &end, 10);
    return *end == 0;
}

__attribute__((visibility("default"))) int aura_decoder_run(int argc, const uint16_t **argv)
{
    Info in;
    memset(&in, 0, sizeof in);
    char *a[6] = {0};
    for (int i = 1; i < 6 && argv && i < argc; i++) a[i] = utf8(argv[i]);
    const char *lib = openmpt_get_string("library_version");
    in.library = malloc(strlen(lib ? lib : "") + 12);
    if (in.library) sprintf(in.library, "libopenmpt %s", lib ? lib : "");
    openmpt_free_string(lib);
    long preview = 0, subsong = 1;
    int probe = a[1] && strcmp(a[1], "--probe") == 0, rc;
    if (argc != 6 || !a[1] || !a[2] || !a[3] || !a[4] || !a[5] || !*a[3])
        rc = fail(&in, "Usage: --probe|--render <input> <output> <previewSeconds> <subsong>");
    else if (!probe && strcmp(a[1], "--render") != 0)
        rc = fail(&in, "Unknown mode %s (expected --probe or --render)", a[1]);
    else if (!number(a[4], &preview) || preview < 0 || !number(a[5], &subsong))
        rc = fail(&in, "Invalid preview seconds \"%s\" or subsong \"%s\"", a[4], a[5]);
    else
        rc = run(probe, a[2], a[3], preview, subsong, &in);
    if (rc != 0) { fprintf(stderr, "%s\n", in.error); fflush(stderr); }
    if (a[3] && *a[3] && write_json(a[3], &in) != 0 && rc == 0) {
        fprintf(stderr, "Cannot write %s.json\n", a[3]);
        rc = 1;
    }
    free(in.format); free(in.format_long); free(in.title); free(in.artist); free(in.tracker); free(in.library);
    for (int i = 0; i < 6; i++) free(a[i]);
    return rc;
}
