/*
 * Immutable per-effect tallies for storage outcomes. Add returns a copy with exactly one counter
 * raised, and the derived totals nest Successful inside Processed inside Observed. All arithmetic
 * is checked, so an overflowing count throws OverflowException instead of wrapping.
 */
using System;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

/// <summary>
/// Additive outcome accounting for Storage operations. Every processed item has exactly one effect;
/// NotProcessed covers cancelled, record-limit, persistence-refused, and unknown-admission cases.
/// </summary>
public sealed record StorageOutcomeCounts(
    long Changed = 0,
    long AlreadySatisfied = 0,
    long Skipped = 0,
    long Failed = 0,
    long Uncertain = 0,
    long NotProcessed = 0)
{
    /// <summary>
    /// With Changed 3, AlreadySatisfied 2, Skipped 1 and NotProcessed 4, Successful is 5, Processed
    /// is 6 and Observed is 10.
    /// </summary>
    public long Successful => checked(Changed + AlreadySatisfied);
    public long Processed => checked(Successful + Skipped + Failed + Uncertain);
    public long Observed => checked(Processed + NotProcessed);

    /// <summary>
    /// An effect value outside the six known cases throws instead of being dropped.
    /// </summary>
    public StorageOutcomeCounts Add(StorageEffect effect) => effect switch
    {
        StorageEffect.Changed => this with { Changed = checked(Changed + 1) },
        StorageEffect.AlreadySatisfied => this with { AlreadySatisfied = checked(AlreadySatisfied + 1) },

        StorageEffect.Skipped => this with { Skipped = checked(Skipped + 1) },
        StorageEffect.Failed => this with { Failed = checked(Failed + 1) },
        StorageEffect.Uncertain => this with { Uncertain = checked(Uncertain + 1) },
        StorageEffect.NotProcessed => this with { NotProcessed = checked(NotProcessed + 1) },
        _ => throw new ArgumentOutOfRangeException(nameof(effect))
    };
}

public sealed record StorageReasonCount(StorageProblem Problem, long Count);
