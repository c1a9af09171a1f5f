/* Stand-in for C:\Program Files\PawnIO\PawnIOLib.dll (the PawnIO driver's user library) with the
 * PIIX4 SMBus module loaded, and for the devices on that bus:
 *   port 1, address 106 (0x6a): the X570 Steel Legend's lighting controller (block transfers):
 *       block registers keep what is written; 0x00 reads {3,4}, 0x33 reads {1,1,0,6,5,0x50};
 *       0x30 = mode, 0x31 = LED index, 0x34 = colour bytes of the indexed LED.
 *       LEDs 2..12 are wired green-first, so their shown colour is (byte1, byte0, byte2).
 *   port 0, addresses 0x72 and 0x73: two memory modules with ENE controllers (ene_device.h),
 *       name "AUDA0-E6K5-0101", register 0x1c02 = 8.
 * Entries: pawnio_open, pawnio_close, pawnio_load (any module bytes), pawnio_execute with
 *   "ioctl_piix4_port_sel"  in[0] = port 0..3, or -1 to only ask; out[0] = port before the call;
 *   "ioctl_smbus_xfer"      in = {addr, rw (1 read, 0 write), command, protocol (2 byte data,
 *                           3 word data, 5 block), data union as bytes of in[4..8]};
 *                           out = data union (byte/word in out[0]; block: length byte, bytes).
 * Returns an HRESULT: 0 on success, negative on failure (no device answering: 0x8007045D).
 * State: $GALVATIA_STUBS/smbus.txt (see bus_save for the lines). */
#include "ene_device.h"

#define S_OK 0
#define E_HANDLE ((int)0x80070006)
#define E_INVALIDARG ((int)0x80070057)
#define E_NOT_SUPPORTED ((int)0x80070032)   /* ERROR_NOT_SUPPORTED */
#define E_PROC_NOT_FOUND ((int)0x8007007F)  /* unknown ioctl name */
#define E_NO_DEVICE ((int)0x8007045D)       /* ERROR_IO_DEVICE: nobody acknowledged */
#define E_NOT_LOADED ((int)0x8007139F)      /* ERROR_INVALID_STATE: no module loaded */
#define E_ALREADY ((int)0x800704DF)         /* ERROR_ALREADY_INITIALIZED */
#define E_TOO_MANY ((int)0x80070004)        /* ERROR_TOO_MANY_OPEN_FILES */

static const char *STATE = "smbus.txt";
static const int ORDER[14] = {0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 25};

static struct {
    int port;
    uint8_t blk[256][33];            /* board block registers: length byte + up to 32 bytes */
    int index;                       /* board LED selected through 0x31 */
    uint8_t led[256][3], led_set[256];
    Ene dram[2];                     /* 0x72, 0x73 */
} bus;
static Seen seen;

static void bus_reset(void) {
    memset(bus.blk, 0, sizeof bus.blk);
    memset(bus.led, 0, sizeof bus.led);
    memset(bus.led_set, 0, sizeof bus.led_set);
    bus.port = 0; bus.index = 0;
    memcpy(bus.blk[0x00], (uint8_t[]){2, 3, 4}, 3);
    memcpy(bus.blk[0x33], (uint8_t[]){6, 1, 1, 0, 6, 5, 0x50}, 7);
    for (int i = 0; i < 2; i++) ene_reset(&bus.dram[i], "AUDA0-E6K5-0101", 0x1c02, 8);
}

static void bus_load(void) {
    static int first = 1;
    FILE *f = state_reload(STATE, &seen);
    if (first || f || !seen.exists) bus_reset();
    first = 0;
    if (!f) return;
    char line[512];
    unsigned a, b, c, d;
    while (fgets(line, sizeof line, f)) {
        int n = 0;
        if (sscanf(line, "port %u", &a) == 1) bus.port = (int)a;
        else if (sscanf(line, "board reg 0x%x =%n", &a, &n) == 1 && n && a < 256) {
            char *p = line + n, *end;
            int len = 0;
            for (unsigned long v; len < 32 && (v = strtoul(p, &end, 16), end != p); p = end)
                bus.blk[a][1 + len++] = (uint8_t)v;
            bus.blk[a][0] = (uint8_t)len;
        } else if (sscanf(line, "board index %u", &a) == 1) bus.index = a & 0xff;
        else if (sscanf(line, "board led %u raw %x %x %x", &a, &b, &c, &d) == 4 && a < 256) {
            bus.led[a][0] = (uint8_t)b; bus.led[a][1] = (uint8_t)c; bus.led[a][2] = (uint8_t)d;
            bus.led_set[a] = 1;
        } else if (sscanf(line, "dram 0x%x%n", &a, &n) == 1 && (a == 0x72 || a == 0x73))
            ene_parse(&bus.dram[a - 0x72], line + n);
    }
    fclose(f);
}

static void board_led_line(FILE *f, int i) {
    const uint8_t *r = bus.led[i];
    int swapped = i >= 2 && i <= 12;
    fprintf(f, "board led %d raw %02X %02X %02X rgb #%02X%02X%02X\n", i, r[0], r[1], r[2],
            r[swapped], r[!swapped], r[2]);
}

static void bus_save(void) {
    char *text = NULL; size_t len = 0;
    FILE *f = open_memstream(&text, &len);
    fprintf(f, "# SMBus stand-in (PawnIO PIIX4). Board lighting at 106 on port 1, memory at 0x72/0x73 on port 0.\n"
               "# 'board led N raw' = bytes written to 0x34 for LED N; 'rgb' = colour shown (LEDs 2-12 take G,R,B).\n"
               "# 'dram ... led N direct/effect' = colours in registers 0x8100/0x8160 + 3N (stored R,B,G).\n");
    fprintf(f, "port %d\n", bus.port);
    for (int r = 0; r < 256; r++)
        if (bus.blk[r][0]) {
            fprintf(f, "board reg 0x%02X =", r);
            for (int i = 1; i <= bus.blk[r][0]; i++) fprintf(f, " %02X", bus.blk[r][i]);
            fputc('\n', f);
        }
    fprintf(f, "board index %d\n", bus.index);
    int mode = bus.blk[0x30][0] ? bus.blk[0x30][1] : 0;
    fprintf(f, "board mode %d speed %d\n", mode, mode && bus.blk[mode][0] ? bus.blk[mode][1] : 0);
    for (int k = 0; k < 14; k++) board_led_line(f, ORDER[k]);
    for (int i = 13; i < 256; i++) if (bus.led_set[i] && i != 25) board_led_line(f, i);
    ene_save(&bus.dram[0], f, "dram 0x72");
    ene_save(&bus.dram[1], f, "dram 0x73");
    fclose(f);
    state_replace(STATE, text, &seen);
    free(text);
}

static int port_sel(const uint64_t *in, size_t nin, uint64_t *out, size_t nout, size_t *actual, int *changed) {
    if (nin < 1 || nout < 1) return E_INVALIDARG;
    int64_t p = (int64_t)in[0];
    out[0] = (uint64_t)bus.port;
    if (actual) *actual = 1;
    if (p == -1) return S_OK;
    if (p < 0 || p > 3) return E_INVALIDARG;
    *changed = p != bus.port;
    bus.port = (int)p;
    return S_OK;
}

static int smbus_xfer(const uint64_t *in, size_t nin, uint64_t *out, size_t nout, size_t *actual, int *changed) {
    if (nin < 4 || nout < 1) return E_INVALIDARG;
    uint64_t addr = in[0], rw = in[1], cmd = in[2], proto = in[3];
    uint8_t data[40] = {0};
    size_t have = nin > 9 ? 40 : (nin - 4) * 8;
    memcpy(data, in + 4, have);
    if (addr > 0x7f || rw > 1 || cmd > 0xff) return E_INVALIDARG;
    memset(out, 0, nout * 8);
    if (addr == 106 && bus.port == 1) {                       /* board controller */
        uint8_t *blk = bus.blk[cmd];
        if (proto != 5) return E_NOT_SUPPORTED;
        if (rw == 1) {
            if (nout * 8 < 1u + blk[0]) return E_INVALIDARG;
            memcpy(out, blk, 1 + blk[0]);
            if (actual) *actual = (1 + blk[0] + 7) / 8;
            return S_OK;
        }
        if (data[0] > 32 || have < 1u + data[0]) return E_INVALIDARG;
        *changed = memcmp(blk, data, 1 + data[0]) != 0;
        memcpy(blk, data, 1 + data[0]);
        if (cmd == 0x31 && data[0] >= 1) { *changed |= bus.index != data[1]; bus.index = data[1]; }
        if (cmd == 0x34 && data[0] >= 3) {
            *changed |= !bus.led_set[bus.index] || memcmp(bus.led[bus.index], data + 1, 3);
            memcpy(bus.led[bus.index], data + 1, 3);
            bus.led_set[bus.index] = 1;
        }
        return S_OK;
    }
    if ((addr == 0x72 || addr == 0x73) && bus.port == 0) {    /* memory modules */
        Ene *e = &bus.dram[addr - 0x72];
        if (rw == 1) {
            uint8_t v;
            if (proto != 2) return E_NOT_SUPPORTED;
            if (ene_read(e, (uint8_t)cmd, &v) != 0) return E_NO_DEVICE;
            out[0] = v;
            if (actual) *actual = 1;
            return S_OK;
        }
        if (proto != 2 && proto != 3) return E_NOT_SUPPORTED;
        /* word data goes out low byte first */
        int r = ene_write(e, (uint8_t)cmd, data, proto == 3 ? 2 : 1);
        if (r < 0) return E_NO_DEVICE;
        *changed = r;
        return S_OK;
    }
    return E_NO_DEVICE;
}

typedef struct { int used, loaded; } Handle;
static Handle handles[16];

static Handle *handle_of(void *h) {
    Handle *p = (Handle *)h;
    return p >= handles && p < handles + 16 && p->used ? p : NULL;
}

EXPORT int pawnio_open(void **h) {
    if (!h) return E_INVALIDARG;
    for (int i = 0; i < 16; i++)
        if (!handles[i].used) { handles[i] = (Handle){1, 0}; *h = &handles[i]; return S_OK; }
    *h = NULL;
    return E_TOO_MANY;
}

EXPORT int pawnio_close(void *h) {
    Handle *p = handle_of(h);
    if (!p) return E_HANDLE;
    p->used = p->loaded = 0;
    return S_OK;
}

EXPORT int pawnio_load(void *h, const uint8_t *blob, size_t size) {
    Handle *p = handle_of(h);
    if (!p) return E_HANDLE;
    if (!blob && size) return E_INVALIDARG;
    if (p->loaded) return E_ALREADY;
    p->loaded = 1;
    return S_OK;
}

EXPORT int pawnio_execute(void *h, const char *name, const uint64_t *in, size_t nin,
                          uint64_t *out, size_t nout, size_t *actual) {
    Handle *p = handle_of(h);
    if (!p) return E_HANDLE;
    if (!p->loaded) return E_NOT_LOADED;
    if (!name || (nin && !in) || (nout && !out)) return E_INVALIDARG;
    if (actual) *actual = 0;
    int changed = 0, hr, fd = state_lock(STATE);
    bus_load();
    if (!strcmp(name, "ioctl_piix4_port_sel")) hr = port_sel(in, nin, out, nout, actual, &changed);
    else if (!strcmp(name, "ioctl_smbus_xfer")) hr = smbus_xfer(in, nin, out, nout, actual, &changed);
    else hr = E_PROC_NOT_FOUND;
    if (changed || !seen.exists) bus_save();
    state_unlock(fd);
    return hr;
}
