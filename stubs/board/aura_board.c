/*
 * aura-board: STAND-IN for the AURA synth board, a serial device these machines do not have.
 *
 * It makes a pseudo-terminal, links its slave side at the --link path (e.g. /tmp/ttyAURA) and
 * speaks the board protocol on the master side, the one the program's client speaks
 * (src/AuraHost/Services/AuraRunClient.cs): one reply line per received line. It keeps the
 * 8766-byte register file (AURA_REG_COUNT),
 * per-engine gate bitmaps fed by the gate SET/CLEAR registers, the 964096-byte PCM drum flash
 * (AURA_PCM_DRUM_PACK_BYTES, erased = 0xFF) and a capture of the host PCM it receives, and logs
 * every line it gets ("<") and every reply (">") with a monotonic ms timestamp.
 *
 *   usage: aura-board --link /tmp/ttyAURA --log board.log [--state DIR]
 *
 * With --state DIR: DIR/registers.bin (whole register file, rewritten atomically after every
 * W, A and RESET line), DIR/flash.bin (the flash, loaded at start if present, updated in place
 * on FLASHE/FLASHW), DIR/pcm.raw (received PCM appended as int16 LE stereo, mono duplicated).
 * HELLO, RUN, RESET and LOAD are allowed before RUN; W, A, PCM, PCMS and FLASH* answer
 * "ERR not running" until RUN.
 *
 * Load formula (LOAD reply), computed only from the gate bitmaps:
 *   per-engine active = popcount of that engine's gate bits
 *     Direct -> DirectOtherActive, APG -> ApgOtherActive, PWM32 -> Pwm32Active,
 *     SID16 -> Sid16Active, Organ16 -> Organ16Active, PCM5 gate -> Pcm5Active;
 *     DirectSquare/DirectWave32/ApgSquare/ApgWave32/PcmDrum/PcmOsc/Efx = 0
 *   TotalActive = sum of the above, CostScore = TotalActive
 *   instant% = min(100, TotalActive * 100 / 64)
 *   average% = integer mean of instant% over all LOAD queries so far, peak% = max instant% seen
 *   underruns = 0, dmaIrq = number of LOAD queries so far, PcmQueued/Underflows/Drops = -1
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

#define REG_COUNT   8766    /* AURA_REG_COUNT */
#define FLASH_BYTES 964096  /* AURA_PCM_DRUM_PACK_BYTES */
#define MAX_LINE    (1 << 20)
#define MAX_CHUNK   512     /* FLASHW/FLASHR limit */

/* Gate SET/CLEAR register pairs (AuraFirmwareConstants.cs). */
#define GATE_DIRECT_SET  144  /* AURA_REG_GATE_DIRECT_SET_BASE, 2 bytes, CLEAR_BASE 146 */
#define GATE_DIRECT_CLR  146  /* AURA_REG_GATE_DIRECT_CLEAR_BASE */
#define GATE_APG_SET     396  /* AURA_REG_GATE_APG_SET_BASE, 4 bytes */
#define GATE_APG_CLR     400  /* AURA_REG_GATE_APG_CLEAR_BASE */
#define GATE_PWM32_SET   1828 /* AURA_REG_GATE_PWM32_SET_BASE, 4 bytes */
#define GATE_PWM32_CLR   1832 /* AURA_REG_GATE_PWM32_CLEAR_BASE */
#define GATE_SID16_SET   2152 /* AURA_REG_GATE_SID16_SET_BASE, 2 bytes */
#define GATE_SID16_CLR   2154 /* AURA_REG_GATE_SID16_CLEAR_BASE */
#define GATE_ORGAN16_SET 2898 /* AURA_REG_GATE_ORGAN16_SET_BASE, 2 bytes */
#define GATE_ORGAN16_CLR 2900 /* AURA_REG_GATE_ORGAN16_CLEAR_BASE */
#define GATE_PCM5_SET    7194 /* AURA_REG_GATE_PCM5_SET_BASE, 2 bytes */
#define GATE_PCM5_CLR    7196 /* AURA_REG_GATE_PCM5_CLEAR_BASE */

enum { E_DIRECT, E_APG, E_PWM32, E_SID16, E_ORGAN16, E_PCM5, E_COUNT };
static const struct { int set, clr, bytes; } gate_map[E_COUNT] = {
    {GATE_DIRECT_SET, GATE_DIRECT_CLR, 2}, {GATE_APG_SET, GATE_APG_CLR, 4},
    {GATE_PWM32_SET, GATE_PWM32_CLR, 4},   {GATE_SID16_SET, GATE_SID16_CLR, 2},
    {GATE_ORGAN16_SET, GATE_ORGAN16_CLR, 2}, {GATE_PCM5_SET, GATE_PCM5_CLR, 2},
};

static uint8_t regs[REG_COUNT];
static uint8_t gates[E_COUNT][4];
static uint8_t flash[FLASH_BYTES];
static int running;
static long load_queries, load_sum, load_peak, pcm_frames;
static const char *state_dir;
static FILE *log_fp, *pcm_fp;
static int flash_fd = -1;
static volatile sig_atomic_t stop;
static struct timespec t0;

/* ---- SHA-256 (FIPS 180-4), small and self-contained ---- */
static const uint32_t K[64] = {
    0x428a2f98,0x71374491,0xb5c0fbcf,0xe9b5dba5,0x3956c25b,0x59f111f1,0x923f82a4,0xab1c5ed5,
    0xd807aa98,0x12835b01,0x243185be,0x550c7dc3,0x72be5d74,0x80deb1fe,0x9bdc06a7,0xc19bf174,
    0xe49b69c1,0xefbe4786,0x0fc19dc6,0x240ca1cc,0x2de92c6f,0x4a7484aa,0x5cb0a9dc,0x76f988da,
    0x983e5152,0xa831c66d,0xb00327c8,0xbf597fc7,0xc6e00bf3,0xd5a79147,0x06ca6351,0x14292967,
    0x27b70a85,0x2e1b2138,0x4d2c6dfc,0x53380d13,0x650a7354,0x766a0abb,0x81c2c92e,0x92722c85,
    0xa2bfe8a1,0xa81a664b,0xc24b8b70,0xc76c51a3,0xd192e819,0xd6990624,0xf40e3585,0x106aa070,
    0x19a4c116,0x1e376c08,0x2748774c,0x34b0bcb5,0x391c0cb3,0x4ed8aa4a,0x5b9cca4f,0x682e6ff3,
    0x748f82ee,0x78a5636f,0x84c87814,0x8cc70208,0x90befffa,0xa4506ceb,0xbef9a3f7,0xc67178f2};
#define ROR(x, n) (((x) >> (n)) | ((x) << (32 - (n))))

static void sha256_block(uint32_t h[8], const uint8_t *p)
{
    uint32_t w[64], a, b, c, d, e, f, g, k, t1, t2;
    for (int i = 0; i < 16; i++)
        w[i] = (uint32_t)p[4*i] << 24 | (uint32_t)p[4*i+1] << 16 | (uint32_t)p[4*i+2] << 8 | p[4*i+3];
    for (int i = 16; i < 64; i++) {
        uint32_t s0 = ROR(w[i-15], 7) ^ ROR(w[i-15], 18) ^ (w[i-15] >> 3);
        uint32_t s1 = ROR(w[i-2], 17) ^ ROR(w[i-2], 19) ^ (w[i-2] >> 10);
        w[i] = w[i-16] + s0 + w[i-7] + s1;
    }
    a = h[0]; b = h[1]; c = h[2]; d = h[3]; e = h[4]; f = h[5]; g = h[6]; k = h[7];
    for (int i = 0; i < 64; i++) {
        t1 = k + (ROR(e, 6) ^ ROR(e, 11) ^ ROR(e, 25)) + ((e & f) ^ (~e & g)) + K[i] + w[i];
        t2 = (ROR(a, 2) ^ ROR(a, 13) ^ ROR(a, 22)) + ((a & b) ^ (a & c) ^ (b & c));
        k = g; g = f; f = e; e = d + t1; d = c; c = b; b = a; a = t1 + t2;
    }
    h[0] += a; h[1] += b; h[2] += c; h[3] += d; h[4] += e; h[5] += f; h[6] += g; h[7] += k;
}

static void sha256_hex(const uint8_t *data, size_t len, char out[65])
{
    uint32_t h[8] = {0x6a09e667,0xbb67ae85,0x3c6ef372,0xa54ff53a,0x510e527f,0x9b05688c,0x1f83d9ab,0x5be0cd19};
    uint8_t tail[128] = {0};
    size_t full = len / 64 * 64, rest = len - full, tl = rest < 56 ? 64 : 128;
    for (size_t i = 0; i < full; i += 64) sha256_block(h, data + i);
    memcpy(tail, data + full, rest);
    tail[rest] = 0x80;
    uint64_t bits = (uint64_t)len * 8;
    for (int i = 0; i < 8; i++) tail[tl - 1 - i] = (uint8_t)(bits >> (8 * i));
    for (size_t i = 0; i < tl; i += 64) sha256_block(h, tail + i);
    for (int i = 0; i < 8; i++) sprintf(out + 8 * i, "%08x", h[i]);
}

/* ---- helpers ---- */
static void on_signal(int sig) { (void)sig; stop = 1; }

static void log_line(char dir, const char *s, size_t len)
{
    if (!log_fp) return;
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    long ms = (t.tv_sec - t0.tv_sec) * 1000L + (t.tv_nsec - t0.tv_nsec) / 1000000L;
    if (len > 120) fprintf(log_fp, "%ld %c %.120s...(%zu chars)\n", ms, dir, s, len);
    else fprintf(log_fp, "%ld %c %.*s\n", ms, dir, (int)len, s);
    fflush(log_fp);
}

static int hexval(int c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

/* Decodes exactly 2*n hex chars at s into out; returns 0 on success. */
static int unhex(const char *s, uint8_t *out, size_t n)
{
    for (size_t i = 0; i < n; i++) {
        int hi = hexval(s[2*i]), lo = hi < 0 ? -1 : hexval(s[2*i+1]);
        if (lo < 0) return -1;
        out[i] = (uint8_t)(hi << 4 | lo);
    }
    return 0;
}

/* Parses a non-negative decimal token; advances *p past it and following spaces. */
static int parse_dec(char **p, long *v)
{
    char *s = *p, *end;
    if (*s < '0' || *s > '9') return -1;
    errno = 0;
    *v = strtol(s, &end, 10);
    if (errno || (*end && *end != ' ')) return -1;
    while (*end == ' ') end++;
    *p = end;
    return 0;
}

static int write_file_atomic(const char *name, const void *data, size_t len)
{
    char path[4096], tmp[4200];
    snprintf(path, sizeof path, "%s/%s", state_dir, name);
    snprintf(tmp, sizeof tmp, "%s.tmp.%d", path, (int)getpid());
    FILE *f = fopen(tmp, "wb");
    if (!f) return -1;
    int ok = fwrite(data, 1, len, f) == len;
    if (fclose(f) != 0 || !ok) { unlink(tmp); return -1; }
    return rename(tmp, path);
}

static void save_regs(void) { if (state_dir) write_file_atomic("registers.bin", regs, REG_COUNT); }

static void save_flash(size_t off, size_t len)
{
    if (flash_fd >= 0 && pwrite(flash_fd, flash + off, len, (off_t)off) != (ssize_t)len)
        perror("aura-board: flash.bin");
}

static void apply_write(int addr, uint8_t v)
{
    regs[addr] = v;
    for (int e = 0; e < E_COUNT; e++) {
        int b = gate_map[e].bytes;
        if (addr >= gate_map[e].set && addr < gate_map[e].set + b) gates[e][addr - gate_map[e].set] |= v;
        else if (addr >= gate_map[e].clr && addr < gate_map[e].clr + b) gates[e][addr - gate_map[e].clr] &= (uint8_t)~v;
    }
}

static int active(int e)
{
    int n = 0;
    for (int i = 0; i < gate_map[e].bytes; i++) n += __builtin_popcount(gates[e][i]);
    return n;
}

/* ---- commands; each fills reply (without newline) ---- */
static void cmd_write(char *args, char *reply)
{
    int count = 0;
    for (char *p = args; *p; ) {           /* validate the whole line first */
        if (*p == ' ') { p++; continue; }
        int i = 0;
        while (i < 6 && hexval(p[i]) >= 0) i++;
        if (i != 6 || (p[6] && p[6] != ' ')) { strcpy(reply, "ERR bad write"); return; }
        int addr = hexval(p[0]) << 12 | hexval(p[1]) << 8 | hexval(p[2]) << 4 | hexval(p[3]);
        if (addr >= REG_COUNT) { strcpy(reply, "ERR bad write"); return; }
        p += 6; count++;
    }
    for (char *p = args; *p; ) {
        if (*p == ' ') { p++; continue; }
        int addr = hexval(p[0]) << 12 | hexval(p[1]) << 8 | hexval(p[2]) << 4 | hexval(p[3]);
        apply_write(addr, (uint8_t)(hexval(p[4]) << 4 | hexval(p[5])));
        p += 6;
    }
    save_regs();
    sprintf(reply, "OK %d", count);
}

static void cmd_pcm(char *args, int stereo, char *reply)
{
    long n;
    char *p = args;
    size_t per = stereo ? 4 : 2;         /* bytes per frame on the wire */
    if (parse_dec(&p, &n) || n <= 0 || n > MAX_LINE || strlen(p) != (size_t)n * per * 2) {
        strcpy(reply, "ERR bad pcm");
        return;
    }
    uint8_t *in = malloc((size_t)n * per), *out = malloc((size_t)n * 4);
    if (!in || !out || unhex(p, in, (size_t)n * per)) {
        free(in); free(out);
        strcpy(reply, "ERR bad pcm");
        return;
    }
    for (long i = 0; i < n; i++) {
        if (stereo) memcpy(out + 4 * i, in + 4 * i, 4);
        else { memcpy(out + 4 * i, in + 2 * i, 2); memcpy(out + 4 * i + 2, in + 2 * i, 2); }
    }
    if (pcm_fp) { fwrite(out, 4, (size_t)n, pcm_fp); fflush(pcm_fp); }
    pcm_frames += n;
    free(in); free(out);
    sprintf(reply, "OK %ld", n);
}

static void cmd_load(char *reply)
{
    int a[E_COUNT], total = 0;
    for (int e = 0; e < E_COUNT; e++) total += a[e] = active(e);
    long inst = total * 100 / 64;
    if (inst > 100) inst = 100;
    load_queries++;
    load_sum += inst;
    if (inst > load_peak) load_peak = inst;
    /* TotalActive CostScore DSq DW32 DOther ASq AW32 AOther Pwm32 Sid16 Organ16 Pcm5 PcmDrum PcmOsc Efx Q U D */
    sprintf(reply, "OK LOAD %ld %ld %ld 0 %ld %d %d 0 0 %d 0 0 %d %d %d %d %d 0 0 0 -1 -1 -1",
            inst, load_sum / load_queries, load_peak, load_queries, total, total,
            a[E_DIRECT], a[E_APG], a[E_PWM32], a[E_SID16], a[E_ORGAN16], a[E_PCM5]);
}

static void cmd_flashw(char *args, char *reply)
{
    long off;
    char *p = args;
    size_t hl;
    uint8_t buf[MAX_CHUNK];
    if (parse_dec(&p, &off) || (hl = strlen(p)) == 0 || hl % 2 || hl / 2 > MAX_CHUNK ||
        (size_t)off + hl / 2 > FLASH_BYTES || unhex(p, buf, hl / 2)) {
        strcpy(reply, "ERR bad flash");
        return;
    }
    memcpy(flash + off, buf, hl / 2);
    save_flash((size_t)off, hl / 2);
    sprintf(reply, "OK %zu", hl / 2);
}

static void cmd_flashr(char *args, char *reply)
{
    long off, len;
    char *p = args;
    if (parse_dec(&p, &off) || parse_dec(&p, &len) || *p || len <= 0 || len > MAX_CHUNK ||
        off + len > FLASH_BYTES) {
        strcpy(reply, "ERR bad flash");
        return;
    }
    strcpy(reply, "OK ");
    for (long i = 0; i < len; i++) sprintf(reply + 3 + 2 * i, "%02x", flash[off + i]);
}

static void handle(char *line, char *reply)
{
    char *args = strchr(line, ' ');
    if (args) { *args++ = 0; while (*args == ' ') args++; } else args = line + strlen(line);
    if (!strcmp(line, "HELLO"))
        strcpy(reply, "OK HELLO|AURA Synth Board (stand-in)|1.020|2026-12-01|AURA stand-in|2026|gate");
    else if (!strcmp(line, "RUN")) { running = 1; strcpy(reply, "OK RUN"); }
    else if (!strcmp(line, "RESET")) {
        memset(regs, 0, sizeof regs);
        memset(gates, 0, sizeof gates);
        save_regs();
        strcpy(reply, "OK");
    }
    else if (!strcmp(line, "LOAD")) cmd_load(reply);
    else if (strcmp(line, "W") && strcmp(line, "A") && strcmp(line, "PCM") && strcmp(line, "PCMS") &&
             strcmp(line, "FLASH?") && strcmp(line, "FLASHE") && strcmp(line, "FLASHW") && strcmp(line, "FLASHR"))
        strcpy(reply, "ERR unknown command");
    else if (!running) strcpy(reply, "ERR not running");
    else if (!strcmp(line, "W") || !strcmp(line, "A")) cmd_write(args, reply);
    else if (!strcmp(line, "PCM")) cmd_pcm(args, 0, reply);
    else if (!strcmp(line, "PCMS")) cmd_pcm(args, 1, reply);
    else if (!strcmp(line, "FLASH?")) {
        char hex[65];
        sha256_hex(flash, FLASH_BYTES, hex);
        sprintf(reply, "OK FLASH %d %s", FLASH_BYTES, hex);
    }
    else if (!strcmp(line, "FLASHE")) { memset(flash, 0xFF, FLASH_BYTES); save_flash(0, FLASH_BYTES); strcpy(reply, "OK"); }
    else if (!strcmp(line, "FLASHW")) cmd_flashw(args, reply);
    else cmd_flashr(args, reply);
}

/* Writes all of buf to the master, waiting up to 2 s for room; drops the rest if nobody reads. */
static void write_all(int fd, const char *buf, size_t len)
{
    while (len > 0 && !stop) {
        ssize_t n = write(fd, buf, len);
        if (n > 0) { buf += n; len -= (size_t)n; continue; }
        if (n < 0 && errno != EAGAIN && errno != EINTR) return;
        struct pollfd pfd = {fd, POLLOUT, 0};
        if (poll(&pfd, 1, 2000) == 0) { fprintf(stderr, "aura-board: reply dropped (no reader)\n"); return; }
    }
}

static void reply_line(int fd, char *line, size_t len, char *reply)
{
    log_line('<', line, len);
    handle(line, reply);
    size_t rl = strlen(reply);
    log_line('>', reply, rl);
    reply[rl] = '\n';
    write_all(fd, reply, rl + 1);
}

int main(int argc, char **argv)
{
    const char *link_path = NULL, *log_path = NULL;
    for (int i = 1; i + 1 < argc; i += 2) {
        if (!strcmp(argv[i], "--link")) link_path = argv[i + 1];
        else if (!strcmp(argv[i], "--log")) log_path = argv[i + 1];
        else if (!strcmp(argv[i], "--state")) state_dir = argv[i + 1];
        else link_path = NULL, i = argc;
    }
    if (!link_path || !log_path || argc % 2 == 0) {
        fprintf(stderr, "usage: aura-board --link /tmp/ttyAURA --log /path/board.log [--state DIR]\n");
        return 2;
    }
    clock_gettime(CLOCK_MONOTONIC, &t0);
    if (!(log_fp = fopen(log_path, "a"))) { perror(log_path); return 1; }
    memset(flash, 0xFF, FLASH_BYTES);
    if (state_dir) {
        char path[4096];
        snprintf(path, sizeof path, "%s/flash.bin", state_dir);
        flash_fd = open(path, O_RDWR | O_CREAT, 0644);
        if (flash_fd < 0) { perror(path); return 1; }
        ssize_t got = pread(flash_fd, flash, FLASH_BYTES, 0);
        if (got < FLASH_BYTES) { memset(flash + (got > 0 ? got : 0), 0xFF, FLASH_BYTES - (got > 0 ? got : 0)); save_flash(0, FLASH_BYTES); }
        snprintf(path, sizeof path, "%s/pcm.raw", state_dir);
        if (!(pcm_fp = fopen(path, "ab"))) { perror(path); return 1; }
        save_regs();
    }

    int master = posix_openpt(O_RDWR | O_NOCTTY);
    if (master < 0 || grantpt(master) || unlockpt(master)) { perror("posix_openpt"); return 1; }
    const char *slave_name = ptsname(master);
    /* Our own slave fd keeps the pty alive across host close/reopen. */
    int slave = slave_name ? open(slave_name, O_RDWR | O_NOCTTY) : -1;
    if (slave < 0) { perror("open slave"); return 1; }
    struct termios tio;
    tcgetattr(slave, &tio);
    cfmakeraw(&tio);
    cfsetispeed(&tio, B115200);
    cfsetospeed(&tio, B115200);
    tcsetattr(slave, TCSANOW, &tio);
    fcntl(master, F_SETFL, fcntl(master, F_GETFL) | O_NONBLOCK);

    char tmp_link[4200];
    snprintf(tmp_link, sizeof tmp_link, "%s.tmp.%d", link_path, (int)getpid());
    unlink(tmp_link);
    if (symlink(slave_name, tmp_link) || rename(tmp_link, link_path)) { perror(link_path); return 1; }

    struct sigaction sa = {0};
    sa.sa_handler = on_signal;             /* no SA_RESTART: poll returns EINTR */
    sigaction(SIGTERM, &sa, NULL);
    sigaction(SIGINT, &sa, NULL);
    signal(SIGPIPE, SIG_IGN);

    printf("ready %s\n", slave_name);
    fflush(stdout);

    char *line = malloc(MAX_LINE + 1), *reply = malloc(MAX_CHUNK * 2 + 256), chunk[65536];
    size_t used = 0;
    int overflow = 0;
    while (!stop) {
        struct pollfd pfd = {master, POLLIN, 0};
        int r = poll(&pfd, 1, 1000);
        if (r <= 0) continue;
        ssize_t n = read(master, chunk, sizeof chunk);
        if (n <= 0) {                      /* EIO/hangup while no one has the slave open */
            if (n < 0 && (errno == EAGAIN || errno == EINTR)) continue;
            usleep(50000);
            continue;
        }
        for (ssize_t i = 0; i < n; i++) {
            char c = chunk[i];
            if (c == '\r') continue;
            if (c != '\n') {
                if (used < MAX_LINE) line[used++] = c; else overflow = 1;
                continue;
            }
            line[used] = 0;
            if (overflow) {
                log_line('<', line, used);
                strcpy(reply, "ERR line too long");
                log_line('>', reply, strlen(reply));
                write_all(master, "ERR line too long\n", 18);
            } else {
                reply_line(master, line, used, reply);
            }
            used = 0;
            overflow = 0;
        }
    }
    if (log_fp) fprintf(log_fp, "# exit, %ld PCM frames received\n", pcm_frames);
    unlink(link_path);
    return 0;
}
