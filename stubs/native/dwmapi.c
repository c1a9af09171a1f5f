/* Stand-in for dwmapi.dll's DwmSetWindowAttribute(hwnd, attribute, *value, size). It keeps the
 * last value set per window and attribute in $GALVATIA_STUBS/dwmapi.txt, one line each:
 *   "window 0xHWND attribute A value V size S"   (20 = dark mode flag, 35 caption colour and
 *   36 text colour as 0x00BBGGRR COLORREF). Returns S_OK, or E_INVALIDARG for a bad buffer. */
#include "stub_state.h"

EXPORT int DwmSetWindowAttribute(void *hwnd, uint32_t attribute, const void *value, uint32_t size) {
    uint32_t v = 0;
    char key[96], line[160];
    if (!hwnd || !value || size == 0 || size > 4) return (int)0x80070057;
    memcpy(&v, value, size);
    snprintf(key, sizeof key, "window %p attribute %u ", hwnd, attribute);
    snprintf(line, sizeof line, "%svalue 0x%08X size %u", key, v, size);
    state_record("dwmapi.txt", key, line);
    return 0;
}
