/* Stand-in for nvapi64.dll (NVIDIA NVAPI), reached only through nvapi_QueryInterface(id):
 *   0x0150e828 NvAPI_Initialize()
 *   0xe5ac921f NvAPI_EnumPhysicalGPUs(handles[64], *count)             one GPU
 *   0x2ddfb66e NvAPI_GPU_GetPCIIdentifiers(gpu, *dev, *subsys, *rev, *ext)
 *              device 0x248210de (RTX 3070 Ti), subsystem 0x880e1043 (ASUS ROG Strix)
 *   0x4d7b0709 NvAPI_I2CReadEx(gpu, NV_I2C_INFO_V3 *, NvU32 *)
 *   0x283ac65a NvAPI_I2CWriteEx(gpu, NV_I2C_INFO_V3 *, NvU32 *)
 * The card's lighting is an ENE controller (ene_device.h) at I2C address 0xce (0x67 << 1, the
 * 8-bit form NVAPI takes), port 1: name "AUMA0-E6K5-0107", register 0x1c03 = 8 LEDs.
 * The register byte (regLength 1) is the bus command; data carries the command's bytes.
 * State: $GALVATIA_STUBS/nvapi.txt ("gpu ptr", "gpu reg 0xRRRR = 0xVV" lines are the state; the
 * "gpu summary" and "gpu led N direct #RRGGBB effect #RRGGBB" lines are derived for reading). */
#include "ene_device.h"

#define NVAPI_OK 0
#define NVAPI_ERROR (-1)
#define NVAPI_API_NOT_INITIALIZED (-4)
#define NVAPI_INVALID_ARGUMENT (-5)
#define NVAPI_INCOMPATIBLE_STRUCT_VERSION (-9)
#define NVAPI_EXPECTED_PHYSICAL_GPU_HANDLE (-101)

typedef struct {                 /* NV_I2C_INFO_V3, 64 bytes on x86_64 */
    uint32_t version, displayMask;
    uint8_t isDDCPort, i2cDevAddress;
    uint8_t *regAddress;
    uint32_t regAddrSize;
    uint8_t *data;
    uint32_t size, i2cSpeed, i2cSpeedKhz;
    uint8_t portId;
    uint32_t isPortIdSet;
} I2cInfo;

static const char *STATE = "nvapi.txt";
static struct { int dummy; } gpu;                 /* the one physical GPU; its address is the handle */
static Ene light;
static Seen seen;
static int initialized;

static void light_load(void) {
    static int first = 1;
    FILE *f = state_reload(STATE, &seen);
    if (first || f || !seen.exists) ene_reset(&light, "AUMA0-E6K5-0107", 0x1c03, 8);
    first = 0;
    if (!f) return;
    char line[256];
    while (fgets(line, sizeof line, f))
        if (!strncmp(line, "gpu ", 4)) ene_parse(&light, line + 3);
    fclose(f);
}

static void light_save(void) {
    char *text = NULL; size_t len = 0;
    FILE *f = open_memstream(&text, &len);
    fprintf(f, "# NVAPI stand-in: GPU lighting (ENE) at I2C 0xce, port 1. Colours are shown as #RRGGBB\n"
               "# (registers hold R,B,G). 'direct' = 0x8100+3N, 'effect' = 0x8160+3N.\n");
    ene_save(&light, f, "gpu");
    fclose(f);
    state_replace(STATE, text, &seen);
    free(text);
}

static int nv_initialize(void) { initialized = 1; return NVAPI_OK; }

static int nv_enum_gpus(void **handles, int *count) {
    if (!initialized) return NVAPI_API_NOT_INITIALIZED;
    if (!handles || !count) return NVAPI_INVALID_ARGUMENT;
    handles[0] = &gpu;
    *count = 1;
    return NVAPI_OK;
}

static int nv_pci_ids(void *h, uint32_t *dev, uint32_t *sub, uint32_t *rev, uint32_t *ext) {
    if (!initialized) return NVAPI_API_NOT_INITIALIZED;
    if (h != &gpu) return NVAPI_EXPECTED_PHYSICAL_GPU_HANDLE;
    if (!dev || !sub || !rev || !ext) return NVAPI_INVALID_ARGUMENT;
    *dev = 0x248210de; *sub = 0x880e1043; *rev = 0xa1; *ext = 0x2482;
    return NVAPI_OK;
}

static int i2c(void *h, I2cInfo *t, int reading) {
    if (!initialized) return NVAPI_API_NOT_INITIALIZED;
    if (h != &gpu) return NVAPI_EXPECTED_PHYSICAL_GPU_HANDLE;
    if (!t) return NVAPI_INVALID_ARGUMENT;
    if (t->version != (sizeof(I2cInfo) | 0x30000u)) return NVAPI_INCOMPATIBLE_STRUCT_VERSION;
    if (t->regAddrSize != 1 || !t->regAddress || (t->size && !t->data) || (reading && !t->size))
        return NVAPI_INVALID_ARGUMENT;
    if (t->isDDCPort || t->i2cDevAddress != 0xce || (t->isPortIdSet && t->portId != 1))
        return NVAPI_ERROR;                                           /* nobody acknowledged */
    int fd = state_lock(STATE), rc = NVAPI_OK, changed = 0;
    light_load();
    uint8_t cmd = t->regAddress[0];
    if (reading) {
        memset(t->data, 0, t->size);
        if (ene_read(&light, cmd, t->data) != 0) rc = NVAPI_ERROR;
    } else {
        changed = ene_write(&light, cmd, t->data, (int)t->size);
        if (changed < 0) { rc = NVAPI_ERROR; changed = 0; }
    }
    if (changed || !seen.exists) light_save();
    state_unlock(fd);
    return rc;
}

static int nv_i2c_read(void *h, I2cInfo *t, uint32_t *unknown) { (void)unknown; return i2c(h, t, 1); }
static int nv_i2c_write(void *h, I2cInfo *t, uint32_t *unknown) { (void)unknown; return i2c(h, t, 0); }

EXPORT void *nvapi_QueryInterface(uint32_t id) {
    switch (id) {
    case 0x0150e828: return (void *)nv_initialize;
    case 0xe5ac921f: return (void *)nv_enum_gpus;
    case 0x2ddfb66e: return (void *)nv_pci_ids;
    case 0x4d7b0709: return (void *)nv_i2c_read;
    case 0x283ac65a: return (void *)nv_i2c_write;
    default: return NULL;
    }
}
