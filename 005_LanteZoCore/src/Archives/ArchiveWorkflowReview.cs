/*
 * Checks a proposed archive write against the reviewed source catalog and the captured inputs. It
 * expands exact and recursive folder edits into one change per physical member, and detects name
 * collisions between incoming additions and surviving members. It charges the metadata it keeps to
 * a write budget. Prepare builds an immutable review holding counts and samples the caller must
 * accept. CreatePlan or CreateSelectedPlan then turns that snapshot into a container plan,
 * refusing when a required acceptance or cabinet consent is missing. CabFacts runs the same plan
 * path with cabinet consents pre-approved so the facts can be reported first.
 */
using LanteZo.Core.Diagnostics;
namespace LanteZo.Core.Archives;

/// <summary>
/// Instances come only from Prepare; the arrays below are the resolved snapshot that later plan
/// creation reuses.
/// </summary>
internal sealed class ArchiveWorkflowReview
{
    private readonly ArchiveCapturedInputs captured;
    private readonly ArchiveWriteProfile profile;
    private readonly ArchiveAssessment? source;
    private readonly ArchiveTransformEdit[] edits;
    /// <summary>
    /// For each incoming file whose name collides with surviving members: one Replace edit for the
    /// first member of the group, and Delete edits for the rest.
    /// </summary>
    private readonly ArchiveTransformEdit[] replacements;
    private readonly ArchiveTransformAddition[] additions;
    /// <summary>
    /// Paths of the recursive folder changes, used by CabFactsCore to trace directories that
    /// disappear.
    /// </summary>
    private readonly string[] namedFolders;
    private readonly ArchiveCapturedDirectoryMerge[] merges;
    /// <summary>
    /// Budget growth caused by this review alone, after captured input costs and source member
    /// metadata are subtracted in Prepare.
    /// </summary>
    private readonly long retainedHeapBytes;
    internal int ReplacementNames { get; }
    internal int ReplacedOccurrences { get; }
    /// <summary>
    /// Replaced names whose existing group held more than one member.
    /// </summary>
    internal int DuplicateReplacementNames { get; }
    /// <summary>
    /// Additions dropped for file/folder type conflicts in skip mode; CreatePlan refuses while this
    /// is nonzero.
    /// </summary>
    internal int MandatorySkippedNames { get; }
    internal IReadOnlyList<string> MandatorySkipSamples { get; }
    internal int MergedDirectories => merges.Length;
    internal int ExcludedCount { get; }
    /// <summary>
    /// Count of accepted new additions whose timestamps lose sub-100 ns detail in 7z; zero for
    /// other formats.
    /// </summary>
    internal int InputTimePrecisionChanges { get; }
    internal IReadOnlyList<string> ReplacementSamples { get; }

    private ArchiveWorkflowReview(
        ArchiveCapturedInputs captured, ArchiveWriteProfile profile, ArchiveAssessment? source,
        ArchiveTransformEdit[] edits, ArchiveTransformEdit[] replacements, ArchiveTransformAddition[] additions,
        ArchiveCapturedDirectoryMerge[] merges, string[] namedFolders, int conflicts, int occurrences,
        int excluded, int precisionChanges, string[] samples, long retainedHeapBytes,
        int duplicateNames = 0, int mandatorySkippedNames = 0, string[]? mandatorySkipSamples = null)
    {
        this.captured = captured; this.profile = profile; this.source = source;
        this.edits = edits; this.replacements = replacements; this.additions = additions; this.merges = merges; this.namedFolders = namedFolders; ReplacementNames = conflicts;
        ReplacedOccurrences = occurrences; ExcludedCount = excluded; InputTimePrecisionChanges = precisionChanges;
        ReplacementSamples = Array.AsReadOnly(samples); this.retainedHeapBytes = retainedHeapBytes;
        DuplicateReplacementNames = duplicateNames;
        MandatorySkippedNames = mandatorySkippedNames;
        // A null sample array becomes an empty list, so the property is never null.
        MandatorySkipSamples = Array.AsReadOnly(mandatorySkipSamples ?? Array.Empty<string>());
    }

    /// <summary>
    /// Resolves edits and additions against the source catalog. Exact edits come first, then folder
    /// scopes, then the final name map, then incoming additions. A missing or altered catalog entry
    /// throws SourceChanged, and a conflicting request throws InvalidRequest.
    /// </summary>
    internal static ArchiveWorkflowReview Prepare(ArchiveWriteProfile profile, ArchiveAssessment? source,
        ArchiveCapturedInputs captured, IReadOnlyList<ArchiveTransformEdit> memberEdits,
        IReadOnlyList<ArchiveFolderChange> folderEdits, IReadOnlyList<ArchiveTransformAddition> incoming,
        int excludedCount, CancellationToken ct, long operationHeapBytes = 0, bool allowSkippedTypeConflicts = false)
    {
        ArgumentNullException.ThrowIfNull(profile); ArgumentNullException.ThrowIfNull(captured);
        ArgumentNullException.ThrowIfNull(memberEdits); ArgumentNullException.ThrowIfNull(folderEdits); ArgumentNullException.ThrowIfNull(incoming);
        ct.ThrowIfCancellationRequested();
        // Negative sizes and collections over 100000 items are rejected as budget limits before
        // any work.
        if (operationHeapBytes < 0 || excludedCount < 0 || excludedCount > 100000
            || memberEdits.Count > 100000 || folderEdits.Count > 100000
            || incoming.Count > 100000) throw ArchiveWriteBudget.Limit();
        // A verified fact no longer contains payload bytes or broad adapter objects. Its plan is accepted only
        // when it describes the identical member catalog; fresh plans have no source instead.
        if (source != null && (source.Manifest.Profile != profile || source.CatalogRevision != source.SourceSha256)) throw Changed();
        // Member and folder edits refer to catalog keys, so a fresh plan without a source cannot
        // carry them.
        if (source == null && (memberEdits.Count != 0 || folderEdits.Count != 0)) throw Changed();
        // A cabinet operation that only adds directories, with no edits, would write nothing. It
        // is refused with a user message and a refusal id.
        if (profile.Format == ArchiveWriteFormat.Cab && incoming.Count != 0
            && !incoming.Any(addition => addition.Type == ArchiveMemberType.File)
            && memberEdits.Count == 0 && folderEdits.Count == 0)
        {
            var folderOnly = Invalid("Only folders without files were selected, and a cabinet stores files only. Nothing was packed.");
            folderOnly.Data["LanteZo.ArchiveUserMessage"] = "Only folders without files were selected, and a cabinet stores files only. Nothing was packed.";
            folderOnly.Data["LanteZo.CabRefusalId"] = "CAB-OP-09";
            AppLog.Warn("CAB operation refused: CAB-OP-09");
            throw folderOnly;
        }
        var members = source?.Manifest.Members ?? Array.Empty<ArchiveManifestMember>();
        var costs = captured.Cost;
        // The budget starts with the captured input costs; these are subtracted again when the
        // retained figure is stored.
        var budget = new ArchiveWriteBudget(); budget.RetainCapturedInputs(costs);
        // The caller's reviewed source layout and edit collections remain live while this locked analysis builds
        // indexes. Charge that source- and edit-proportional residency before cloning it, not only logical names.
        budget.AddMetadata(0, operationHeapBytes);
        // Fixed estimate per item, e.g. 10 members, 2 edits, no folders and 1 addition: 4096 +
        // 5120 + 512 + 768 = 10496 bytes.
        budget.AddMetadata(0, checked(4096 + 512L * members.Count + 256L * memberEdits.Count
            + 256L * folderEdits.Count + 768L * incoming.Count));
        long metadataBytes = source?.Manifest.Features.Length ?? 0;
        budget.AddMetadata(0, metadataBytes);
        foreach (var member in members)
        {
            ct.ThrowIfCancellationRequested();
            // Metadata bytes plus two bytes per name character plus 512, e.g. 100 bytes of
            // metadata with the name "a/b.txt": 100 + 14 + 512 = 626. The sum is kept so it can be
            // excluded from retainedHeapBytes.
            var memberMetadata = checked(member.Metadata.Length + 2L * member.Name.Length + 512);
            budget.AddMetadata(0, memberMetadata); metadataBytes = checked(metadataBytes + memberMetadata);
        }
        var edits = memberEdits.ToArray(); var folders = folderEdits.ToArray(); var added = incoming.ToArray();
        // Keys combine catalog revision, name, type and occurrence; a repeated key means the
        // catalog is inconsistent.
        var current = new Dictionary<ArchiveMemberKey, ArchiveManifestMember>();
        var ordered = new (string Name, ArchiveMemberKey Key)[members.Count];
        for (var index = 0; index < members.Count; index++)
        {
            ct.ThrowIfCancellationRequested();
            var member = members[index];
            // members is empty when source is null, so this loop runs only with a source.
            var key = new ArchiveMemberKey(source!.CatalogRevision, member.Name, member.Type, member.Occurrence);
            if (!current.TryAdd(key, member)) throw Changed();
            ordered[index] = (member.Name, key);
        }
        // Preserve the editor's sorted physical order and make every scope lookup logarithmic.
        Array.Sort(ordered, static (left, right) => StringComparer.Ordinal.Compare(left.Name, right.Name));
        var changes = new Dictionary<ArchiveMemberKey, ArchiveTransformEdit>();
        // Records one change per physical member and caps the total at 100000. Reserved changes
        // skip the charge because folder renames were already charged by their caller.
        void Change(ArchiveTransformEdit edit, bool reserved = false)
        {
            if (changes.Count >= 100000) throw ArchiveWriteBudget.Limit();
            if (!changes.TryAdd(edit.Key, edit)) throw Invalid("Overlapping archive selections target the same physical member more than once.");
            if (!reserved) budget.AddMetadata(0, checked(256 + (edit.NewName?.Length ?? 0) * 2L));
        }
        // Binary search for the first index whose name is ordinally not less than the given name.
        int LowerBound(string name)
        {
            int low = 0, high = ordered.Length;
            while (low < high)
            {
                var midpoint = low + (high - low) / 2;
                if (StringComparer.Ordinal.Compare(ordered[midpoint].Name, name) < 0) low = midpoint + 1; else high = midpoint;
            }
            return low;
        }
        foreach (var edit in edits)
        {
            ct.ThrowIfCancellationRequested();
            // An exact edit must name a key that is still in the reviewed catalog.
            if (edit == null || !current.ContainsKey(edit.Key)) throw Changed();
            Change(edit);
        }
        foreach (var folder in folders)
        {
            ct.ThrowIfCancellationRequested();
            if (folder == null || folder.CatalogRevision != source?.CatalogRevision) throw Changed();
            budget.AddMetadata(0, checked(2L * (folder.Path.Length + 1)));
            // Scan from the folder path forward, collecting the path itself and everything under
            // "path/".
            int matches = 0; var prefix = folder.Path + "/";
            for (var index = LowerBound(folder.Path); index < ordered.Length; index++)
            {
                ct.ThrowIfCancellationRequested();
                var (name, key) = ordered[index];
                // Names that are neither the path nor under it end the scan, with one exception.
                if (name != folder.Path && !name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    // Names such as "dir-old" or "dir.txt" sort after "dir" but before "dir/",
                    // because '-' and '.' order below '/', so they are skipped. "dir0" sorts after
                    // "dir/" and ends the scan.
                    if (StringComparer.Ordinal.Compare(name, prefix) < 0) continue;
                    break;
                }
                // Only a directory can be the root of a recursive scope.
                if (name == folder.Path && key.Type != ArchiveMemberType.Directory) throw Invalid("A file cannot be selected as a recursive archive folder.");
                string? renamed = null;
                if (folder.Kind == ArchiveChangeKind.Rename)
                {
                    // Replace the old prefix, e.g. Path "dir", NewPath "docs", member "dir/a.txt":
                    // 4 + 9 - 3 = 10 characters, giving "docs/a.txt". Results over 32000
                    // characters are refused.
                    var length = checked(folder.NewPath.Length + name.Length - folder.Path.Length);
                    if (length > 32000) throw ArchiveWriteBudget.Limit();
                    budget.AddNameChars(length); budget.AddMetadata(0, checked(256 + length * 4));
                    renamed = folder.NewPath + name[folder.Path.Length..];
                }
                // Overlap with an exact edit or another folder throws inside Change.
                Change(new ArchiveTransformEdit(folder.Kind, key, renamed), folder.Kind == ArchiveChangeKind.Rename); matches++;
            }
            // A folder scope that matches no member no longer describes the catalog.
            if (matches == 0) throw Changed();
        }
        // Post-edit name of every surviving member, mapped to its keys. Directory names lose their
        // trailing slash, so "dir/" and "dir" share a group. Duplicate occurrences share a group
        // too.
        var final = new Dictionary<string, List<ArchiveMemberKey>>(StringComparer.Ordinal);
        foreach (var member in members)
        {
            ct.ThrowIfCancellationRequested();
            var key = new ArchiveMemberKey(source!.CatalogRevision, member.Name, member.Type, member.Occurrence);
            changes.TryGetValue(key, out var change);
            if (change?.Kind == ArchiveChangeKind.Delete) continue;
            var name = change?.NewName ?? member.Name;
            if (member.Type == ArchiveMemberType.Directory) { budget.AddMetadata(0, checked(name.Length * 2L)); name = name.TrimEnd('/'); }
            if (!final.TryGetValue(name, out var group)) final[name] = group = new List<ArchiveMemberKey>();
            group.Add(key);
        }
        var accepted = new List<ArchiveTransformAddition>();
        var replacements = new List<ArchiveTransformEdit>();
        var merges = new List<ArchiveCapturedDirectoryMerge>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        var samples = new List<string>();
        var skippedSamples = new List<string>();
        int skippedNames = 0, duplicateNames = 0;
        // The sorted final names allow prefix lookups for files that would shadow existing folder
        // contents.
        if (allowSkippedTypeConflicts) budget.AddMetadata(0, checked(final.Count * 16L));
        var ordinalFiles = allowSkippedTypeConflicts
            ? final.Keys.Order(StringComparer.Ordinal).ToArray() : Array.Empty<string>();
        int replacementNames = 0, replacementOccurrences = 0;
        foreach (var addition in added)
        {
            ct.ThrowIfCancellationRequested();
            if (addition == null) throw Invalid("An archive addition is missing.");
            // File additions must reference an input bound in this capture.
            if (addition.Type == ArchiveMemberType.File && !captured.Bindings.ContainsKey(addition.InputId!.Value)) throw Invalid("An archive addition must use a sealed captured input.");
            var directory = addition.CapturedDirectory;
            // Directory additions must come from this exact captured selection, compared by
            // reference.
            if (directory != null && !ReferenceEquals(directory.Owner, captured)) throw Invalid("The incoming directory belongs to a different captured selection.");
            if (addition.Type == ArchiveMemberType.Directory) budget.AddMetadata(0, checked(addition.Name.Length * 2L));
            var key = addition.Type == ArchiveMemberType.Directory ? addition.Name.TrimEnd('/') : addition.Name;
            // Incoming names must be unique once directory slashes are trimmed.
            if (!names.Add(key)) throw Invalid("Two incoming archive members have the same name.");
            var hasExisting = final.TryGetValue(key, out var existing);
            // In skip mode a type conflict is counted and sampled (up to 128) instead of thrown.
            // It arises when the same name has another type, when a file would sit where existing
            // names live below it, or when an ancestor path is an existing file.
            if (allowSkippedTypeConflicts)
            {
                var ordinalConflict = hasExisting && existing!.Any(candidate => candidate.Type != addition.Type);
                if (!ordinalConflict && addition.Type == ArchiveMemberType.File)
                {
                    var prefix = key + "/"; budget.AddNameChars(prefix.Length);
                    // The complement gives the insertion point. If the next name starts with
                    // "key/", existing entries live under the file's name, e.g. adding the file
                    // "docs" while "docs/a.txt" survives.
                    int index = Array.BinarySearch(ordinalFiles, prefix, StringComparer.Ordinal);
                    if (index < 0) index = ~index;
                    ordinalConflict = index < ordinalFiles.Length
                        && ordinalFiles[index].StartsWith(prefix, StringComparison.Ordinal);
                }
                // Walks each ancestor, e.g. key "a/b/c" checks "a" and then "a/b".
                for (int slash = key.IndexOf('/'); !ordinalConflict && slash >= 0;
                    slash = key.IndexOf('/', slash + 1))
                {
                    budget.AddNameChars(slash);
                    ordinalConflict = final.TryGetValue(key[..slash], out var ancestor)
                        && ancestor.Any(candidate => candidate.Type == ArchiveMemberType.File);
                }
                if (ordinalConflict)
                {
                    skippedNames++;
                    if (skippedSamples.Count < 128) skippedSamples.Add(key);
                    continue;
                }
            }
            // A name that is free after edits becomes a plain new addition.
            if (!hasExisting)
            {
                accepted.Add(addition);
                continue;
            }
            if (existing == null) throw Invalid("An existing archive group is missing.");
            if (existing.Any(candidate => candidate.Type != addition.Type)) throw Invalid("A file and a folder use the same archive name. Choose a different name.");
            // A member already changed by an edit cannot also be replaced or merged.
            if (existing.Any(changes.ContainsKey)) throw Invalid("A member cannot be edited and replaced or merged in the same reviewed operation.");
            // An incoming directory onto an existing one merges into the first key when it has a
            // staged tree; otherwise nothing is recorded.
            if (addition.Type == ArchiveMemberType.Directory)
            {
                var staged = addition.CapturedDirectory;
                if (staged != null) merges.Add(new ArchiveCapturedDirectoryMerge(staged.Id, existing[0]));
                continue;
            }
            replacementNames++; replacementOccurrences = checked(replacementOccurrences + existing.Count); if (existing.Count > 1) duplicateNames++;
            if (samples.Count < 128) samples.Add(key);
            // A group of three produces one Replace carrying the input and two Deletes;
            // replacementOccurrences grows by 3.
            for (var index = 0; index < existing.Count; index++)
                replacements.Add(index == 0 ? new ArchiveTransformEdit(ArchiveChangeKind.Replace, existing[index], null, addition.InputId) : new ArchiveTransformEdit(ArchiveChangeKind.Delete, existing[index]));
        }
        // Edits and replacements together stay within the same 100000 cap.
        if (changes.Count + replacements.Count > 100000) throw ArchiveWriteBudget.Limit();
        // Counts accepted additions whose Nanoseconds component is not a multiple of 100, taken
        // from a file's input timestamp or a directory's metadata. Replacements are not counted
        // here.
        var conversionAdditions = profile.Format == ArchiveWriteFormat.SevenZip
            ? accepted.Count(addition => (addition.Type == ArchiveMemberType.File
                ? captured.Bindings[addition.InputId!.Value].Reviewed.Input(addition.InputId.Value).ModifiedTimestamp
                : addition.DirectoryMetadata!.Modified).Nanoseconds % 100 != 0)
            : 0;
        // Folder paths are kept for vanished-directory tracing; the heap figure excludes captured
        // costs and source metadata.
        return new ArchiveWorkflowReview(captured, profile, source, changes.Values.ToArray(), replacements.ToArray(),
            accepted.ToArray(), merges.ToArray(), folders.Select(folder => folder.Path).ToArray(), replacementNames, replacementOccurrences, excludedCount,
            conversionAdditions, samples.ToArray(), budget.RetainedHeapBytes - costs.HeapBytes - metadataBytes,
            duplicateNames, skippedNames, skippedSamples.ToArray());
    }

    /// <summary>
    /// Refuses unless every counted review item was accepted. It then builds the full plan through
    /// the captured inputs and applies cabinet guards.
    /// </summary>
    internal ArchiveContainerTransformPlan CreatePlan(bool replaceExisting, bool acceptExclusions,
        CancellationToken ct, bool acceptTimestampPrecision = false, ArchiveCabConsents? cab = null)
    {
        ct.ThrowIfCancellationRequested();
        if (MandatorySkippedNames != 0) throw Invalid("Review skipped archive type conflicts before continuing.");
        if (ReplacementNames != 0 && !replaceExisting) throw Invalid("Review and accept the listed archive replacements before continuing.");
        if (ExcludedCount != 0 && !acceptExclusions) throw Invalid("Review and accept excluded source items before continuing.");
        // Do not expose a .7z API unless its documented 100 ns-precision conversion was reviewed first.
        if (InputTimePrecisionChanges != 0 && !acceptTimestampPrecision) throw Invalid("7z stores added timestamps to 100 ns precision. Review that format conversion before continuing.");
        // Plan edits list exact and folder changes first, then replacements.
        var all = new ArchiveTransformEdit[edits.Length + replacements.Length];
        edits.CopyTo(all, 0); replacements.CopyTo(all, edits.Length);
        var plan = captured.CreatePlan(profile, source, all, additions, ct, merges, retainedHeapBytes);
        // Cabinet consents are checked after building, because the facts they depend on come from
        // the plan.
        RequireCabConsents(plan, cab);
        return plan;
    }

    /// <summary>
    /// Returns null for non-cabinet formats. Refusals tagged CAB-OP- are logged and rethrown
    /// unchanged.
    /// </summary>
    internal ArchiveCabReviewFacts? CabFacts(bool selected, bool replaceExisting, CancellationToken ct)
    {
        if (profile.Format != ArchiveWriteFormat.Cab) return null;
        try { return CabFactsCore(selected, replaceExisting, ct); }
        catch (ArchiveWriteException exception) when (exception.Data["LanteZo.CabRefusalId"] is string id
            && id.StartsWith("CAB-OP-", StringComparison.Ordinal))
        {
            AppLog.Warn($"CAB operation refused: {exception.Data["LanteZo.CabRefusalId"]}");
            throw;
        }
    }

    /// <summary>
    /// Both cabinet consents are pre-approved so the guards do not block fact gathering. Returns
    /// null when the plan changes nothing.
    /// </summary>
    private ArchiveCabReviewFacts? CabFactsCore(bool selected, bool replaceExisting, CancellationToken ct)
    {
        var approved = new ArchiveCabConsents(true, true);
        ArchiveCabTransformPlan plan;
        if (selected)
        {
            using (var selection = CreateSelectedPlan(replaceExisting, acceptExclusions: true, ct, false, approved))
            {
                // The selection is disposed when this block ends; only the plan reference is kept.
                if (!selection.HasChanges) return null;
                plan = (ArchiveCabTransformPlan)selection.Plan;
            }
        }
        else
        {
            plan = (ArchiveCabTransformPlan)CreatePlan(replaceExisting, true, ct, false, approved);
            // A scanned directory tree contains directories even when the operation has no file additions or
            // staged payloads. That still needs its named folders traced through the reviewed replacement map.
            if (plan.Edits.Count == 0 && !plan.Additions.Any(addition => addition.Type == ArchiveMemberType.File)) return null;
        }
        // Compares source names with expected names for the named folders, sampling up to 128.
        var vanished = ArchiveCabTransformPlan.VanishedDirectories(
            source?.Manifest.Members.Select(member => member.Name).ToArray() ?? Array.Empty<string>(),
            plan.Expected.Members.Select(member => member.Name).ToArray(), namedFolders, 128);
        // A with-expression copies the plan facts and adds the vanished-directory results.
        return plan.Facts with { VanishedDirectories = vanished.Item1, VanishedDirectorySamples = vanished.Item2 };
    }

    /// <summary>
    /// Builds a plan on a borrowed subset of the capture. On success the view's ownership passes to
    /// the returned selection; on failure it is disposed here.
    /// </summary>
    internal ArchiveWorkflowSelection CreateSelectedPlan(bool replaceUniqueNames, bool acceptExclusions,
        CancellationToken ct, bool acceptTimestampPrecision = false, ArchiveCabConsents? cab = null)
    {
        ct.ThrowIfCancellationRequested();
        if (ExcludedCount != 0 && !acceptExclusions) throw Invalid("Review excluded source items before continuing.");
        if (InputTimePrecisionChanges != 0 && !acceptTimestampPrecision) throw Invalid("Review 7z timestamp precision before continuing.");
        // Keeps only replacements whose existing group had a single member. When
        // replaceUniqueNames is false, none are kept.
        var uniqueReplacements = replacements.GroupBy(edit => edit.Key.RawPath, StringComparer.Ordinal)
            .Where(group => replaceUniqueNames && group.Count() == 1).SelectMany(group => group).ToArray();
        var effectiveEdits = edits.Concat(uniqueReplacements).ToArray();
        // Inputs referenced by edits or additions decide which bindings the subset borrows.
        var inputs = effectiveEdits.Where(edit => edit.InputId != null).Select(edit => edit.InputId!.Value)
            .Concat(additions.Where(addition => addition.InputId != null).Select(addition => addition.InputId!.Value)).ToHashSet();
        // Staged directories come from directory additions and from merges.
        var directories = additions.Where(addition => addition.CapturedDirectory != null).Select(addition => addition.CapturedDirectory!.Id)
            .Concat(merges.Select(merge => merge.CapturedId)).ToHashSet();
        var view = captured.BorrowSubset(inputs, directories, ct);
        try
        {
            // A subset owns only its reduced staging tree, so each scoped addition must name that exact tree.
            // The original capture can contain a shared subdirectory graph and is not valid for the parent.
            var scopedAdditions = additions.Select(addition => addition.CapturedDirectory is null
                ? addition : view.DirectoryAddition(addition.Name, addition.CapturedDirectory.Id)).ToArray();
            var plan = view.CreatePlan(profile, source, effectiveEdits, scopedAdditions, ct, merges, retainedHeapBytes);
            RequireCabConsents(plan, cab);
            // Names that still need review: skipped conflicts, plus either the duplicate names
            // left out or every replacement name.
            var replaceNames = checked(MandatorySkippedNames + (replaceUniqueNames ? DuplicateReplacementNames : ReplacementNames));
            var effectiveDirectories = inputs.Concat(directories).ToHashSet();
            // Directories the cabinet plan omits are not reported as effective.
            if (plan is ArchiveCabTransformPlan cabPlan) effectiveDirectories.ExceptWith(cabPlan.OmittedDirectoryIds);
            // For cabinets only edits or file additions count as changes; other formats also count
            // directory additions and staged trees.
            return new ArchiveWorkflowSelection(view, plan, effectiveDirectories, replaceNames,
                plan is ArchiveCabTransformPlan
                    ? effectiveEdits.Length != 0 || scopedAdditions.Any(addition => addition.Type == ArchiveMemberType.File)
                    : effectiveEdits.Length != 0 || scopedAdditions.Length != 0 || directories.Count != 0);
        }
        catch { view.Dispose(); throw; }
    }
    /// <summary>
    /// Cabinet plans with omitted folders or adjusted times need the matching consent; other plans
    /// pass through.
    /// </summary>
    private static void RequireCabConsents(ArchiveContainerTransformPlan plan, ArchiveCabConsents? consent)
    {
        if (plan is not ArchiveCabTransformPlan cab) return;
        if (cab.Facts.OmittedDirectories > 0 && consent?.OmittedDirectories != true)
            throw Guard("CAB-RV-G2", "Review the folders a cabinet does not store before continuing.");
        if (cab.Facts.AdjustedTimes > 0 && consent?.AdjustedTimes != true)
            throw Guard("CAB-RV-G3", "Review the times a cabinet cannot store before continuing.");
    }
    private static ArchiveWriteException Invalid(string message) => new(ArchiveWriteReason.InvalidRequest, message);
    /// <summary>
    /// Refusal ids are stored in the exception data, where CabFacts and callers read them.
    /// </summary>
    internal static ArchiveWriteException Guard(string id, string text)
    {
        var exception = Invalid(text); exception.Data["LanteZo.CabRefusalId"] = id; return exception;
    }
    /// <summary>
    /// Used whenever a key, folder scope or catalog revision no longer matches the reviewed source.
    /// </summary>
    private static ArchiveWriteException Changed() => new(ArchiveWriteReason.SourceChanged, "An exact member or recursive folder scope no longer belongs to the reviewed archive catalog.");
}
