using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Archives.Unix;

/// <summary>
/// A retained archive recovery journal reopened through its held folder. The journal file is held
/// open read-write, and before each write the journal rechecks that its name still leads to the
/// same single-link regular file.
/// </summary>
internal sealed class UnixArchiveRecoveryJournal : IDisposable
{
    /// <summary>128 MiB.</summary>
    private const long MaxJournalBytes = 134217728L;
    private readonly UnixArchiveDirectory parent;
    private readonly SafeFileHandle handle;
    private readonly string leaf;
    private readonly FileIdentity identity;
    private bool disposed;

    internal JobJournal Journal { get; }

    private UnixArchiveRecoveryJournal(string path, string? expectedSha256, CancellationToken ct)
    {
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("An absolute recovery journal is required.");
        var full = Path.GetFullPath(path);
        parent = UnixArchiveDirectory.Open(Path.GetDirectoryName(full)
            ?? throw new ArgumentException("An absolute recovery journal is required."));
        leaf = Path.GetFileName(full);
        try
        {
            lock (parent.Gate)
            {
                UnixArchiveNative.Leaf(leaf);
                parent.VerifyNamespace();
                handle = UnixArchiveNative.Child(parent.Handle, leaf, write: true);
                try
                {
                    // The identity is captured right after opening, so every later review compares
                    // the name in the folder with this same object.
                    identity = UnixFiles.Stat(handle)?.Identity ?? throw UnixArchiveNative.Unavailable();
                    Review();
                    var stream = new FileStream(handle, FileAccess.ReadWrite, 65536, false);
                    try
                    {
                        // With no expected hash, the current contents are hashed and accepted.
                        Journal = JobJournal.ReopenArchiveRecovery(full, stream,
                            expectedSha256 ?? JobJournal.HashArchiveRecovery(stream, MaxJournalBytes, ct), Review, ct);
                    }
                    catch { stream.Dispose(); throw; }
                }
                catch { handle.Dispose(); throw; }
            }
        }
        catch { parent.Dispose(); throw; }
    }

    internal static UnixArchiveRecoveryJournal Open(string path, string expectedSha256, CancellationToken ct)
        => new(path, expectedSha256, ct);

    internal static UnixArchiveRecoveryJournal OpenCurrent(string path, CancellationToken ct)
        => new(path, null, ct);

    private void Review()
    {
        lock (parent.Gate)
        {
            parent.VerifyNamespace();
            parent.RequireName(leaf, identity);
            if (UnixFiles.Stat(handle) is not { IsRegular: true, LinkCount: 1 } status || status.Identity != identity
                || status.Size > MaxJournalBytes)
                throw new IOException("The retained recovery journal is no longer the reviewed single-link regular object.");
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try { Journal.Dispose(); }
        finally { try { handle.Dispose(); } finally { parent.Dispose(); } }
    }
}
