using LanteZo.Core.Analysis;

namespace LanteZo.App.Services;

/// <summary>
/// A primary retention/protection source. The volume identity is only a selection guard:
/// the existing link or temporary artifact ID remains the comparison authority.
/// </summary>
internal sealed record AnalysisPrimaryReadItem(RootBinding Root, AnalysisPrimaryContentTarget Target,
    string RelativePath);
