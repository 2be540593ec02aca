using System.IO.Compression;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Archives;

/// <summary>
/// The committed intent of one archive job: the archive, the baseline it was reviewed against, the
/// changes, and the write profile. A plan without a profile is the legacy ZIP route.
/// </summary>
public sealed record ArchivePlan(
    string ArchivePath,
    ArchiveBaseline? Baseline,
    IReadOnlyList<ArchiveChange> Changes,
    CompressionLevel CompressionLevel,
    bool Standalone,
    ArchiveWriteProfile? Profile)
{
    /// <summary>The plan replaces the existing payload of a standalone compressed file as a whole, not members.</summary>
    public bool ReplaceExisting => Standalone;
    /// <summary>The reviewed native archive a changed plan must still find in place.</summary>
    internal ArchiveFileObservation? NativeBaseline { get; init; }
    /// <summary>The manifest digest of the assessment the changes were reviewed over.</summary>
    public string? ReviewedManifestDigest { get; init; }
    /// <summary>Removes the added local sources once the archive is published and verified.</summary>
    public bool MoveSources { get; init; }
    /// <summary>What adding a name the archive already holds does; null when no addition asks.</summary>
    public ArchiveAddConflictPolicy? AddConflictPolicy { get; init; }
    /// <summary>The reviewed local roots, keyed by full path, that the job compares before reading them.</summary>
    public IReadOnlyDictionary<string, SourcePathReview>? ExpectedSourceRoots { get; init; }
    /// <summary>The retained edit copy that supplies this plan's only input, if it was made by an edit commit.</summary>
    internal IArchiveOwnedEditInput? EditInput { get; init; }
    /// <summary>A commit prepared for the legacy ZIP route, which keeps that route even where the worker covers ZIP.</summary>
    public bool LegacyEditCommit { get; init; }
    /// <summary>The planned CAB member replacement the selection is captured for.</summary>
    internal ArchiveCabEditDescriptor? CabEdit { get; init; }
}
