/* Stand-in for Windows' winmm.dll, which only Windows has: the MCI and MIDI calls Redbook and MidiOut make. The
 * devices are Windows' own (the CD audio and MIDI players), so every command answers success and plays nothing: an
 * MCI command returns no text, there are no MIDI devices, and the MIDI mapper opens as a handle that takes messages
 * and sounds none. Built as winmm.dll (a shared library under the name the game imports) beside the Player by
 * Winmm.targets. */

#include <stdint.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

EXPORT uint32_t mciSendStringW(const uint16_t *command, uint16_t *returned, uint32_t length, void *callback)
{
    (void)command;
    (void)callback;
    if (returned && length > 0) returned[0] = 0;
    return 0;
}

EXPORT uint32_t midiOutGetNumDevs(void)
{
    return 0;
}

EXPORT uint32_t midiOutGetDevCapsW(uintptr_t device, void *caps, uint32_t size)
{
    (void)device;
    if (caps) memset(caps, 0, size);
    return 0;
}

EXPORT uint32_t midiOutOpen(void **handle, uint32_t device, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    static int mapper;
    (void)device;
    (void)callback;
    (void)instance;
    (void)flags;
    if (handle) *handle = &mapper;
    return 0;
}

EXPORT uint32_t midiOutShortMsg(void *handle, uint32_t message)
{
    (void)handle;
    (void)message;
    return 0;
}

EXPORT uint32_t midiOutReset(void *handle)
{
    (void)handle;
    return 0;
}

EXPORT uint32_t midiOutClose(void *handle)
{
    (void)handle;
    return 0;
}
