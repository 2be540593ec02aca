namespace LanteZo.Core.Archives;

/// <summary>
/// A captured source file together with the held folder it was opened through. Every call goes to
/// the file; disposing releases the file first, then the folder, when the file owns it.
/// </summary>
internal sealed class ArchiveOwnedSourceFile<T>(T file, IDisposable? owner) : IArchiveRetainedFile, IDisposable
    where T : class, IArchiveRetainedFile, IDisposable
{
    private bool disposed;

    internal T File { get; } = file;

    public string ObjectIdentity => File.ObjectIdentity;

    public ArchiveFileObservation Observe(CancellationToken ct) => File.Observe(ct);

    public void Review(ArchiveFileObservation expected, CancellationToken ct) => File.Review(expected, ct);

    public Stream OpenReadView(ArchiveFileObservation expected, CancellationToken ct) => File.OpenReadView(expected, ct);

    public void ReviewMetadata(ArchiveFileObservation expected, CancellationToken ct) => File.ReviewMetadata(expected, ct);

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try { File.Dispose(); }
        finally { owner?.Dispose(); }
    }
}
