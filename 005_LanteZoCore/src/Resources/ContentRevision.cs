namespace LanteZo.Core.Resources;

/// <summary>
/// What a content source was when it was opened: its length, its modification time in ticks and,
/// where the platform has one, the native identity of the object. A later read that finds another
/// revision reads other content.
/// </summary>
public readonly record struct ContentRevision(long Length, long ModifiedTicks, string? NativeId);
