namespace LanteZo.App.Services;

/// <summary>
/// The finite budget of a reviewed duplicate read plan: the strings a plan keeps for its items
/// (relative paths, identities, versions and parents) may take at most 32 MiB, the cap the
/// cached path reader of the same review uses.
/// </summary>
internal static class AnalysisDuplicateReadContract
{
    internal const long MaximumRetainedBytes = 32L * 1024 * 1024;
}
