/*
 * Wraps the holder stream in a lease, so the spool and every acquired lease share that stream.
 */
using LanteZo.Core.FileSystem;
using System.IO;

namespace LanteZo.Core.Archives;

/// <summary>
/// Owns a spooled copy and the retained handle that holds it.
/// </summary>
public sealed class ArchiveSpool : IDisposable
{
    private readonly ArchiveSourceLease _source;

    public ArchiveSpool(string path, FileStream holder)
        : this(path, holder, null)
    {
    }

    public DateTime Used { get; set; } = DateTime.UtcNow;

    internal ArchiveSpool(
        string path, FileStream holder, OutputEfsObservation.Receipt? origin)
    {
        _source = new ArchiveSourceLease(path, holder, origin);
        Holder = holder;
    }

    public string Path => _source.Path;
    public FileStream Holder { get; }
    /// <summary>
    /// Each acquired lease keeps the holder open after the spool is disposed; this throws
    /// ObjectDisposedException if the spool is already disposed.
    /// </summary>
    public ArchiveSourceLease Acquire() => _source.Retain();
    public void Dispose() => _source.Dispose();
}
