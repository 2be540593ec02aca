using System.Security.Cryptography;

namespace LanteZo.Core.Archives;

/// <summary>The length, last write time and SHA-256 of the archive a change was reviewed against.</summary>
public sealed record ArchiveBaseline(long Length, long LastWriteUtcTicks, string Sha256Hex)
{
    /// <summary>
    /// Rereads the archive at path, refusing an EFS-protected one, and tells whether it still has
    /// this length, last write time and content. The checkpoint runs between reads, so a
    /// cancelled job stops the reread.
    /// </summary>
    internal bool MatchesForMutation(string path, Action checkpoint, string refusal)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        using var stream = new ArchiveMutationReadStream(path, refusal);
        if (stream.Length != Length || File.GetLastWriteTimeUtc(path).Ticks != LastWriteUtcTicks) return false;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        long total = 0;
        int read;
        while ((read = stream.Read(buffer)) != 0)
        {
            checkpoint();
            total += read;
            if (total > Length) return false;
            hash.AppendData(buffer, 0, read);
        }
        stream.RequireClear();
        return total == Length && File.GetLastWriteTimeUtc(path).Ticks == LastWriteUtcTicks
            && string.Equals(Convert.ToHexString(hash.GetHashAndReset()), Sha256Hex, StringComparison.OrdinalIgnoreCase);
    }
}
