using LanteZo.Core.Resources;

namespace LanteZo.Core.Inspect;

/// <summary>Whether Windows can be asked about a cabinet's signature, and if not, why.</summary>
internal enum CabTrustSituation
{
    /// <summary>The Windows verification helper was asked.</summary>
    Asked,
    NotWindows,
    NotALocalFile,
    NoVerifier,
}

/// <summary>How the Windows verification helper answered.</summary>
public enum SignatureTrustOutcome
{
    Unavailable,
    Verified,
    TimedOut,
    NotLocal,
    NotACabinet,
    FileChanged,
}

/// <summary>
/// The helper's answer: the outcome, and for a Verified one the WinVerifyTrust codes of the
/// embedded signature and of the catalog check (0 accepts; null when no catalog was checked).
/// </summary>
public readonly record struct SignatureTrustResult(SignatureTrustOutcome Outcome, int Embedded, int? Catalog);

/// <summary>Asks the platform whether it trusts a cabinet's signature, bound to the held file.</summary>
public interface ISignatureTrustVerifier
{
    /// <summary>Holds the original file for a check; null with the outcome when it cannot be held.</summary>
    ICabTrustLease? TryAcquire(FileContentSource original, CancellationToken ct, out SignatureTrustOutcome outcome);
}

/// <summary>One held file whose signature the platform checks against the digest LanteZo read.</summary>
public interface ICabTrustLease : IDisposable
{
    SignatureTrustResult Verify(ReadOnlyMemory<byte> messageDigest, CancellationToken ct);
}

/// <summary>The inspectors of file contents, and the trust verifier the host provides.</summary>
public static class Inspectors
{
    /// <summary>Set by a host that can ask the platform about signatures (Windows); null elsewhere.</summary>
    public static ISignatureTrustVerifier? TrustVerifier { get; set; }

    /// <summary>The report of the first inspector that recognizes the content, or a plain one.</summary>
    public static InspectionReport Inspect(IContentSource source, CancellationToken ct)
        => CabInspector.Inspect(source, ct)
           ?? new InspectionReport("Unrecognized format",
               [new InspectionSection("File", [("Size", source.Length.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " bytes")])],
               []);
}

/// <summary>Reads ranges of a content source in full, up to its end.</summary>
internal sealed class ContentReader(IContentSource source)
{
    /// <summary>Up to count bytes from offset; fewer only where the content ends.</summary>
    internal byte[] Read(long offset, int count)
    {
        var buffer = new byte[count];
        var done = 0;
        while (done < count)
        {
            var read = source.Read(offset + done, buffer.AsSpan(done));
            if (read <= 0) break;
            done += read;
        }
        return done == count ? buffer : buffer[..done];
    }
}
