namespace LanteZo.Core.Analysis;

/// <summary>
/// An open view of one object's primary content, bound to the identity and version it was
/// verified against. It is closed on its device's worker (AnalysisIo.ReleaseContentAsync).
/// </summary>
public interface IAnalysisBoundContent : IDisposable
{
    /// <summary>Reads the next bytes of the content into <paramref name="buffer"/>; 0 at its end.</summary>
    int Read(Span<byte> buffer, CancellationToken cancellation);

    /// <summary>
    /// Throws <see cref="AnalysisSourceChangedException"/> when the object no longer has the
    /// identity and version the content was bound to.
    /// </summary>
    void RequireUnchanged();
}
