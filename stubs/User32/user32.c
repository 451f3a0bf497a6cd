/* Stand-in for Windows' user32.dll, which only Windows has: the window calls WindowTitle makes. The Player opens no
 * window, so there are none to enumerate, find or rename. Built as user32.dll (a shared library under the name the
 * game imports) beside the Player by User32.targets. */

#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

typedef int (*EnumWindowsProc)(void *window, intptr_t parameter);

EXPORT int EnumWindows(EnumWindowsProc callback, intptr_t parameter)
{
    (void)callback;
    (void)parameter;
    return 1;
}

EXPORT uint32_t GetWindowThreadProcessId(void *window, uint32_t *process)
{
    (void)window;
    if (process) *process = 0;
    return 0;
}

EXPORT int GetClassName(void *window, uint16_t *name, int size)
{
    (void)window;
    if (name && size > 0) name[0] = 0;
    return 0;
}

EXPORT int SetWindowText(void *window, const uint16_t *text)
{
    (void)window;
    (void)text;
    return 0;
}
