using System.Security.Cryptography;
using LanteZo.Core.Resources;

namespace LanteZo.Remote.Sftp;

/// <summary>The revision and SHA-256 of a server file as it is now, for retained edits.</summary>
public static class RemoteEditRevision
{
    /// <summary>
    /// Reads the file at <paramref name="remotePath"/> on the server of <paramref name="folder"/>
    /// whole. A missing file gives a null revision and an empty digest; a file that changes while
    /// it is read throws. <paramref name="cooperate"/> runs between chunks.
    /// </summary>
    public static (ContentRevision? Revision, string Sha256) Read(SftpProvider provider, Location folder, string remotePath,
        CancellationToken ct, Action? cooperate)
    {
        var session = provider.SessionOf(folder, ct);
        var before = session.Stat(remotePath, ct);
        if (before is null) return (null, "");
        if (before.Kind != RemoteEntryKind.File)
            throw new IOException("The server item is no longer an ordinary file: " + remotePath);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long length = 0;
        using (var stream = session.OpenRead(remotePath, 0, ct))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = stream.Read(buffer)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                cooperate?.Invoke();
                hash.AppendData(buffer, 0, read);
                length += read;
            }
        }
        var after = session.Stat(remotePath, ct);
        if (after is null || after.Kind != RemoteEntryKind.File || after.Size != before.Size ||
            after.ModifiedUtc != before.ModifiedUtc || length != after.Size)
            throw new IOException("The server file changed while it was read. Review it again.");
        return (new ContentRevision(after.Size, after.ModifiedUtc.ToUniversalTime().Ticks, null),
            Convert.ToHexString(hash.GetHashAndReset()));
    }
}
