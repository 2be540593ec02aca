using LanteZo.Core.Resources;

namespace LanteZo.Core.Metadata;

/// <summary>The target Windows stored in a shortcut, and the text we reveal.</summary>
public sealed record LinkTargetText(string Target, string Detail);
