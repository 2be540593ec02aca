using System.ComponentModel;
using System.Security.Principal;
using LanteZo.Core.Jobs;
using LanteZo.Platform.Windows.Analysis;

namespace LanteZo.Platform.Windows.Elevation;

/// <summary>
/// Builds the plan of an administrator file retry and tells which failures of the exchange around it
/// can be logged and explained rather than thrown on.
/// </summary>
public static class ElevationPlanBuilder
{
    /// <summary>
    /// A plan for the current user and process under a fresh one-time nonce, holding the steps in
    /// order under the title the approval prompt shows.
    /// </summary>
    public static ElevationPlan CreateFileRetryPlan(string title, IReadOnlyList<ElevatedStep> steps)
    {
        using var account = WindowsIdentity.GetCurrent();
        return new ElevationPlan
        {
            Nonce = NtfsMetadataProtocol.NewNonce(),
            CreatedUtc = DateTime.UtcNow,
            UserSid = account.User?.Value ?? throw new UnauthorizedAccessException("The current user has no SID."),
            Title = title,
            RequesterProcessId = Environment.ProcessId,
            Steps = [.. steps],
        };
    }

    /// <summary>
    /// True for the failures of the file exchange and of the elevated process itself: I/O, access,
    /// Win32 and a disposed exchange.
    /// </summary>
    public static bool IsExplainable(Exception error) =>
        error is IOException or UnauthorizedAccessException or Win32Exception or ObjectDisposedException;
}
