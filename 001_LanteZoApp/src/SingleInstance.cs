using LanteZo.Core.State;

namespace LanteZo.App;

/// <summary>
/// The ordinary, guard-less census of other LanteZo processes: every running copy but this one
/// (and the asking parent, when given) counts.
/// </summary>
internal static class SingleInstance
{
    /// <summary>
    /// True when another LanteZo runs, false when none does, null when the process list could not
    /// be read or this system has no guard-less census (only Linux has one).
    /// </summary>
    internal static bool? OtherLanteZoRunning() => OtherLanteZoRunning(parentProcessId: null);

    internal static bool? OtherLanteZoRunning(int? parentProcessId) =>
        OperatingSystem.IsLinux()
            ? LinuxLegacyProcessCensus.OtherLanteZoRunning(excludedProcessId: parentProcessId)
            : null;
}
