/* Shared model (not a Windows library itself) of the ENE-style RGB controller that sits on the
 * memory modules (SMBus, PawnIO stand-in) and on the graphics card (I2C, NVAPI stand-in).
 * Bus commands, as the callers use them:
 *   write 0x00 <hi> <lo>   select the 16-bit register (big-endian on the wire)
 *   write 0x01 <value>     store a byte in the selected register
 *   read  0x81             read the selected register
 *   read  0xa0+i           signature: returns i (i = 0..15)
 * Registers: 0x1000.. firmware name (NUL padded), a LED-count register, 0x8020 direct flag,
 * 0x8021 mode, 0x8022 speed, 0x8023 direction, 0x80a0 apply, 0x8100+3*i direct colour of LED i,
 * 0x8160+3*i effect colour of LED i, both stored R, B, G. */
#ifndef ENE_DEVICE_H
#define ENE_DEVICE_H
#include "stub_state.h"

typedef struct {
    uint8_t reg[0x10000], def[0x10000];
    uint16_t ptr;
    int count_reg;
} Ene;

static void ene_reset(Ene *e, const char *name, int count_reg, int leds) {
    memset(e->def, 0, sizeof e->def);
    memcpy(e->def + 0x1000, name, strlen(name));
    e->def[count_reg] = (uint8_t)leds;
    memcpy(e->reg, e->def, sizeof e->reg);
    e->ptr = 0;
    e->count_reg = count_reg;
}

/* 0 on ACK (value in *out), -1 when the device does not answer that command. */
static int ene_read(Ene *e, uint8_t cmd, uint8_t *out) {
    if (cmd >= 0xa0 && cmd <= 0xaf) { *out = cmd - 0xa0; return 0; }
    if (cmd == 0x81) { *out = e->reg[e->ptr]; return 0; }
    return -1;
}

/* 1 if the state changed, 0 if not, -1 when the device rejects the write. */
static int ene_write(Ene *e, uint8_t cmd, const uint8_t *d, int n) {
    if (cmd == 0x00 && n == 2) {
        uint16_t p = (uint16_t)(d[0] << 8 | d[1]);
        if (p == e->ptr) return 0;
        e->ptr = p; return 1;
    }
    if (cmd == 0x01 && n == 1) {
        if (e->reg[e->ptr] == d[0]) return 0;
        e->reg[e->ptr] = d[0]; return 1;
    }
    return -1;
}

static void ene_save(Ene *e, FILE *f, const char *prefix) {
    fprintf(f, "%s ptr 0x%04X\n", prefix, e->ptr);
    for (int r = 0; r < 0x10000; r++)
        if (e->reg[r] != e->def[r]) fprintf(f, "%s reg 0x%04X = 0x%02X\n", prefix, r, e->reg[r]);
    int leds = e->reg[e->count_reg];
    fprintf(f, "%s summary direct %d mode %d speed %d direction %d apply %d leds %d\n", prefix,
            e->reg[0x8020], e->reg[0x8021], e->reg[0x8022], e->reg[0x8023], e->reg[0x80a0], leds);
    for (int i = 0; i < leds && i < 32; i++) {
        const uint8_t *d = e->reg + 0x8100 + 3 * i, *x = e->reg + 0x8160 + 3 * i;
        fprintf(f, "%s led %d direct #%02X%02X%02X effect #%02X%02X%02X\n", prefix, i,
                d[0], d[2], d[1], x[0], x[2], x[1]);
    }
}

/* Parses one line's text after the prefix ("ptr ..." or "reg ..."); other lines are derived. */
static void ene_parse(Ene *e, const char *rest) {
    unsigned a, v;
    if (sscanf(rest, " ptr 0x%x", &a) == 1) e->ptr = (uint16_t)a;
    else if (sscanf(rest, " reg 0x%x = 0x%x", &a, &v) == 2 && a < 0x10000) e->reg[a] = (uint8_t)v;
}
#endif
