using System.Runtime.InteropServices;

namespace LanteZo.Terminal;

/// <summary>Asks the operating system, without blocking, whether the controlling
/// terminal still answers. SSH severs one by closing the connection, not through the
/// foreground process group, so the group-ownership test alone never sees it.</summary>
internal static class UnixTerminalEndpoint
{
    private const short PollIn = 0x0001;
    private const short PollOut = 0x0004;

    /// <summary>POLLERR | POLLHUP | POLLNVAL: the reader or writer is unusable.</summary>
    private const short LostEvents = 0x0008 | 0x0010 | 0x0020;

    [StructLayout(LayoutKind.Sequential)]
    private struct PollEntry
    {
        internal int Descriptor;
        internal short Requested;
        internal short Observed;
    }

    [DllImport("libc", EntryPoint = "poll")]
    private static extern int Poll(ref PollEntry entries, nuint count, int timeoutMilliseconds);

    internal static bool IsLost()
    {
        // Other platforms never report a lost terminal.
        if (!(OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())) return false;

        // Standard input and standard output; either one hanging up counts.
        return IsLost(input: 0, output: 1);
    }

    /// <summary>Descriptors are numbers, so this is exercisable directly.</summary>
    internal static bool IsLost(int input, int output) =>
        Hung(input, PollIn) || Hung(output, PollOut);

    private static bool Hung(int descriptor, short requested)
    {
        // Observed starts at zero, so only bits poll sets are tested.
        var entry = new PollEntry { Descriptor = descriptor, Requested = requested };

        // Timeout 0 returns at once; an error (-1) or nothing ready (0) reads as not lost.
        // POLLERR, POLLHUP and POLLNVAL are reported even though only read or write readiness is
        // requested.
        return Poll(ref entry, 1, 0) > 0 && (entry.Observed & LostEvents) != 0;
    }
}
