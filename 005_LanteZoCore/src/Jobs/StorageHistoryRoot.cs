using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

/// <summary>
/// Immutable storage observation for one persisted source or verified
/// pinned-directory-entry root.
/// </summary>
public sealed record StorageHistoryRoot(
    int SourceIndex,
    int PinIndex,
    string Path,
    StorageObservation Observation);
