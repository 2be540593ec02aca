using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

/// <summary>
/// Validated hard limits for an opt-in rolling analysis history. Every
/// collection-controlled dimension has a nonzero cap and the default
/// policy does not delete prior inventories.
/// </summary>
public sealed record AnalysisRollingHistoryPolicy(
    bool Enabled = false,
    int MaximumEntries = 10,
    int MaximumAgeDays = 30,
    long MaximumBytes = 1_073_741_824L)
{
    public const int EntryHardLimit = 4096;
    public const int AgeHardLimitDays = 3650;
    /// <summary>
    /// 8 × 1024³ = 8,589,934,592 bytes, eight times the 1 GiB default. The L suffix keeps the
    /// product in long, because it exceeds int.MaxValue.
    /// </summary>
    public const long ByteHardLimit = 8L * 1024 * 1024 * 1024;

    public static AnalysisRollingHistoryPolicy Default { get; } = new();

    public void Validate()
    {
        // Limits are checked whether or not Enabled is set. Each range is inclusive, from 1 up to
        // its hard limit.
        if (MaximumEntries is < 1 or > EntryHardLimit
            || MaximumAgeDays is < 1 or > AgeHardLimitDays
            || MaximumBytes is < 1 or > ByteHardLimit)
        {
            throw new ArgumentOutOfRangeException(
                nameof(AnalysisRollingHistoryPolicy),
                "Rolling history requires finite limits within the private "
                + "store's entry, age and byte bounds.");
        }
    }
}

/// <summary>
/// Metadata from which a rolling history plan is reconciled without
/// accessing contained paths or contents.
/// </summary>
public sealed record AnalysisRollingHistoryEntry(
    Guid InventoryId,
    long Bytes,
    DateTimeOffset SavedUtc);

public sealed record AnalysisHistoryEviction(
    Guid InventoryId,
    AnalysisHistoryLimit Reason);

/// <summary>Pure bounded-growth arithmetic outcome.</summary>
public sealed record AnalysisRollingHistoryPlan(
    AnalysisHistoryPlanState State,
    bool AdmitIncoming,
    ImmutableArray<Guid> RetainedInventories,
    ImmutableArray<AnalysisHistoryEviction> ProposedEvictions,
    UInt128 RetainedBytes,
    bool? LimitsSatisfied);
