using LanteZo.Core.Jobs;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// Why a scan of interrupted jobs is incomplete: journal folders it could not open and
    /// journals it could not decode. The jobs it did read are still listed beside it.
    /// </summary>
    private static string InterruptedScanProblem(InterruptedJobScan scan)
    {
        var parts = new List<string>(2);
        if (scan.DirectoriesUnavailable > 0)
            parts.Add(Many(scan.DirectoriesUnavailable, "journal folder") + " could not be read");
        if (scan.Undecodable > 0)
            parts.Add(Many(scan.Undecodable, "journal") + " could not be decoded");
        return string.Join("; ", parts) + ". Their jobs are not listed; nothing was changed.";
    }
}
