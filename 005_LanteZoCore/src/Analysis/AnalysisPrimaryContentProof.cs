using System.Security.Cryptography;

namespace LanteZo.Core.Analysis;

/// <summary>
/// A proof of the exact contents this target used.
/// </summary>
internal sealed record AnalysisPrimaryContentProof(
    ulong PathId,
    string Sha256,
    long BytesRead,
    DateTimeOffset ObservedUtc,
    AnalysisContentEvidenceKind Kind)
{
    /// <summary>
    /// Reads the bound content to its end and digests it. The read must yield exactly the length
    /// the target was captured with, and the object must still be the bound version afterwards;
    /// otherwise the source changed and no proof is made.
    /// </summary>
    internal static AnalysisPrimaryContentProof Read(AnalysisPrimaryContentTarget target,
        IAnalysisBoundContent content, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(content);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long total = 0;
        for (int read; (read = content.Read(buffer, cancellation)) > 0;)
        {
            cancellation.ThrowIfCancellationRequested();
            total += read;
            // More bytes than captured means the file grew since the target was bound.
            if (total > target.Bytes) throw new AnalysisSourceChangedException();
            hash.AppendData(buffer, 0, read);
        }
        if (total != target.Bytes) throw new AnalysisSourceChangedException();
        content.RequireUnchanged();
        return new(target.PathId, Convert.ToHexStringLower(hash.GetHashAndReset()), total,
            DateTimeOffset.UtcNow, AnalysisContentEvidenceKind.Full);
    }
}
