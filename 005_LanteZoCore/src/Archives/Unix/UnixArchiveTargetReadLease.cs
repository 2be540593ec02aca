namespace LanteZo.Core.Archives.Unix;

/// <summary>A held read-only view of a reviewed Unix archive, through its held folder.</summary>
internal sealed class UnixArchiveTargetReadLease : IArchiveTargetReadLease
{
    /// <summary>80 GiB, the largest archive the native writers change.</summary>
    private const long MaximumArchiveBytes = 80L * 1024 * 1024 * 1024;
    private readonly UnixArchiveDirectory directory;
    private readonly UnixArchiveFile file;

    public IArchiveRetainedFile File => file;

    private UnixArchiveTargetReadLease(string path, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        directory = UnixArchiveDirectory.Open(Path.GetDirectoryName(path)
            ?? throw new ArgumentException("A target directory is required."));
        try { file = directory.OpenSource(Path.GetFileName(path), MaximumArchiveBytes); }
        catch { directory.Dispose(); throw; }
    }

    internal static IArchiveTargetReadLease Open(string path, CancellationToken ct) => new UnixArchiveTargetReadLease(path, ct);

    public void Dispose()
    {
        try { file.Dispose(); }
        finally { directory.Dispose(); }
    }
}
