namespace LanteZo.Core.Archives;

/// <summary>
/// Deterministically reports an encrypted archive opened without its password.
/// </summary>
public sealed class ArchiveReadPasswordRequiredException : IOException
{
    /// <summary>
    /// Derives from IOException, so handlers for read failures also catch it.
    /// </summary>
    public ArchiveReadPasswordRequiredException() : base(
        "Enter the password to open this archive.") { }
}
