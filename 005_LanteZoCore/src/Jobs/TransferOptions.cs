using LanteZo.Core.Selection;

namespace LanteZo.Core.Jobs;

/// <summary>Per-job transfer settings.</summary>
public sealed class TransferOptions
{
    /// <summary>
    /// Left unset, these hold zero-valued enum members, a null Filter, false and 0.
    /// </summary>
    public ConflictPolicy Conflicts { get; set; }
    public VerifyMode Verify { get; set; }
    public Mask? Filter { get; set; }
    public bool Flatten { get; set; }
    public long RateLimit { get; set; }

    /// <summary>True only for Move: the running unrecyclable action must have been consented before work starts. Copy never authorizes Delete.</summary>
    public bool PermanentlyDeleteUnrecyclable { get; set; }

    /// <summary>Timestamps default to on; long moves across filesystems are often hot folders full of churn, and this is what the flag is for.</summary>
    public bool PreserveTimestamps { get; set; } = true;

    /// <summary>
    /// Defaults to true like PreserveTimestamps, so new options preserve both until turned off.
    /// </summary>
    public bool PreserveAttributes { get; set; } = true;
}
