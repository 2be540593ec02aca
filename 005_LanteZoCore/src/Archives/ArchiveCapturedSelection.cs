/*
 * Declares the records that carry roots, captured members and exclusions. It also declares the
 * tree contract that capture walks and the optional removal contract used to delete captured
 * sources. A tree inspects roots, enumerates directories, and captures files and directories into
 * shared inputs by id. Removal is a separate interface, so a source can support capture without
 * supporting deletion.
 */
using System.Buffers;

namespace LanteZo.Core.Archives;

/// <summary>Raw-observation contradictions are distinct from supported exclusions.</summary>
internal sealed record ArchiveSelectionExclusion(string MemberName, ArchiveSelectionExclusionReason Reason, int RootSelector = 0);

/// <summary>
/// Selector is one-based; ExpectedKind stays null when no kind is required.
/// </summary>
internal sealed record ArchiveSelectionRoot(
    int Selector,
    string Leaf,
    string MemberName,
    ArchiveSelectionKind? ExpectedKind = null);

internal sealed record ArchiveCapturedMember(string Name, ArchiveMemberType Type, int Id, int RootSelector);

internal interface IArchiveSelectionTree : IDisposable
{
    ArchiveSelectionEntry InspectRoot(string leaf, CancellationToken ct);
    /// <summary>
    /// The default overload ignores the selector and expected kind and inspects by leaf only.
    /// </summary>
    ArchiveSelectionEntry InspectRoot(ArchiveSelectionRoot root, CancellationToken ct) =>
        InspectRoot(root.Leaf, ct);

    void Enumerate(ArchiveSelectionNode directory, Action<ArchiveSelectionEntry> visit, CancellationToken ct);

    void CaptureFile(ArchiveCapturedInputs inputs, int id, ArchiveSelectionNode file, CancellationToken ct);
    void CaptureDirectory(ArchiveCapturedInputs inputs, int id, ArchiveSelectionNode directory, CancellationToken ct);
    void ReviewDestination(string path, string identity,
        IReadOnlySet<string> selectedDirectories, CancellationToken ct);
}

internal interface IArchiveSelectionRemoval
{
    /// <summary>A requested move is unavailable when this is false, leaving sources untouched.</summary>
    bool CanRemoveSources { get; }

    /// <summary>
    /// Defaults to false, so implementers get plain removal unless they opt in.
    /// </summary>
    bool RemovesThroughAsideName => false;

    /// <summary>
    /// <paramref name="asideLeaf"/> is present only when
    /// <see cref="RemovesThroughAsideName"/> is true.
    /// </summary>
    void RemoveFile(ArchiveSelectionNode node, ArchiveFileObservation expected,
        CancellationToken ct, string? asideLeaf = null);
    /// <summary>
    /// Receives the directory observation reviewed for the same id at capture time.
    /// </summary>
    void RemoveDirectory(ArchiveSelectionNode node, ArchiveDirectoryObservation expected,
        CancellationToken ct);
}
