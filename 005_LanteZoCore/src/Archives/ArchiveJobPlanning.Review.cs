namespace LanteZo.Core.Archives;

internal sealed partial class ArchiveJobPlanning
{
    /// <summary>
    /// Freezes the plan's local sources. Additions and replacements each name one local file or
    /// folder, which is captured under the archive name it takes; member edits name no source.
    /// Names and paths are charged against the retained name and heap budgets.
    /// </summary>
    internal ArchiveJobPlanning(ArchivePlan plan, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (plan.Profile is null || plan.Changes is null || plan.Changes.Count > 100000) throw Invalid();
        this.plan = plan;
        selectors = new Dictionary<string, int>(StringComparer.Ordinal);
        var sources = new List<ArchiveSelectionSource>();
        long names = 0, heap = 4096;
        foreach (var change in plan.Changes)
        {
            ct.ThrowIfCancellationRequested();
            if (change is null || string.IsNullOrEmpty(change.MemberPath)) throw Invalid();
            names = checked(names + change.MemberPath.Length + (change.NewMemberPath?.Length ?? 0));
            heap = checked(heap + 256 + 2L * (change.MemberPath.Length + (change.NewMemberPath?.Length ?? 0)));
            switch (change.Kind)
            {
                case ArchiveChangeKind.AddFile or ArchiveChangeKind.AddInput or ArchiveChangeKind.AddDirectory
                    or ArchiveChangeKind.Replace:
                    if (change.SourcePath is null || !Path.IsPathFullyQualified(change.SourcePath)) throw Invalid();
                    var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(change.SourcePath));
                    var kind = change.Kind == ArchiveChangeKind.AddDirectory
                        ? ArchiveSelectionKind.Directory : ArchiveSelectionKind.File;
                    var member = change.MemberPath.TrimEnd('/');
                    ArchiveWritePolicy.ValidateName(member, ArchiveMemberType.File);
                    // One local object is captured once; a second change naming it is ambiguous.
                    if (!selectors.TryAdd(full, sources.Count + 1)) throw Invalid();
                    sources.Add(new ArchiveSelectionSource(full, member, kind));
                    names = checked(names + full.Length);
                    heap = checked(heap + 128 + 2L * full.Length);
                    break;
                case ArchiveChangeKind.Delete or ArchiveChangeKind.Rename or ArchiveChangeKind.CreateDirectory:
                    // A move removes sources, so only additions may be moved.
                    if (plan.MoveSources || change.SourcePath is not null) throw Invalid();
                    if (change.Kind == ArchiveChangeKind.Rename && string.IsNullOrEmpty(change.NewMemberPath)) throw Invalid();
                    break;
                default:
                    throw Invalid();
            }
        }
        if (plan.MoveSources && plan.Changes.Any(change => change.Kind == ArchiveChangeKind.Replace)) throw Invalid();
        if (names > ArchiveWritePolicy.MaxRetainedNameChars || heap > ArchiveWritePolicy.MaxRetainedHeapBytes)
            throw ArchiveWriteBudget.Limit();
        Sources = sources.AsReadOnly();
        RetainedNameChars = names;
        RetainedHeapBytes = heap;
    }

    /// <summary>
    /// Resolves the plan against the exact source catalog and the captured selection: edits of
    /// files become member edits, edits of folders become recursive folder edits, captured
    /// additions and new empty folders become additions, and each replacement takes its captured
    /// file as input.
    /// </summary>
    internal ArchiveWorkflowReview Review(ArchiveAssessment? source, ArchiveCapturedSelection? selection,
        ArchiveCapturedInputs captured, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(captured);
        ct.ThrowIfCancellationRequested();
        if ((selection is null) != (Sources.Count == 0) || selection is not null && !ReferenceEquals(selection.Inputs, captured))
            throw Invalid();
        var groups = new Dictionary<string, NameGroup>(StringComparer.Ordinal);
        foreach (var member in source?.Manifest.Members ?? [])
        {
            ct.ThrowIfCancellationRequested();
            var name = member.Type == ArchiveMemberType.Directory ? member.Name.TrimEnd('/') : member.Name;
            Group(name).Directory |= member.Type == ArchiveMemberType.Directory;
            if (member.Type == ArchiveMemberType.File)
                Group(name).Files.Add(new ArchiveMemberKey(source!.CatalogRevision, member.Name, member.Type, member.Occurrence));
            // Every folder above a member exists in the archive's tree, listed or not.
            for (int slash = name.IndexOf('/'); slash > 0; slash = name.IndexOf('/', slash + 1))
                Group(name[..slash]).Directory = true;
        }
        // The root member each selector captured, by selector.
        var roots = new Dictionary<int, ArchiveCapturedMember>();
        foreach (var member in selection?.Members ?? [])
            if (selection!.CapturedNode(member.Id).Parent is null) roots[member.RootSelector] = member;
        var edits = new List<ArchiveTransformEdit>();
        var folders = new List<ArchiveFolderChange>();
        var additions = new List<ArchiveTransformAddition>();
        var replaced = new HashSet<int>();
        foreach (var change in plan.Changes)
        {
            ct.ThrowIfCancellationRequested();
            var path = change.MemberPath.TrimEnd('/');
            switch (change.Kind)
            {
                case ArchiveChangeKind.Delete or ArchiveChangeKind.Rename:
                    if (source is null || !groups.TryGetValue(path, out var group)) throw Changed();
                    var newName = change.NewMemberPath?.TrimEnd('/');
                    if (group.Files.Count == 0 || change.MemberPath.EndsWith('/'))
                    {
                        if (!group.Directory) throw Changed();
                        folders.Add(new ArchiveFolderChange(change.Kind, source.CatalogRevision, path, newName));
                    }
                    else edits.Add(new ArchiveTransformEdit(change.Kind, File(group, change), newName));
                    break;
                case ArchiveChangeKind.Replace:
                    if (source is null || !groups.TryGetValue(path, out var target) || target.Files.Count == 0) throw Changed();
                    var input = Root(change).Id;
                    replaced.Add(Selector(change.SourcePath!));
                    edits.Add(new ArchiveTransformEdit(ArchiveChangeKind.Replace, File(target, change), null, input));
                    break;
                case ArchiveChangeKind.CreateDirectory:
                    var now = DateTimeOffset.UtcNow;
                    additions.Add(new ArchiveTransformAddition(path, new ArchiveTransformDirectoryMetadata(
                        new ArchiveTimestamp(now.ToUnixTimeSeconds(), (int)(now.Ticks % TimeSpan.TicksPerSecond) * 100), 493)));
                    break;
            }
        }
        // Everything captured below an added root is added under its captured name.
        foreach (var member in selection?.Members ?? [])
        {
            ct.ThrowIfCancellationRequested();
            if (replaced.Contains(member.RootSelector)) continue;
            additions.Add(member.Type == ArchiveMemberType.Directory
                ? captured.DirectoryAddition(member.Name, member.Id)
                : new ArchiveTransformAddition(member.Name, ArchiveMemberType.File, member.Id));
        }
        return ArchiveWorkflowReview.Prepare(plan.Profile!, source, captured, edits, folders, additions,
            selection?.ExcludedCount ?? 0, ct, RetainedHeapBytes, allowSkippedTypeConflicts: source is not null);

        NameGroup Group(string name)
        {
            if (!groups.TryGetValue(name, out var group)) groups[name] = group = new NameGroup();
            return group;
        }

        ArchiveCapturedMember Root(ArchiveChange change) =>
            roots.TryGetValue(Selector(change.SourcePath!), out var member) && member.Type == ArchiveMemberType.File
                ? member : throw Changed();
    }

    /// <summary>The file occurrence a change names: its ordinal, or the only file of that name.</summary>
    private static ArchiveMemberKey File(NameGroup group, ArchiveChange change) => change.Ordinal is { } ordinal
        ? group.Files.SingleOrDefault(key => key.Occurrence == ordinal) ?? throw Changed()
        : group.Files.Count == 1 ? group.Files[0] : throw Invalid();
}
