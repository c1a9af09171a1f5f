/* Stand-in for uxtheme.dll's SetWindowTheme(hwnd, subAppName, subIdList) (UTF-16 strings, either
 * may be NULL). It keeps the theme last set per window in $GALVATIA_STUBS/uxtheme.txt:
 *   "window 0xHWND theme NAME idlist LIST"   ("-" for NULL). Returns S_OK. */
#include "stub_state.h"

static void narrow(char *out, size_t size, const uint16_t *w) {
    size_t i = 0;
    if (!w) { snprintf(out, size, "-"); return; }
    for (; w[i] && i + 1 < size; i++) out[i] = w[i] < 128 ? (char)w[i] : '?';
    out[i] = 0;
}

EXPORT int SetWindowTheme(void *hwnd, const uint16_t *app, const uint16_t *ids) {
    char a[128], b[128], key[64], line[400];
    narrow(a, sizeof a, app);
    narrow(b, sizeof b, ids);
    snprintf(key, sizeof key, "window %p ", hwnd);
    snprintf(line, sizeof line, "%stheme %s idlist %s", key, a, b);
    state_record("uxtheme.txt", key, line);
    return 0;
}
