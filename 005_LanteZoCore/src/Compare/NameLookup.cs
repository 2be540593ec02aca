/*
 * Holds the result of looking up one name, with static helpers that build the not-found and failed
 * results.
 */
namespace LanteZo.Core.Compare;

public readonly record struct NameLookup(NameLookupOutcome Outcome)
{
    public string? FileId { get; init; }
    public bool IsDirectory { get; init; }
    public bool IsLink { get; init; }
    /// <summary>
    /// Size is -1 unless the code creating the lookup sets it.
    /// </summary>
    public long Size { get; init; } = -1;
    public long ModifiedTicks { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// A Failed outcome also counts as resolving; only NotFound gives false.
    /// </summary>
    public bool Resolves => Outcome != NameLookupOutcome.NotFound;
    public static NameLookup NotFound => new(NameLookupOutcome.NotFound);
    public static NameLookup Failure(string error) => new(NameLookupOutcome.Failed) { Error = error };
}
