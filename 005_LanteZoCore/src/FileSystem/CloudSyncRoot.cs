namespace LanteZo.Core.FileSystem;

/// <summary>
/// A named sync-provider root.
/// </summary>
public sealed record CloudSyncRoot(string Provider, string Path);
