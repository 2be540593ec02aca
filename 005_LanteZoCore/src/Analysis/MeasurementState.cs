namespace LanteZo.Core.Analysis;

/// <summary>
/// How far a value or an entry's metadata is known. Known (0, also read as Complete) means fully
/// measured or observed; the next five are the states a value can be missing for, in the order
/// totals store them.
/// </summary>
public enum MeasurementState
{
    Known,
    Unsupported,
    Changed,
    Failed,
    Excluded,
    Pending,
    Stale,
    Unavailable,
    Timeout,
    None,
    Unread,
    Unreadable,
    Absent,
    NotVisited,
    NotApplicable,
    Exhausted,
    Complete = Known,
    Verified = Known,
    Current = Known,
    Measured = Known,
    Observed = Known,
    Supported = Known,
    Available = Known,
    Read = Known,
    Ok = Known,
    Exact = Known
}
