/*
 * Builds a captured selection from a native source tree, counts the members it cannot take, and
 * later turns the captured members into a container transform plan or removes the captured
 * sources. CaptureCore creates the instance, records any CAB edit descriptor, then walks the
 * resolved roots. On any failure it disposes the partial result, which also disposes the source.
 * Exclude keeps per-reason counts, marks each affected ancestor once, and keeps at most 128 named
 * samples. CreatePlan, CapturedNode and RemoveCaptured depend on the member and node state filled
 * during capture. Dispose releases the inputs and then the source, and runs only once.
 */
using System.Buffers;

namespace LanteZo.Core.Archives;

/// <summary>
/// Traverses a native source tree incrementally while maintaining the virtual member ledger.
/// Unrepresentable and unsupported members are accounted exclusions instead of native failures.
/// </summary>
internal sealed partial class ArchiveCapturedSelection : IDisposable
{
    internal const int MaximumDepth = 256;
    /// <summary>
    /// Exclude stops recording samples at this count but keeps counting every exclusion.
    /// </summary>
    internal const int MaximumExclusionSamples = 128;

    /// <summary>
    /// Null when the source does not expose a selection specification.
    /// </summary>
    internal IReadOnlyList<ArchiveSelectionSource>? SourceSpecification =>
        (source as IArchiveSelectionSpecification)?.Sources;

    internal ArchiveCapturedInputs Inputs { get; } = new();
    internal IReadOnlyList<string> Roots { get; private set; } = [];
    internal IReadOnlyList<ArchiveCapturedMember> Members { get; private set; } = [];
    internal IReadOnlyList<ArchiveSelectionExclusion> ExclusionSamples { get; private set; } = [];
    private readonly List<ArchiveCapturedMember> members = new();
    private readonly Dictionary<int, ArchiveSelectionNode> nodes = new();
    private readonly HashSet<ArchiveSelectionNode> excludedAncestors = new();
    private readonly List<ArchiveSelectionExclusion> samples = new();
    /// <summary>
    /// One counter per exclusion reason, indexed by the reason's integer value, so only values 0
    /// through 2 fit.
    /// </summary>
    private readonly int[] exclusionCounts = new int[3];
    private readonly IArchiveSelectionTree source;
    /// <summary>
    /// Zero until Dispose atomically sets it to 1; other members read it with Volatile.Read before
    /// using captured state.
    /// </summary>
    private int disposed;

    /// <summary>
    /// Sums all reasons, so it keeps growing after the sample list is full.
    /// </summary>
    internal int ExcludedCount => exclusionCounts.Sum();

    private const string EmptySelectionKey = "LanteZo.ArchiveEmptySelection";

    /// <summary>
    /// Returns null when the exception's Data has no entry under the key or the entry is not an
    /// int.
    /// </summary>
    internal static int? EmptySelection(Exception error) =>
        error.Data[EmptySelectionKey] as int?;

    internal bool CanRemoveSources =>
        source is IArchiveSelectionRemoval { CanRemoveSources: true };

    internal bool RemovesThroughAsideName =>
        source is IArchiveSelectionRemoval { RemovesThroughAsideName: true };

    internal int Excluded(ArchiveSelectionExclusionReason reason) => exclusionCounts[(int)reason];

    private ArchiveCapturedSelection(IArchiveSelectionTree source) { this.source = source; }

    /// <summary>
    /// The string roots are converted inside a lambda, so validation failures happen within
    /// CaptureCore's try block and the new instance and source are still disposed.
    /// </summary>
    internal static ArchiveCapturedSelection Capture(IArchiveSelectionTree source, IReadOnlyList<string> selectedRoots, CancellationToken ct) =>
        CaptureCore(source, () => LegacyRoots(selectedRoots), ct, null);

    internal static ArchiveCapturedSelection Capture(IArchiveSelectionTree source,
        IReadOnlyList<ArchiveSelectionRoot> selectedRoots, CancellationToken ct,
        Action<string>? visiting = null, ArchiveCabEditDescriptor? cabEdit = null) =>
        CaptureCore(source, () => selectedRoots, ct, visiting, cabEdit);

    private static ArchiveCapturedSelection CaptureCore(IArchiveSelectionTree source,
        Func<IReadOnlyList<ArchiveSelectionRoot>> roots, CancellationToken ct,
        Action<string>? visiting = null, ArchiveCabEditDescriptor? cabEdit = null)
    {
        // Checked before construction, so a null source throws with nothing to dispose.
        ArgumentNullException.ThrowIfNull(source);
        var result = new ArchiveCapturedSelection(source);
        try
        {
            // Capture any CAB replacement before native review starts so assessment and every
            // retained-handle reobservation receive the planned size/fingerprint snapshot.
            result.Inputs.SetCabEditDescriptor(cabEdit);
            // The roots delegate runs here, inside the try, so a root-list failure takes the same
            // cleanup path as a walk failure.
            result.Walk(roots(), ct, visiting);
            return result;
        }
        catch
        {
            // Disposing the partial result also disposes the source, so the caller no longer owns
            // the source after a failed capture; the bare throw keeps the original stack.
            result.Dispose();
            throw;
        }
    }

    private static IReadOnlyList<ArchiveSelectionRoot> LegacyRoots(IReadOnlyList<string> roots)
    {
        ArgumentNullException.ThrowIfNull(roots);
        // Accepts between 1 and 100,000 roots; an empty list is rejected rather than captured as
        // an empty selection.
        if (roots.Count is <= 0 or > 100_000) throw Invalid();
        var result = new ArchiveSelectionRoot[roots.Count];
        var names = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < result.Length; index++)
        {
            var leaf = roots[index];
            RequireLeaf(leaf);
            // Duplicates are compared ordinally, so "a" and "A" are both accepted.
            if (!names.Add(leaf)) throw Invalid();
            // Selectors are one-based positions, and each leaf doubles as its member name; for
            // ["a","b"] this yields (1,"a","a") and (2,"b","b").
            result[index] = new ArchiveSelectionRoot(index + 1, leaf, leaf);
        }
        return result;
    }

    internal ArchiveSelectionNode CapturedNode(int id)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        // An id that was never captured is treated as an invalid request, not a missing key.
        return nodes.TryGetValue(id, out var value) ? value : throw Invalid();
    }

    /// <summary>
    /// True only when some exclusion beneath this node marked it as an excluded ancestor.
    /// </summary>
    internal bool HasExcludedDescendants(int id) => excludedAncestors.Contains(CapturedNode(id));

    /// <summary>
    /// Deletes only selected leaves and whole directories confirmed empty by the native provider.
    /// </summary>
    internal void RemoveCaptured(int id, CancellationToken ct, string? asideLeaf = null)
    {
        ct.ThrowIfCancellationRequested();
        var node = CapturedNode(id);
        // Both the interface and a true CanRemoveSources flag are required; otherwise nothing is
        // touched and publication is reported unavailable.
        if (source is not IArchiveSelectionRemoval { CanRemoveSources: true } removal)
            throw new ArchiveWriteException(
                ArchiveWriteReason.PublicationUnavailable,
                "Native removal is unavailable for these captured sources.");
        // Files and directories are each removed against the observation recorded for the same id
        // during capture; any other kind is rejected.
        if (node.Entry.Kind == ArchiveSelectionKind.File)
            removal.RemoveFile(node, Inputs.Bindings[id].Reviewed, ct, asideLeaf);
        else if (node.Entry.Kind == ArchiveSelectionKind.Directory)
            removal.RemoveDirectory(node, Inputs.Directories[id].Reviewed, ct);
        else throw Invalid();
    }

    private void Exclude(string name, ArchiveSelectionExclusionReason reason, int selector,
        ArchiveSelectionNode? parent = null)
    {
        // Checked arithmetic makes a counter overflow throw instead of wrapping.
        exclusionCounts[(int)reason] = checked(exclusionCounts[(int)reason] + 1);
        // The aggregate exclusion ledger needs no object per excluded descendant. A linked source
        // may name the same unreviewable ancestor for exponentially many selector paths.
        for (var ancestor = parent; ancestor is not null; ancestor = ancestor.Parent)
        {
            // The marked set is closed upward, because every earlier walk continued to the root or
            // to an already marked node. The first marked ancestor therefore ends the walk, and
            // repeated paths cost nothing extra.
            if (excludedAncestors.Contains(ancestor)) break;
            // Charges a fixed amount to the selection budget for each newly marked ancestor.
            Inputs.RetainSelection(0L, 64L);
            excludedAncestors.Add(ancestor);
        }
        // Once 128 samples exist, later exclusions are counted but not named.
        if (samples.Count == MaximumExclusionSamples) return;
        // The charge scales with the name; a 10-character name retains 10 and 148.
        Inputs.RetainSelection(name.Length, checked(128L + 2L * name.Length));
        samples.Add(new ArchiveSelectionExclusion(name, reason, selector));
    }

    /// <summary>
    /// Joins the destination's original members with a complete caller edit set and caller-chosen
    /// display names. Edited mappings are explicit; unmapped names retain their byte-identical
    /// Unicode code units.
    /// </summary>
    internal ArchiveContainerTransformPlan CreatePlan(ArchiveWriteProfile profile,
        ArchiveAssessment original, IReadOnlyList<ArchiveTransformEdit> edits,
        bool acceptExclusions, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        ct.ThrowIfCancellationRequested();
        // Any exclusion blocks planning unless the caller explicitly accepts it.
        if (ExcludedCount != 0 && !acceptExclusions)
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                "Review and accept the excluded source items before creating this archive.");

        // Select and budget every input before released-entry names may be materialized.
        var capturedMembers = new ArchiveTransformAddition[members.Count];
        // Every member is converted before Inputs.CreatePlan runs, so each addition is charged
        // before any released-entry name is materialized.
        for (var index = 0; index < capturedMembers.Length; index++)
        {
            ct.ThrowIfCancellationRequested();
            var member = members[index];
            // Directories go through Inputs.DirectoryAddition with their id; other member types
            // are built directly from name, type and id.
            capturedMembers[index] = member.Type == ArchiveMemberType.Directory
                ? Inputs.DirectoryAddition(member.Name, member.Id)
                : new ArchiveTransformAddition(member.Name, member.Type, member.Id);
        }
        return Inputs.CreatePlan(profile, original, edits, capturedMembers, ct);
    }

    /// <summary>
    /// Only an InvalidRequest rejection means the name is unrepresentable; write exceptions with
    /// any other reason propagate to the caller.
    /// </summary>
    private static bool Representable(string name)
    {
        try { ArchiveWritePolicy.ValidateName(name, ArchiveMemberType.File); return true; }
        catch (ArchiveWriteException error) when (error.Reason == ArchiveWriteReason.InvalidRequest) { return false; }
    }

    private static void RequireLeaf(string leaf)
    {
        // Rejects null or empty leaves, leaves over 32,000 characters, "." and "..", and any leaf
        // containing '/' or a NUL character.
        if (string.IsNullOrEmpty(leaf) || leaf.Length > 32_000 || leaf is "." or ".." || leaf.Contains('/') || leaf.Contains('\0'))
            throw Invalid();
    }

    internal static ArchiveWriteException Changed() => new(
        ArchiveWriteReason.SourceChanged, "The selected source tree changed during capture or review.");

    private static ArchiveWriteException Invalid() => new(
        ArchiveWriteReason.InvalidRequest, "The captured archive selection is invalid.");

    public void Dispose()
    {
        // Only the first call proceeds. The finally block disposes the source even when disposing
        // the inputs throws.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        try { Inputs.Dispose(); } finally { source.Dispose(); }
    }
}
