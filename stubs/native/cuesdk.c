/* Stand-in for CUESDK.x64_2019.dll, the Corsair iCUE SDK v3 (flat C API, protocol 16), together
 * with the iCUE service behind it. Only the calls Galvatia/src/CueLights.cs makes:
 *   CorsairPerformProtocolHandshake, CorsairGetLastError, CorsairGetDeviceCount,
 *   CorsairGetDeviceInfo, CorsairGetLedPositionsByDeviceIndex,
 *   CorsairSetLedsColorsBufferByDeviceIndex, CorsairSetLedsColorsFlushBuffer,
 *   CorsairSetLayerPriority.
 * iCUE reports three devices (LED ids are this stand-in's own):
 *   0 keyboard  "K55 RGB"                  3 LEDs (its three lighting zones, left to right)
 *   1 headset   "VOID RGB ELITE Wireless"  2 LEDs (left and right logo)
 *   2 lighting node "Lighting Node CORE"   16 LEDs (one LL120 RGB fan on channel 1, ring order)
 * iCUE is "not running" while the file $GALVATIA_STUBS/icue-off exists: the handshake and every
 * later call then fail with CE_ServerNotFound.
 * State: $GALVATIA_STUBS/icue.txt (default /tmp/galvatia-stubs), rewritten whole after the
 * handshake, each flush and each layer priority change:
 *   client connected
 *   layer <priority> <shown|hidden>      shown when above iCUE's own layer (127)
 *   flushes <n>
 *   device <index> <model>: <ledId>=RRGGBB ...   flushed colours in position order, ------ unset */
#include "stub_state.h"
#include <stdbool.h>

typedef enum {
    CE_Success = 0, CE_ServerNotFound = 1, CE_NoControl = 2, CE_ProtocolHandshakeMissing = 3,
    CE_IncompatibleProtocol = 4, CE_InvalidArguments = 5
} CorsairError;

enum { CDT_Keyboard = 2, CDT_Headset = 3, CDT_LightingNodePro = 7 };
enum { CPL_Zones2 = 7, CPL_Zones3 = 8, CPL_Zones4 = 9 };
enum { CDC_Lighting = 1 };
enum { CCDT_LL_Fan = 3 };

typedef struct {
    const char *sdkVersion, *serverVersion;
    int sdkProtocolVersion, serverProtocolVersion;
    bool breakingChanges;
} CorsairProtocolDetails;

typedef struct { int type, deviceLedCount; } CorsairChannelDeviceInfo;
typedef struct { int totalLedsCount, devicesCount; CorsairChannelDeviceInfo *devices; } CorsairChannelInfo;
typedef struct { int channelsCount; CorsairChannelInfo *channels; } CorsairChannelsInfo;

typedef struct {
    int type;
    const char *model;
    int physicalLayout, logicalLayout, capsMask, ledsCount;
    CorsairChannelsInfo channels;
    char deviceId[128];
} CorsairDeviceInfo;

typedef struct { int ledId; double top, left, height, width; } CorsairLedPosition;
typedef struct { int numberOfLed; CorsairLedPosition *pLedPosition; } CorsairLedPositions;
typedef struct { int ledId, r, g, b; } CorsairLedColor;

#define DEVICES 3
#define MAX_LEDS 16
#define PROTOCOL 16

static const char *STATE = "icue.txt";
static CorsairChannelDeviceInfo fan = { CCDT_LL_Fan, 16 };
static CorsairChannelInfo channel1 = { 16, 1, &fan };
static CorsairDeviceInfo infos[DEVICES] = {
    { CDT_Keyboard, "K55 RGB", CPL_Zones3, 0, CDC_Lighting, 3, { 0, NULL }, "{a1b2c3d4-0055-4b55-8000-000000000001}" },
    { CDT_Headset, "VOID RGB ELITE Wireless", CPL_Zones2, 0, CDC_Lighting, 2, { 0, NULL }, "{a1b2c3d4-0a1d-4e11-8000-000000000002}" },
    { CDT_LightingNodePro, "Lighting Node CORE", 0, 0, CDC_Lighting, 16, { 1, &channel1 }, "{a1b2c3d4-0c0e-4c0e-8000-000000000003}" },
};
static CorsairLedPosition layout[DEVICES][MAX_LEDS];
static CorsairLedPositions positions[DEVICES];
static int shown[DEVICES][MAX_LEDS];     /* flushed 0xRRGGBB, -1 unset */
static int pending[DEVICES][MAX_LEDS];   /* buffered, -1 nothing new */
static CorsairError last = CE_Success;
static int handshaken, priority = 128, flushes;

static bool server_running(void) {
    char path[4200];
    state_path(path, sizeof path, "icue-off");
    return access(path, F_OK) != 0;
}

static void build_layout(void) {
    static const int ring[16][2] = {   /* LL120 ring on a 120x120 mm fan, clockwise from the top */
        {4,54},{6,74},{14,92},{28,106},{46,114},{66,114},{84,106},{98,92},
        {106,74},{108,54},{106,34},{98,16},{84,2},{66,-6},{46,-6},{28,2}};
    for (int i = 0; i < 3; i++)
        layout[0][i] = (CorsairLedPosition){ 1000 + i, 0, 150.0 * i, 60, 150 };
    for (int i = 0; i < 2; i++)
        layout[1][i] = (CorsairLedPosition){ 152 + i, 40, 160.0 * i, 40, 40 };
    for (int i = 0; i < 16; i++)
        layout[2][i] = (CorsairLedPosition){ 189 + i, ring[i][0] + 6, ring[i][1] + 6, 8, 8 };
    for (int d = 0; d < DEVICES; d++) {
        positions[d] = (CorsairLedPositions){ infos[d].ledsCount, layout[d] };
        for (int i = 0; i < MAX_LEDS; i++) shown[d][i] = pending[d][i] = -1;
    }
}

static void save(void) {
    char *text = NULL; size_t len = 0;
    FILE *out = open_memstream(&text, &len);
    fprintf(out, "client connected\nlayer %d %s\nflushes %d\n", priority, priority > 127 ? "shown" : "hidden", flushes);
    for (int d = 0; d < DEVICES; d++) {
        fprintf(out, "device %d %s:", d, infos[d].model);
        for (int i = 0; i < infos[d].ledsCount; i++)
            if (shown[d][i] < 0) fprintf(out, " %d=------", layout[d][i].ledId);
            else fprintf(out, " %d=%06X", layout[d][i].ledId, shown[d][i]);
        fputc('\n', out);
    }
    fclose(out);
    int fd = state_lock(STATE);
    state_replace(STATE, text, NULL);
    state_unlock(fd);
    free(text);
}

/* Common entry check: handshake done and iCUE still there. */
static bool ready(void) {
    if (!handshaken) { last = CE_ProtocolHandshakeMissing; return false; }
    if (!server_running()) { last = CE_ServerNotFound; return false; }
    return true;
}

EXPORT CorsairProtocolDetails CorsairPerformProtocolHandshake(void) {
    CorsairProtocolDetails details = { "3.0.378", NULL, PROTOCOL, 0, false };
    if (!server_running()) { last = CE_ServerNotFound; handshaken = 0; return details; }
    if (!positions[0].pLedPosition) build_layout();
    details.serverVersion = "3.38.61";
    details.serverProtocolVersion = PROTOCOL;
    handshaken = 1;
    last = CE_Success;
    save();
    return details;
}

EXPORT CorsairError CorsairGetLastError(void) { return last; }

EXPORT int CorsairGetDeviceCount(void) {
    if (!ready()) return -1;
    last = CE_Success;
    return DEVICES;
}

EXPORT CorsairDeviceInfo *CorsairGetDeviceInfo(int deviceIndex) {
    if (!ready()) return NULL;
    if (deviceIndex < 0 || deviceIndex >= DEVICES) { last = CE_InvalidArguments; return NULL; }
    last = CE_Success;
    return &infos[deviceIndex];
}

EXPORT CorsairLedPositions *CorsairGetLedPositionsByDeviceIndex(int deviceIndex) {
    if (!ready()) return NULL;
    if (deviceIndex < 0 || deviceIndex >= DEVICES) { last = CE_InvalidArguments; return NULL; }
    last = CE_Success;
    return &positions[deviceIndex];
}

EXPORT bool CorsairSetLedsColorsBufferByDeviceIndex(int deviceIndex, int size, CorsairLedColor *ledsColors) {
    if (!ready()) return false;
    if (deviceIndex < 0 || deviceIndex >= DEVICES || size < 0 || (size > 0 && !ledsColors)) { last = CE_InvalidArguments; return false; }
    int staged[MAX_LEDS];
    memcpy(staged, pending[deviceIndex], sizeof staged);
    for (int k = 0; k < size; k++) {
        CorsairLedColor c = ledsColors[k];
        int led = -1;
        for (int i = 0; i < infos[deviceIndex].ledsCount; i++) if (layout[deviceIndex][i].ledId == c.ledId) led = i;
        if (led < 0 || c.r < 0 || c.r > 255 || c.g < 0 || c.g > 255 || c.b < 0 || c.b > 255) { last = CE_InvalidArguments; return false; }
        staged[led] = (c.r << 16) | (c.g << 8) | c.b;
    }
    memcpy(pending[deviceIndex], staged, sizeof staged);
    last = CE_Success;
    return true;
}

EXPORT bool CorsairSetLedsColorsFlushBuffer(void) {
    if (!ready()) return false;
    for (int d = 0; d < DEVICES; d++)
        for (int i = 0; i < MAX_LEDS; i++)
            if (pending[d][i] >= 0) { shown[d][i] = pending[d][i]; pending[d][i] = -1; }
    flushes++;
    last = CE_Success;
    save();
    return true;
}

EXPORT bool CorsairSetLayerPriority(int layerPriority) {
    if (!ready()) return false;
    if (layerPriority < 0 || layerPriority > 255) { last = CE_InvalidArguments; return false; }
    priority = layerPriority;
    last = CE_Success;
    save();
    return true;
}
