using System.Runtime.InteropServices;

namespace LanteZo.Core.State;

public static partial class MacLegacyProcessCensus
{
    /// <summary>proc_pidinfo's flavour returning struct proc_bsdinfo.</summary>
    private const int PidBsdInfoFlavour = 3;
    private const int BsdInfoSize = 136;

    /// <summary>
    /// When the process started, in microseconds since 1970 (proc_bsdinfo's pbi_start_tvsec and
    /// pbi_start_tvusec); 0 when its record cannot be read.
    /// </summary>
    private static unsafe long StartTime(int pid)
    {
        var info = stackalloc byte[BsdInfoSize];
        if (PidInfo(pid, PidBsdInfoFlavour, 0, info, BsdInfoSize) != BsdInfoSize || *(uint*)(info + 12) != (uint)pid)
            return 0;
        var seconds = *(ulong*)(info + 120);
        var microseconds = *(ulong*)(info + 128);
        return unchecked((long)(seconds * 1_000_000 + microseconds));
    }
}
