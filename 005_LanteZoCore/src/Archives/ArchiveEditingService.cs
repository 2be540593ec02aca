/*
 * Captures a set of source files and directories from the native file system for archive editing.
 * Capture validates each requested path and groups the paths by parent directory, then opens one
 * selection tree per distinct parent. It charges every retained name and allocation against a
 * budget and hands the forest to ArchiveCapturedSelection. Afterwards the forest stands in for all
 * those trees: each root is inspected once, and later calls on any node are routed to the tree
 * that owns its root. Disposing the forest releases every opened tree.
 */
namespace LanteZo.Core.Archives;

internal sealed record ArchiveSelectionSource(string Path, string MemberName, ArchiveSelectionKind Kind);

internal sealed class ArchiveSelectionForest : IArchiveSelectionTree, IDisposable, IArchiveSelectionRetainedCost, IArchiveSelectionSpecification, IArchiveSelectionRemoval
{
    /// <summary>
    /// Cap on distinct parent directories, and so on trees held open at once; the seventeenth
    /// distinct parent fails the capture.
    /// </summary>
    internal const int MaximumParents = 16;
    /// <summary>
    /// Maps each root selector (the 1-based request index) to the tree opened for that root's
    /// parent directory.
    /// </summary>
    private readonly Dictionary<int, IArchiveSelectionTree> owners = new();
    /// <summary>
    /// Entry returned by the single permitted inspection of each root selector, used later to
    /// confirm a node descends from that inspection.
    /// </summary>
    private readonly Dictionary<int, ArchiveSelectionEntry> issued = new();
    private readonly List<IArchiveSelectionTree> trees = [];
    private bool disposed;
    public IReadOnlyList<ArchiveSelectionSource> Sources { get; private set; } = Array.Empty<ArchiveSelectionSource>();
    public long RetainedNameChars { get; private set; }
    public long RetainedHeapBytes { get; private set; }
    /// <summary>
    /// True only while not disposed, with at least one tree, and when every tree supports removal
    /// and reports it can remove sources.
    /// </summary>
    public bool CanRemoveSources => !disposed && trees.Count > 0 && trees.All(tree => tree is IArchiveSelectionRemoval { CanRemoveSources: true });
    internal static ArchiveCapturedSelection Capture(
        IReadOnlyList<ArchiveSelectionSource> requests,
        Func<string, IArchiveSelectionTree> open,
        CancellationToken ct,
        long retainedNameChars = 0,
        long retainedHeapBytes = 0,
        Action<string>? visiting = null,
        ArchiveCabEditDescriptor? cabEdit = null)
    {
        // Any exception after the forest exists falls to the catch below, which disposes the trees
        // opened so far before rethrowing.
        ArgumentNullException.ThrowIfNull(open);
        var forest = new ArchiveSelectionForest();
        try
        {
            ArgumentNullException.ThrowIfNull(requests);
            if (requests.Count is <= 0 or > 100000 || retainedNameChars < 0 || retainedHeapBytes < 0)
            {
                throw Invalid();
            }

            forest.RetainedNameChars = retainedNameChars;
            // Base charge of 4096 bytes plus 192 per request; for 10 requests and no prior cost
            // this starts the heap estimate at 6016 bytes.
            forest.RetainedHeapBytes = checked(retainedHeapBytes + 4096 + (requests.Count * 192L));
            forest.CheckBudget();
            var roots = new ArchiveSelectionRoot[requests.Count];
            var pathComparer = StringComparer.Ordinal;
            var parents = new Dictionary<string, string>(pathComparer);
            var rootParents = new string[requests.Count];
            var sources = new ArchiveSelectionSource[requests.Count];
            for (var i = 0; i < roots.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                var request = requests[i] ?? throw Invalid();
                // Only absolute paths of at most 32000 characters and the File or Directory kinds
                // are accepted.
                if (!Path.IsPathFullyQualified(request.Path) || request.Path.Length > 32000 || request.Kind is not ArchiveSelectionKind.File and not ArchiveSelectionKind.Directory)
                {
                    throw Invalid();
                }
                // Trimming the trailing separator makes a path ending in a separator yield its
                // last directory as the leaf, rather than an empty name.
                var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(request.Path));
                var parent = Path.GetDirectoryName(full);
                var leaf = Path.GetFileName(full);
                // A volume root has no parent and so is rejected, as is any path whose name part
                // comes out empty.
                if (string.IsNullOrEmpty(parent) || string.IsNullOrEmpty(leaf))
                {
                    throw Invalid();
                }
                ArchiveWritePolicy.ValidateName(request.MemberName, ArchiveMemberType.File);

                // A 20-character path adds 20 name characters and 128 + 40 = 168 heap bytes.
                forest.RetainedNameChars = checked(forest.RetainedNameChars + full.Length);
                forest.RetainedHeapBytes = checked(forest.RetainedHeapBytes + 128 + (2L * full.Length));
                forest.CheckBudget();
                // Parents are compared ordinally, so paths that differ only in case open separate
                // trees.
                if (!parents.TryGetValue(parent, out var selectedParent))
                {
                    // The limit is checked before adding, so exactly MaximumParents distinct
                    // parents are allowed.
                    if (parents.Count == MaximumParents)
                    {
                        throw new ArchiveWriteException(ArchiveWriteReason.BudgetExceeded, "The source selection exceeds the retained native parent-directory limit.");
                    }
                    // A new parent of length 10 adds 40 name characters and 4096 + 80 heap bytes,
                    // charged once however many roots share it.
                    forest.RetainedNameChars = checked(forest.RetainedNameChars + (4L * parent.Length));
                    forest.RetainedHeapBytes = checked(forest.RetainedHeapBytes + 4096 + (8L * parent.Length));
                    forest.CheckBudget();
                    parents.Add(parent, selectedParent = parent);
                }
                // The selector i + 1 is the key later used to find both the owning tree and the
                // issued entry.
                roots[i] = new ArchiveSelectionRoot(i + 1, leaf, request.MemberName, request.Kind);
                rootParents[i] = selectedParent;
                sources[i] = new ArchiveSelectionSource(full, request.MemberName, request.Kind);
            }
            forest.Sources = Array.AsReadOnly(sources);

            var trees = new Dictionary<string, IArchiveSelectionTree>(pathComparer);
            // Trees are opened in the order parents were first seen, and each tree is added to the
            // forest at once so disposal covers it if a later open fails.
            foreach (var parent in parents.Keys)
            {
                ct.ThrowIfCancellationRequested();
                var tree = open(parent) ?? throw Invalid();
                forest.trees.Add(tree);
                trees.Add(parent, tree);
            }
            for (var i = 0; i < rootParents.Length; i++)
            {
                forest.owners.Add(i + 1, trees[rootParents[i]]);
            }
            return Transfer(forest, roots, ct, visiting, cabEdit);
        }
        catch
        {
            forest.Dispose();
            throw;
        }
    }

    private static ArchiveCapturedSelection Transfer(
        ArchiveSelectionForest forest,
        ArchiveSelectionRoot[] roots,
        CancellationToken ct,
        Action<string>? visiting,
        ArchiveCabEditDescriptor? cabEdit) => ArchiveCapturedSelection.Capture(
            forest,
            roots,
            ct,
            visiting,
            cabEdit);

    /// <summary>
    /// Always rejects: the forest cannot tell which tree a bare leaf belongs to, so roots must be
    /// inspected through the overload that carries a selector.
    /// </summary>
    public ArchiveSelectionEntry InspectRoot(string leaf, CancellationToken ct) => throw Invalid();
    public ArchiveSelectionEntry InspectRoot(ArchiveSelectionRoot root, CancellationToken ct)
    {
        Live();
        ct.ThrowIfCancellationRequested();
        // Unknown selectors and a second inspection of the same root are both refused.
        if (!owners.TryGetValue(root.Selector, out var owner) || issued.ContainsKey(root.Selector))
        {
            throw Invalid();
        }
        var entry = owner.InspectRoot(root.Leaf, ct);
        // A tree answering with a different leaf name means the source changed since the request
        // was validated.
        if (entry.Leaf != root.Leaf)
        {
            throw ArchiveCapturedSelection.Changed();
        }
        issued.Add(root.Selector, entry);
        return entry;
    }
    private IArchiveSelectionTree Owner(ArchiveSelectionNode node)
    {
        Live();
        var cursor = node;
        // Walks up to the root node, giving up after 256 parent steps so that a cyclic or overly
        // deep chain fails instead of looping.
        for (var depth = 0; cursor.Parent is not null; depth++)
        {
            if (depth >= 256)
            {
                throw Invalid();
            }
            cursor = cursor.Parent;
        }
        // The node is accepted only if its root was inspected through this forest and carries the
        // very entry that inspection recorded.
        if (!owners.TryGetValue(cursor.RootSelector, out var owner) || !issued.TryGetValue(cursor.RootSelector, out var entry) || entry != cursor.Entry)
        {
            throw Invalid();
        }
        return owner;
    }
    public void Enumerate(ArchiveSelectionNode directory, Action<ArchiveSelectionEntry> visit, CancellationToken ct)
        => Owner(directory).Enumerate(directory, visit, ct);
    public void CaptureFile(ArchiveCapturedInputs inputs, int id, ArchiveSelectionNode file, CancellationToken ct)
        => Owner(file).CaptureFile(inputs, id, file, ct);
    public void CaptureDirectory(ArchiveCapturedInputs inputs, int id, ArchiveSelectionNode directory, CancellationToken ct)
        => Owner(directory).CaptureDirectory(inputs, id, directory, ct);
    public bool RemovesThroughAsideName => !disposed && trees.Count > 0 && trees.All(tree => tree is IArchiveSelectionRemoval { RemovesThroughAsideName: true });

    /// <summary>
    /// Removal is delegated to the owning tree, which must itself support removal.
    /// </summary>
    public void RemoveFile(ArchiveSelectionNode node, ArchiveFileObservation expected, CancellationToken ct, string? asideLeaf = null)
        => (Owner(node) as IArchiveSelectionRemoval ?? throw Invalid()).RemoveFile(node, expected, ct, asideLeaf);

    public void RemoveDirectory(ArchiveSelectionNode node, ArchiveDirectoryObservation expected, CancellationToken ct)
        => (Owner(node) as IArchiveSelectionRemoval ?? throw Invalid()).RemoveDirectory(node, expected, ct);
    /// <summary>
    /// Every tree reviews the destination in opening order, and the first tree that throws stops
    /// the rest.
    /// </summary>
    public void ReviewDestination(string path, string? identity, IReadOnlySet<string> selectedDirectories, CancellationToken ct)
    {
        Live();
        foreach (var tree in trees)
        {
            ct.ThrowIfCancellationRequested();
            tree.ReviewDestination(path, identity, selectedDirectories, ct);
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        // Set before releasing so a repeated call returns at once even if this one ends in an
        // exception.
        disposed = true;
        List<Exception>? exceptions = null;
        // Every tree is released even if an earlier one throws; failures are gathered and rethrown
        // together afterwards.
        foreach (var tree in trees)
        {
            try
            {
                tree.Dispose();
            }
            catch (Exception exception)
            {
                (exceptions ??= []).Add(exception);
            }
        }
        if (exceptions is not null)
        {
            throw new AggregateException("Some native source roots could not be released.", exceptions);
        }
    }
    private void Live() => ObjectDisposedException.ThrowIf(disposed, this);

    /// <summary>
    /// Limits are 67108864 retained name characters and 536870912 estimated heap bytes; exceeding
    /// either fails with the shared budget error.
    /// </summary>
    private void CheckBudget()
    {
        if (RetainedNameChars > 67108864L
            || RetainedHeapBytes > 536870912L)
        {
            throw ArchiveWriteBudget.Limit();
        }
    }

    private static ArchiveWriteException Invalid() => new(ArchiveWriteReason.InvalidRequest, "The native source-root selection is invalid.");
}
