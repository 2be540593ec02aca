using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;

namespace LanteZo.Transfers;

/// <summary>One reviewed root of a local copy or move: where it is read from and where it lands.</summary>
public sealed record LocalCopyMapping(string Source, string Destination, bool DestinationExists, bool MergesDirectory);

/// <summary>
/// The answer to one preparation of a <see cref="LocalCopyDraft"/>: the resolved destination, each
/// root's mapping and the reviewed source identities the job is bound to, or the problem that refuses it.
/// </summary>
public sealed class LocalCopyReview
{
    internal LocalCopyReview(LocalCopyDraft draft, int revision, LocalCopyInput input, int rootCount, string? problem,
        LocalCopyDestination? target = null, IReadOnlyList<LocalCopyMapping>? mappings = null,
        IReadOnlyDictionary<ItemRef, SourcePathReview>? sources = null)
    {
        // Null mappings become an empty list, so every count below reads zero.
        Draft = draft;
        Revision = revision;
        Input = input;
        RootCount = rootCount;
        Problem = problem;
        Target = target;
        Mappings = mappings ?? Array.Empty<LocalCopyMapping>();
        Sources = sources;
    }

    internal LocalCopyDraft Draft { get; }
    internal LocalCopyDestination? Target { get; }
    internal IReadOnlyList<LocalCopyMapping> Mappings { get; }

    /// <summary>The roots the job takes, with their reviewed evidence; skipped links are not among them.</summary>
    internal IReadOnlyDictionary<ItemRef, SourcePathReview>? Sources { get; }

    public int Revision { get; }
    public LocalCopyInput Input { get; }
    public int RootCount { get; }
    public string? Problem { get; }

    /// <summary>The destination folder the roots go into.</summary>
    public Location Destination => Target?.Location
        ?? throw new InvalidOperationException("This review has no prepared destination.");

    /// <summary>The one root's new name in <see cref="Destination"/>; null when roots keep their names.</summary>
    public string? NewName => Target?.NewName;

    /// <summary>Whether the destination folder does not exist yet and the job creates it.</summary>
    public bool CreatesFolder => Target?.Evidence.CreatesDirectory == true;

    /// <summary>The nearest existing folder above a destination the job creates.</summary>
    public string ExistingAncestor => Target?.Evidence.ExistingAncestor
        ?? throw new InvalidOperationException("This review has no prepared destination.");

    public int ExistingTargetCount => Mappings.Count(mapping => mapping.DestinationExists);

    /// <summary>The zero-based index of the first root whose target exists; -1 when none does.</summary>
    public int FirstExistingTarget
    {
        get
        {
            for (var i = 0; i < Mappings.Count; i++)
                if (Mappings[i].DestinationExists) return i;
            return -1;
        }
    }

    /// <summary>Relative folders under the destination that the job creates.</summary>
    public int NewRelativeFolderCount { get; init; }

    /// <summary>Relative folders under the destination that already exist and are used as they are.</summary>
    public int ExistingRelativeFolderCount { get; init; }

    /// <summary>Link roots left at their source.</summary>
    public int SkippedLinkCount { get; init; }

    /// <summary>Roots this account cannot read, and the first of them.</summary>
    public int UnreadableCount { get; init; }
    public string? FirstUnreadable { get; init; }

    /// <summary>Ready once a destination and source evidence exist, no problem was recorded and some root goes.</summary>
    public bool IsPrepared => Target is not null && Sources is { Count: > 0 } && Problem is null;
}
