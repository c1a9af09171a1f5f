/* Stand-in for user32.dll's PrintWindow(hwnd, hdc, flags). There is no Windows desktop compositor
 * here to render a window into a device context, so it reports failure (FALSE, as Windows does
 * for a window it cannot print) and the caller falls back to drawing its child controls itself.
 * Stateless. */
#include "stub_state.h"

EXPORT int PrintWindow(void *hwnd, void *hdc, uint32_t flags) {
    (void)hwnd; (void)hdc; (void)flags;
    return 0;
}
