namespace LanteZo.Core.Analysis;

/// <summary>
/// An open view of one object's primary content, bound to the identity and version it was
/// verified against. It is closed on its device's worker (AnalysisIo.ReleaseContentAsync).
/// </summary>
public interface IAnalysisBoundContent : IDisposable
{
}
