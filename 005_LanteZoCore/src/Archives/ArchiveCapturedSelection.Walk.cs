/*
 * Builds the captured member list for an archive from a list of selected roots. Roots are
 * processed in the order given and each one is walked depth first. A captured file or folder
 * receives the next id, counting from 1, and is registered in nodes, captured by the source and
 * appended to members. Links, other kinds of object and names that cannot be represented are only
 * recorded as exclusions and never use an id. Roots, Members and ExclusionSamples are set only
 * after every root has been walked, and Inputs is sealed last.
 */
namespace LanteZo.Core.Archives;

internal sealed partial class ArchiveCapturedSelection
{
    /// <summary>
    /// Captures every selected root and, below each selected folder, every entry in ordinal leaf
    /// order. Files and folders are captured under fresh ids; links, other objects and names the
    /// archive cannot store are counted as exclusions. The inputs are sealed at the end.
    /// </summary>
    private void Walk(IReadOnlyList<ArchiveSelectionRoot> selectedRoots, CancellationToken ct, Action<string>? visiting)
    {
        ArgumentNullException.ThrowIfNull(selectedRoots);
        // At least one root and at most 100,000 roots are accepted; an empty list throws Invalid.
        if (selectedRoots.Count is <= 0 or > 100_000) throw Invalid();
        // The source's retained cost is charged before any capture, so an oversized selection
        // fails early.
        if (source is IArchiveSelectionRetainedCost cost)
            Inputs.RetainSelection(cost.RetainedNameChars, cost.RetainedHeapBytes);
        Inputs.SetDestinationReview(source.ReviewDestination);
        // Selectors and root member names must be unique across all roots; a repeat of either
        // throws Invalid.
        var selectors = new HashSet<int>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        var rootNames = new string[selectedRoots.Count];
        // Ids are dense in visit order: a root folder A with children "b" and "C" yields A=1,
        // A/C=2 and A/b=3, because ordinal order puts uppercase before lowercase.
        var nextId = 1;
        for (var index = 0; index < rootNames.Length; index++)
        {
            ct.ThrowIfCancellationRequested();
            var root = selectedRoots[index] ?? throw Invalid();
            if (root.Selector <= 0 || !selectors.Add(root.Selector) || !names.Add(root.MemberName)) throw Invalid();
            var entry = source.InspectRoot(root, ct);
            // The root found now must keep the leaf it was selected with and, if an expected kind
            // was given, that kind as well; otherwise the selection is treated as changed.
            if (entry.Leaf != root.Leaf || root.ExpectedKind is { } expected && entry.Kind != expected) throw Changed();
            rootNames[index] = root.MemberName;
            Visit(new ArchiveSelectionNode(null, entry, root.MemberName, root.Selector));
        }
        Roots = Array.AsReadOnly(rootNames);
        Members = members.AsReadOnly();
        ExclusionSamples = samples.AsReadOnly();
        Inputs.Seal(ct);

        void Visit(ArchiveSelectionNode node)
        {
            ct.ThrowIfCancellationRequested();
            // The depth limit is checked before anything is reported or captured, so a deep tree
            // fails before its deepest entry is visited.
            if (node.Depth > MaximumDepth) throw ArchiveWriteBudget.Limit();
            visiting?.Invoke(node.MemberName);
            var kind = node.Entry.Kind;
            if (kind == ArchiveSelectionKind.Link)
            {
                Exclude(node.MemberName, ArchiveSelectionExclusionReason.Link, node.RootSelector, node.Parent);
                return;
            }
            if (kind is not (ArchiveSelectionKind.File or ArchiveSelectionKind.Directory))
            {
                Exclude(node.MemberName, ArchiveSelectionExclusionReason.Unsupported, node.RootSelector, node.Parent);
                return;
            }
            if (!Representable(node.MemberName))
            {
                Exclude(node.MemberName, ArchiveSelectionExclusionReason.UnrepresentableName, node.RootSelector, node.Parent);
                return;
            }
            // The id is taken only after every exclusion check, so excluded entries leave no gaps
            // in the id sequence.
            var id = nextId++;
            nodes.Add(id, node);
            // The member ledger keeps the name and its record.
            Inputs.RetainSelection(node.MemberName.Length, checked(128L + 2L * node.MemberName.Length));
            if (kind == ArchiveSelectionKind.File)
            {
                source.CaptureFile(Inputs, id, node, ct);
                members.Add(new ArchiveCapturedMember(node.MemberName, ArchiveMemberType.File, id, node.RootSelector));
                return;
            }
            source.CaptureDirectory(Inputs, id, node, ct);
            members.Add(new ArchiveCapturedMember(node.MemberName, ArchiveMemberType.Directory, id, node.RootSelector));
            var children = new List<ArchiveSelectionEntry>();
            source.Enumerate(node, children.Add, ct);
            // Sorting by ordinal leaf makes both the member order and the id order independent of
            // the order in which the source enumerates children.
            children.Sort(static (left, right) => StringComparer.Ordinal.Compare(left.Leaf, right.Leaf));
            foreach (var child in children)
            {
                // Every child leaf is checked before its own visit builds a member name from it.
                RequireLeaf(child.Leaf);
                Visit(new ArchiveSelectionNode(node, child, node.MemberName + "/" + child.Leaf));
            }
        }
    }
}
