namespace LanteZo.Core.Jobs;

/// <summary>An artifact exactly as a cleanup review observed it: its identity and length, and whether anything
/// lies beneath it (then it is no plain file and nothing is removed).</summary>
public sealed record DirectCopyCleanupObservation(string Identity, long Length, bool Descendants);
