using LanteZo.Core.Resources;

namespace LanteZo.Core.Metadata;

/// <summary>The single plain-text row we paint on a downloaded file.</summary>
public sealed record OriginMark(string Text, string Detail);
