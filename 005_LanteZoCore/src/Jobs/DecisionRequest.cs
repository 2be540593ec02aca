namespace LanteZo.Core.Jobs;

/// <summary>A choice the initiator's process must present for a differing destination.</summary>
public abstract record DecisionRequest(string Title, string Message)
{
    /// <summary>Stable class name for per-job ask/retried/skipped reset and its accessible wording.</summary>
    public abstract string ClassKey { get; }
}

/// <summary>The answer given to a decision request.</summary>
public sealed record Decision(DecisionAction Action, bool ApplyToAll = false)
{
    /// <summary>
    /// Internal, so only this assembly can attach a recovery selection. Other callers set only the
    /// action and scope.
    /// </summary>
    internal StorageEfsRecoverySelection? EfsRecovery { get; init; }
}
