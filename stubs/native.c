/* Stand-in for the user32.dll and kernel32.dll functions that the program calls, built only where
 * the OS is not Windows into libuser32.so and libkernel32.so beside the exe, where Mono finds them.
 * The hotkey is reported as registered but never fires here; the execution state is only kept. */
#include <stdint.h>

int RegisterHotKey(void *window, int id, uint32_t modifiers, uint32_t key) { return 1; }
int UnregisterHotKey(void *window, int id) { return 1; }

static uint32_t state = 0x80000000; /* ES_CONTINUOUS */
uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t previous = state;
    state = flags;
    return previous;
}
