namespace LanteZo.Core.Jobs;

/// <summary>
/// The privileged steps one administrator approval covers, as the elevated worker receives them: who asked
/// (the user's SID and process), when, under which one-time nonce, and the steps in order.
/// </summary>
public sealed class ElevationPlan
{
    /// <summary>The one-time value that binds the approval, the plan and the worker's replies together.</summary>
    public required string Nonce { get; init; }

    public DateTime CreatedUtc { get; init; }

    /// <summary>The SID of the user the plan runs for.</summary>
    public required string UserSid { get; init; }

    /// <summary>What the approval prompt says the plan does.</summary>
    public required string Title { get; init; }

    public int RequesterProcessId { get; init; }

    public IReadOnlyList<ElevatedStep> Steps { get; init; } = [];
}
