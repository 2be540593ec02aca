namespace LanteZo.Core.Resources;

/// <summary>Archive/encrypted-directory handoff: the location together with an optional
/// lifetime token that is released once, when the prepared location is disposed.</summary>
public sealed class PreparedLocation(Location location, IDisposable? lifetime = null) : IDisposable
{
    public Location Location { get; } = location;
    /// <summary>
    /// Releases the lifetime at most once, however often Dispose is called; a null lifetime does
    /// nothing.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref lifetime, null)?.Dispose();
}
