/*
 * Wraps the Windows execution-state call: passing true keeps the system from sleeping until a
 * false call clears it, and the result is the previous flags or zero on failure.
 */
using System.Runtime.InteropServices;

namespace LorlaRa.Editor;

/// Asks Windows to keep the system awake, or lets it sleep again.
internal static class Native
{
    [DllImport("kernel32.dll")]
    static extern uint SetThreadExecutionState(uint flags);

    const uint Continuous = 0x80000000, SystemRequired = 0x00000001;

    public static uint KeepAwake(bool on) =>
        SetThreadExecutionState(on ? Continuous | SystemRequired : Continuous);
}
