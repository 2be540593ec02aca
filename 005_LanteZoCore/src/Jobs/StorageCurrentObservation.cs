using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

/// <summary>
/// Immutable current storage observation for one source path.
/// </summary>
public sealed record StorageCurrentObservation(
    string Path,
    StorageObservation Observation,
    StorageProblem? Problem);
