namespace LanteZo.Core.Archives;

/// <summary>
/// Selects one independently qualified writer for an exact plan.
/// </summary>
internal interface IArchiveJobBackend
{
    ArchiveWriteFormat Format { get; }
    /// <summary>
    /// By default a writer covers every plan. CoversNow and AvailabilityNow fall back to these
    /// checks unless a writer overrides them.
    /// </summary>
    bool Covers(ArchivePlan plan) => true;
    /// <summary>Authoritative, open-handle reproof for the exact value being executed.</summary>
    bool CoversNow(ArchivePlan plan) => Covers(plan);
    ArchiveTargetReviewer? TargetReviewer => null;
    ArchiveJobAvailability Availability(ArchivePlan plan);
    ArchiveJobAvailability AvailabilityNow(ArchivePlan plan) => Availability(plan);
    void Execute(ArchiveJobExecution execution);
}

/// <summary>
/// Reason explains an unavailable writer. Ready carries no reason.
/// </summary>
internal sealed record ArchiveJobAvailability(bool Available, string? Reason = null)
{
    internal static ArchiveJobAvailability Ready { get; } = new(true);
    internal static ArchiveJobAvailability Unqualified { get; } = new(false,
        "Writing this archive profile is not available until its worker and safe-save support are qualified. The archive was not changed.");
}
