/* Stand-in for nvml.dll (NVIDIA Management Library): one GPU, "NVIDIA GeForce RTX 3070 Ti
 * (stand-in)" (PCI 10de:2482, the card nvapi64's stand-in reports), with two fans.
 *   Temperature: $GALVATIA_STUBS/gpu-temperature holds degrees Celsius (absent: 52), read on
 *   every query. Utilization: $GALVATIA_STUBS/gpu-utilization holds "gpu [memory]" percent if
 *   present, otherwise a slow triangle wave (gpu 10..60 % over 2 minutes, memory follows).
 *   Fans: automatic (30 % at 40 °C or below up to 100 % at 85 °C) until nvmlDeviceSetFanSpeed_v2
 *   sets a manual duty; nvmlDeviceSetDefaultFanSpeed_v2 returns the fan to automatic.
 *   RPM = duty * 30 (fan 0) or * 31 (fan 1).
 * State: $GALVATIA_STUBS/nvml.txt, one line per fan:
 *   "fan N mode manual|auto target P speed P rpm R"  (mode and target are the state; speed and
 *   rpm are the values at the time of writing). */
#include "stub_state.h"
#include <time.h>

#define NVML_SUCCESS 0
#define NVML_ERROR_UNINITIALIZED 1
#define NVML_ERROR_INVALID_ARGUMENT 2
#define NVML_ERROR_NOT_SUPPORTED 3
#define NVML_ERROR_INSUFFICIENT_SIZE 7
#define NVML_ERROR_ARGUMENT_VERSION_MISMATCH 25
#define FANS 2

static const char *STATE = "nvml.txt", *NAME = "NVIDIA GeForce RTX 3070 Ti (stand-in)";
static struct { int manual[FANS]; unsigned target[FANS]; } fans;
static struct { int dummy; } gpu;                    /* its address is the device handle */
static Seen seen;
static int refs;

typedef struct { unsigned gpu, memory; } Utilization;
typedef struct { unsigned version, fan, speed; } FanSpeedInfo;

static unsigned temperature(void) {
    double t = state_number("gpu-temperature", 52);
    return t < 0 ? 0 : (unsigned)(t + 0.5);
}

static unsigned duty(int fan) {
    if (fans.manual[fan]) return fans.target[fan];
    int t = (int)temperature(), d = 30 + (t - 40) * 70 / 45;
    return d < 30 ? 30 : d > 100 ? 100 : (unsigned)d;
}

static void fans_load(void) {
    FILE *f = state_reload(STATE, &seen);
    if (!f) { if (!seen.exists) memset(&fans, 0, sizeof fans); return; }
    memset(&fans, 0, sizeof fans);
    char line[256], mode[16];
    unsigned n, p;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "fan %u mode %15s target %u", &n, mode, &p) == 3 && n < FANS) {
            fans.manual[n] = !strcmp(mode, "manual");
            fans.target[n] = p;
        }
    fclose(f);
}

static void fans_save(void) {
    char *text = NULL; size_t len = 0;
    FILE *f = open_memstream(&text, &len);
    fprintf(f, "# NVML stand-in: %s, temperature %u C when written\n", NAME, temperature());
    for (int i = 0; i < FANS; i++)
        fprintf(f, "fan %d mode %s target %u speed %u rpm %u\n", i, fans.manual[i] ? "manual" : "auto",
                fans.target[i], duty(i), duty(i) * (30 + i));
    fclose(f);
    state_replace(STATE, text, &seen);
    free(text);
}

static int check(void *h) {
    if (!refs) return NVML_ERROR_UNINITIALIZED;
    return h == &gpu ? NVML_SUCCESS : NVML_ERROR_INVALID_ARGUMENT;
}

EXPORT int nvmlInit_v2(void) {
    int fd = state_lock(STATE);
    fans_load();
    if (!seen.exists) fans_save();                   /* a run sees the fans from the start */
    state_unlock(fd);
    refs++;
    return NVML_SUCCESS;
}
EXPORT int nvmlShutdown(void) { if (!refs) return NVML_ERROR_UNINITIALIZED; refs--; return NVML_SUCCESS; }

EXPORT int nvmlDeviceGetCount_v2(unsigned *n) {
    if (!refs) return NVML_ERROR_UNINITIALIZED;
    if (!n) return NVML_ERROR_INVALID_ARGUMENT;
    *n = 1;
    return NVML_SUCCESS;
}

EXPORT int nvmlDeviceGetHandleByIndex_v2(unsigned index, void **h) {
    if (!refs) return NVML_ERROR_UNINITIALIZED;
    if (index >= 1 || !h) return NVML_ERROR_INVALID_ARGUMENT;
    *h = &gpu;
    return NVML_SUCCESS;
}

EXPORT int nvmlDeviceGetName(void *h, char *name, unsigned length) {
    int rc = check(h);
    if (rc) return rc;
    if (!name) return NVML_ERROR_INVALID_ARGUMENT;
    if (length < strlen(NAME) + 1) return NVML_ERROR_INSUFFICIENT_SIZE;
    strcpy(name, NAME);
    return NVML_SUCCESS;
}

EXPORT int nvmlDeviceGetTemperature(void *h, unsigned sensor, unsigned *value) {
    int rc = check(h);
    if (rc) return rc;
    if (!value || sensor != 0) return NVML_ERROR_INVALID_ARGUMENT;     /* 0 = NVML_TEMPERATURE_GPU */
    *value = temperature();
    return NVML_SUCCESS;
}

EXPORT int nvmlDeviceGetUtilizationRates(void *h, Utilization *u) {
    int rc = check(h);
    if (rc) return rc;
    if (!u) return NVML_ERROR_INVALID_ARGUMENT;
    char path[4200];
    unsigned g, m;
    state_path(path, sizeof path, "gpu-utilization");
    FILE *f = fopen(path, "r");
    int n = f ? fscanf(f, "%u %u", &g, &m) : 0;
    if (f) fclose(f);
    if (n < 1) { long s = time(NULL) % 120; g = 10 + (unsigned)(s < 60 ? s : 120 - s) * 50 / 60; }
    if (n < 2) m = 5 + g / 3;
    u->gpu = g > 100 ? 100 : g;
    u->memory = m > 100 ? 100 : m;
    return NVML_SUCCESS;
}

EXPORT int nvmlDeviceGetNumFans(void *h, unsigned *n) {
    int rc = check(h);
    if (rc) return rc;
    if (!n) return NVML_ERROR_INVALID_ARGUMENT;
    *n = FANS;
    return NVML_SUCCESS;
}

static int fan_change(void *h, unsigned fan, int manual, unsigned percent) {
    int rc = check(h);
    if (rc) return rc;
    if (fan >= FANS || percent > 100) return NVML_ERROR_INVALID_ARGUMENT;
    int fd = state_lock(STATE);
    fans_load();
    fans.manual[fan] = manual;
    fans.target[fan] = percent;
    fans_save();
    state_unlock(fd);
    return NVML_SUCCESS;
}

EXPORT int nvmlDeviceSetFanSpeed_v2(void *h, unsigned fan, unsigned percent) { return fan_change(h, fan, 1, percent); }
EXPORT int nvmlDeviceSetDefaultFanSpeed_v2(void *h, unsigned fan) { return fan_change(h, fan, 0, 0); }

static int fan_read(void *h, unsigned fan, unsigned *value, int rpm) {
    int rc = check(h);
    if (rc) return rc;
    if (fan >= FANS || !value) return NVML_ERROR_INVALID_ARGUMENT;
    int fd = state_lock(STATE);
    fans_load();
    *value = duty(fan) * (rpm ? 30 + fan : 1);
    state_unlock(fd);
    return NVML_SUCCESS;
}

EXPORT int nvmlDeviceGetFanSpeed_v2(void *h, unsigned fan, unsigned *percent) { return fan_read(h, fan, percent, 0); }

EXPORT int nvmlDeviceGetFanSpeedRPM(void *h, FanSpeedInfo *info) {
    if (!info) return NVML_ERROR_INVALID_ARGUMENT;
    if (info->version != (sizeof(FanSpeedInfo) | 1u << 24)) return NVML_ERROR_ARGUMENT_VERSION_MISMATCH;
    return fan_read(h, info->fan, &info->speed, 1);
}

EXPORT const char *nvmlErrorString(int code) {
    switch (code) {
    case NVML_SUCCESS: return "Success";
    case NVML_ERROR_UNINITIALIZED: return "Uninitialized";
    case NVML_ERROR_INVALID_ARGUMENT: return "Invalid Argument";
    case NVML_ERROR_NOT_SUPPORTED: return "Not Supported";
    case NVML_ERROR_INSUFFICIENT_SIZE: return "Insufficient Size";
    case NVML_ERROR_ARGUMENT_VERSION_MISMATCH: return "Argument version mismatch";
    default: return "Unknown Error";
    }
}
