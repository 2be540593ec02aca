/*
 * Builds and checks a plan for rewriting a 7z archive from an optional assessed source, its
 * reviewed edits, new additions and the captured inputs that supply their content. CreateCore
 * first rejects an unsupported profile, source or encryption mode. It then charges every estimate
 * to one ArchiveWriteBudget and resolves each edit and addition through the local Reserve, which
 * marks inputs as used. The local Add numbers each planned member by name and type. Leftover
 * inputs or captured directories, a namespace clash, or features that cannot be encoded end the
 * build with an ArchiveWriteException.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.ObjectModel;

namespace LanteZo.Core.Archives;

/// <summary>A no-trust-in-worker typed 7z transform plan. Unknown headers, compression and password mode fail.</summary>
public sealed class ArchiveSevenZipTransformPlan : ArchiveContainerTransformPlan
{
    /// <summary>
    /// Digest given to additions that have no input, whose length is always recorded as 0.
    /// </summary>
    private const string EmptySha256 = "E3B0C44298FC1C149AFBF4C8996FB92427AE41E4649B934CA495991B7852B855";
    public override ArchiveAssessment Source { get; }
    public override IReadOnlyDictionary<int, ArchiveTransformInput> Inputs { get; }
    public override IReadOnlyList<ArchiveTransformEdit> Edits { get; }
    public override IReadOnlyList<ArchiveTransformAddition> Additions { get; }
    public override ArchiveWriteManifest Expected { get; }
    public IReadOnlyList<ArchiveSevenZipPlannedMember> Members { get; }
    internal override ArchiveCapturedInputCost CaptureCost { get; }
    internal override ArchiveCapturedInputs CaptureOwner { get; }
    internal override IReadOnlyDictionary<int, ArchiveCapturedDirectory> Directories { get; }
    internal long RetainedHeapBytes { get; }

    private ArchiveSevenZipTransformPlan(
        ArchiveAssessment source, Dictionary<int, ArchiveTransformInput> inputs, ArchiveTransformEdit[] edits,
        ArchiveTransformAddition[] additions, List<ArchiveSevenZipPlannedMember> members, ArchiveWriteManifest expected,
        ArchiveCapturedInputCost captureCost, ArchiveCapturedInputs captureOwner, long retainedHeapBytes)
    {
        // Callers' collections are wrapped in read-only views, so the plan exposes no mutable
        // state.
        Source = source; Inputs = new ReadOnlyDictionary<int, ArchiveTransformInput>(inputs); Edits = Array.AsReadOnly(edits);
        Additions = Array.AsReadOnly(additions); Members = members.AsReadOnly(); Expected = expected; CaptureCost = captureCost;
        // With no capture owner, Directories falls back to NoDirectories, so it is never null.
        CaptureOwner = captureOwner; Directories = captureOwner?.Directories ?? NoDirectories; RetainedHeapBytes = retainedHeapBytes;
    }

    /// <summary>
    /// Public entry: no capture cost, owner or directory merges, so any captured directory in an
    /// addition fails with Changed.
    /// </summary>
    public static ArchiveSevenZipTransformPlan Create(ArchiveWriteProfile profile, ArchiveAssessment source,
        IReadOnlyList<ArchiveTransformInput> inputs, IReadOnlyList<ArchiveTransformEdit> edits,
        IReadOnlyList<ArchiveTransformAddition> additions, CancellationToken ct, long retainedHeapBytes = 0)
        => CreateCore(profile, source, inputs, edits, additions, retainedHeapBytes, default, null, ct);
    /// <summary>
    /// Internal entry for captured inputs; the owner's directories must all be consumed by merges
    /// or additions.
    /// </summary>
    internal static ArchiveSevenZipTransformPlan CreateCaptured(ArchiveWriteProfile profile, ArchiveAssessment source, IReadOnlyList<ArchiveTransformInput> inputs,
        IReadOnlyList<ArchiveTransformEdit> edits, IReadOnlyList<ArchiveTransformAddition> additions, ArchiveCapturedInputCost captureCost, CancellationToken ct,
        ArchiveCapturedInputs owner = null, IReadOnlyList<ArchiveCapturedDirectoryMerge> directoryMerges = null, long retainedHeapBytes = 0)
        => CreateCore(profile, source, inputs, edits, additions, retainedHeapBytes, captureCost, owner, ct, directoryMerges);

    private static ArchiveSevenZipTransformPlan CreateCore(ArchiveWriteProfile profile, ArchiveAssessment source, IReadOnlyList<ArchiveTransformInput> inputs,
        IReadOnlyList<ArchiveTransformEdit> edits, IReadOnlyList<ArchiveTransformAddition> additions, long retainedHeapBytes,
        ArchiveCapturedInputCost captureCost, ArchiveCapturedInputs captureOwner, CancellationToken ct,
        IReadOnlyList<ArchiveCapturedDirectoryMerge> directoryMerges = null)
    {
        ArgumentNullException.ThrowIfNull(profile); ArgumentNullException.ThrowIfNull(inputs); ArgumentNullException.ThrowIfNull(edits); ArgumentNullException.ThrowIfNull(additions);
        ct.ThrowIfCancellationRequested();
        // The profile must be version 2 of the 7z format and, with a source, equal to the profile
        // the source was assessed under.
        if (profile.Version != 2 || profile.Format != ArchiveWriteFormat.SevenZip ||
            (source is not null && source.Manifest.Profile != profile))
            throw Unsupported();
        if (inputs.Count > 100000 || edits.Count > 100000 || additions.Count > 100000)
            throw ArchiveWriteBudget.Limit();
        if (source is not null)
        {
            ArchiveAssessmentWire.Validate(new(profile, source.SourceLength, source.SourceSha256));
            // The catalog must have been built from exactly the bytes whose hash was assessed;
            // otherwise member keys may not match the file.
            if (source.CatalogRevision != source.SourceSha256) throw Changed();
        }
        else if (edits.Count != 0) throw Changed();
        var sourceFeatures = source is null ? null : ArchiveSevenZipFeatures.Decode(source.Manifest.Features);
        if (source is not null) ArchiveSevenZipEncoding.ValidateFeatures(source.Manifest.Members, sourceFeatures);
        var graph = sourceFeatures?.HeaderGraph;
        if (graph is not null) ArchiveSevenZipEncoding.ValidateHeader(graph);
        var budget = new ArchiveWriteBudget(); budget.AddMetadata(0, retainedHeapBytes); budget.RetainCapturedInputs(captureCost);
        // Fixed per-request estimates: 10 inputs, 2 edits and 3 additions charge 2560 + 256 + 288
        // = 3104 bytes.
        budget.AddMetadata(0, checked(256L * inputs.Count + 128L * edits.Count + 96L * additions.Count));
        // Starts from the source's logical size, so the later input loop limits source plus every
        // captured input together.
        var captured = new Dictionary<int, ArchiveTransformInput>(inputs.Count); long requested = source?.Manifest.LogicalBytes ?? 0;
        foreach (var input in inputs)
        {
            ct.ThrowIfCancellationRequested();
            // Input ids must be unique and non-null; a duplicate id fails as Invalid.
            if (input is null || !captured.TryAdd(input.Id, input)) throw ArchiveManifestMember.Invalid();
            ArchiveWriteBudget.Reserve(requested, input.Length); requested += input.Length;
        }
        var existingMembers = source?.Manifest.Members ?? [];
        var existingKeys = new HashSet<ArchiveMemberKey>(); var encryptedMetadata = false;
        foreach (var member in existingMembers)
        {
            ct.ThrowIfCancellationRequested();
            budget.AddNameChars(member.Name.Length);
            budget.AddMetadata(ArchiveWritePolicy.Utf8.GetByteCount(member.Name) + member.Metadata.Length + 64,
                checked(4L * member.Name.Length + 6L * member.Metadata.Length + 1024));
            // Metadata also rejects any source member whose decoded form cannot be kept.
            encryptedMetadata |= Metadata(member).Graph?.Encrypted == true;
            existingKeys.Add(new(source.CatalogRevision, member.Name, member.Type, member.Occurrence));
        }
        if (source is not null)
        {
            // Hidden names require EncryptedMetadata mode; otherwise any encrypted member graph
            // requires Data, and none requires None. The profile must match exactly.
            var expected = sourceFeatures.HiddenNames ? ArchiveEncryptionMode.EncryptedMetadata :
                encryptedMetadata ? ArchiveEncryptionMode.Data : ArchiveEncryptionMode.None;
            if (profile.Encryption.Mode != expected) throw Unsupported();
            // A source whose own namespace is invalid cannot be reproduced, so that InvalidRequest
            // is turned into Unsupported.
            try { Namespace(existingMembers.Select(m => (m, false)), ct); }
            catch (ArchiveWriteException ex) when (ex.Reason == ArchiveWriteReason.InvalidRequest) { throw Unsupported(); }
        }
        var editByKey = new Dictionary<ArchiveMemberKey, ArchiveTransformEdit>(); var plannedEdits = new ArchiveTransformEdit[edits.Count];
        var used = new HashSet<int>(); var usedDirectories = new HashSet<int>();
        // Reset so that the second count charges only inputs actually referenced by edits and
        // additions.
        requested = source?.Manifest.LogicalBytes ?? 0;
        foreach (var edit in edits)
        {
            ct.ThrowIfCancellationRequested();
            if (edit is null) throw ArchiveManifestMember.Invalid();
            // Each edit must name a key built from this source revision, and each key may be
            // edited only once.
            if (!existingKeys.Contains(edit.Key) || !editByKey.TryAdd(edit.Key, edit)) throw Changed();
            if (edit.InputId is { } editInput) Reserve(editInput);
            // Because the array length equals edits.Count, the index reduces to editByKey.Count -
            // 1, storing edits in their given order.
            plannedEdits[plannedEdits.Length - edits.Count + (editByKey.Count - 1)] = edit;
        }
        usedDirectories.UnionWith(ArchiveCapturedDirectoryMerge.Review(directoryMerges, captureOwner, source, existingKeys, editByKey, budget, ct));
        var members = new List<ArchiveSevenZipPlannedMember>(); var rows = new List<(ArchiveManifestMember Member, string SourceName)>();
        var occurrences = new Dictionary<(string Name, ArchiveMemberType Type), int>();
        for (var i = 0; i < existingMembers.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var member = existingMembers[i]; editByKey.TryGetValue(new(source.CatalogRevision, member.Name, member.Type, member.Occurrence), out var edit);
            // Deleted members produce no planned member, and their occurrence numbers are
            // reassigned by Add.
            if (edit?.Kind == ArchiveChangeKind.Delete) continue;
            var name = edit?.NewName ?? member.Name; var input = edit?.InputId is { } id ? captured[id] : null;
            // A replaced payload keeps type, attributes and times but gets payload metadata sized
            // for the new input.
            var metadata = Metadata(member); if (input is not null) metadata = new(metadata.Type, metadata.Attributes, metadata.CreatedFileTime, metadata.AccessedFileTime, metadata.ModifiedFileTime,
                ArchiveSevenZipEncoding.Payload(profile, input.Length));
            // Source index is kept only when the original content is reused; a replaced member
            // instead carries its input id.
            Add(name, member.Type, input?.Length ?? member.Length, input?.Sha256 ?? member.Sha256, metadata.Encode(), input is null ? i : null, input?.Id, member.Name);
        }
        var plannedAdditions = new ArchiveTransformAddition[additions.Count];
        for (var i = 0; i < additions.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var addition = additions[i] ?? throw ArchiveManifestMember.Invalid();
            if (addition.CapturedDirectory is { } capturedDirectory)
            {
                // A captured directory must belong to this owner and be the very instance
                // registered under its id. Its addition metadata must equal the reviewed time and
                // mode; any difference means it changed.
                if (captureOwner is null || !ReferenceEquals(capturedDirectory.Owner, captureOwner) ||
                    !captureOwner.Directories.TryGetValue(capturedDirectory.Id, out var authority) ||
                    !ReferenceEquals(capturedDirectory, authority) ||
                    addition.DirectoryMetadata != new ArchiveTransformDirectoryMetadata(
                        capturedDirectory.Reviewed.Modified, capturedDirectory.Reviewed.Mode)) throw Changed();
                usedDirectories.Add(capturedDirectory.Id);
            }
            var input = addition.InputId is { } id ? Reserve(id) : null;
            // Mode and modified time come from the input when present, else from the addition's
            // directory metadata.
            var metadata = ArchiveSevenZipEncoding.Captured(addition.Type, input?.Length ?? 0, input?.Mode ?? addition.DirectoryMetadata.Mode,
                input?.ModifiedTimestamp ?? addition.DirectoryMetadata.Modified, profile);
            Add(addition.Name, addition.Type, input?.Length ?? 0, input?.Sha256 ?? EmptySha256, metadata.Encode(), null, input?.Id, null);
            plannedAdditions[i] = addition;
        }
        // Every captured input and every owned captured directory must be consumed by some edit,
        // merge or addition; leftovers fail as Invalid.
        if (used.Count != captured.Count || usedDirectories.Count != (captureOwner?.Directories.Count ?? 0)) throw ArchiveManifestMember.Invalid();
        // Checks the final names against the source, using each row's original name to relate
        // renamed members.
        ArchiveNamespaceReview.Validate(existingMembers, rows, budget, ct);
        var eventual = ArchiveSevenZipEncoding.Features(profile, members.Select(m => m.Expected).ToArray(), sourceFeatures);
        ArchiveSevenZipEncoding.ValidateFeatures(members.Select(m => m.Expected).ToArray(), eventual);
        // Data mode needs at least one encrypted payload; an archive of only empty files or
        // folders has none.
        if (profile.Encryption.Mode == ArchiveEncryptionMode.Data &&
            !members.Any(m => Metadata(m.Expected).Graph?.Encrypted == true))
            throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature, "Payload password protection requires nonempty file data. Use hidden names for an archive containing only empty files or folders.");
        // Charges 4 bytes per encoded feature byte plus 16 per member before the plan is returned.
        var features = eventual.Encode(); budget.AddMetadata(0, checked(features.Length * 4L + members.Count * 16L));
        return new(source, captured, plannedEdits, plannedAdditions, members, new(profile, members.Select(m => m.Expected).ToArray(), features), captureCost, captureOwner,
            budget.RetainedHeapBytes);

        void Add(string name, ArchiveMemberType type, long length, string digest, byte[] metadata, int? sourceIndex, int? inputId, string originalName)
        {
            // Every member counts once, and so do its logical bytes and name characters, before it
            // is built.
            budget.AddMember(); budget.AddLogicalBytes(length); budget.AddNameChars(name.Length);
            budget.AddMetadata(ArchiveWritePolicy.Utf8.GetByteCount(name) + metadata.Length + 64, checked(name.Length * 4L + metadata.Length * 8L + 1024));
            // Occurrence counts repeats of the same name and type: the first "a.txt" file gets 0,
            // the second 1.
            var key = (name, type); var occurrence = occurrences.GetValueOrDefault(key); occurrences[key] = occurrence + 1;
            // The decode is called only for its validation; its result is discarded.
            var member = new ArchiveManifestMember(name, type, occurrence, length, digest, metadata); Metadata(member);
            members.Add(new(member, sourceIndex, inputId)); rows.Add((member, originalName));
        }
        ArchiveTransformInput Reserve(int id)
        {
            // An unknown id fails as Invalid. Success adds the length to the running total and
            // marks the id used.
            if (!captured.TryGetValue(id, out var input)) throw ArchiveManifestMember.Invalid();
            ArchiveWriteBudget.Reserve(requested, input.Length); requested += input.Length; used.Add(id); return input;
        }
    }

    private static ArchiveSevenZipMetadata Metadata(ArchiveManifestMember member)
    {
        var metadata = ArchiveSevenZipMetadata.Decode(member.Metadata);
        // Rejects a type mismatch, a nonempty member without a coder graph, and an encrypted graph
        // with neither a folder nor a member CRC.
        if (metadata.Type != member.Type || member.Length > 0 && metadata.Graph is null ||
            metadata.Graph is { Encrypted: true, FolderCrcPresent: false, MemberCrcPresent: false }) throw Unsupported();
        return metadata;
    }
    private static void Namespace(IEnumerable<(ArchiveManifestMember Member, bool Targeted)> members, CancellationToken ct)
    {
        var names = new Dictionary<string, (ArchiveMemberType Type, bool Targeted)>(StringComparer.Ordinal); var files = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (member, targeted) in members)
        {
            ct.ThrowIfCancellationRequested();
            // Directory names are compared without trailing slashes, so "a/" and "a" name the same
            // path.
            var path = member.Type == ArchiveMemberType.Directory ? member.Name.TrimEnd('/') : member.Name;
            // A repeated path is tolerated only when both entries are untargeted and of the same
            // type.
            if (names.TryGetValue(path, out var previous) && (targeted || previous.Targeted || previous.Type != member.Type)) throw ArchiveManifestMember.Invalid();
            names[path] = (member.Type, targeted);
            if (member.Type == ArchiveMemberType.File) files.Add(path);
        }
        var paths = names.Keys.ToArray(); Array.Sort(paths, StringComparer.Ordinal);
        // A file may not be the parent of any other member.
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            // Any path starting with "a/" sorts at or after "a/", so the insertion point is the
            // only candidate. With paths ["a", "a/b"], file "a" finds index 1, "a/b" matches, and
            // the check throws.
            var prefix = file + "/"; var index = Array.BinarySearch(paths, prefix, StringComparer.Ordinal); if (index < 0) index = ~index;
            if (index < paths.Length && paths[index].StartsWith(prefix, StringComparison.Ordinal)) throw ArchiveManifestMember.Invalid();
        }
    }
    private static ArchiveWriteException Unsupported() => new(ArchiveWriteReason.UnsupportedFeature, "The complete 7z source metadata, encoded header or password mode cannot be preserved by this operation.");
    private static ArchiveWriteException Changed() => new(ArchiveWriteReason.SourceChanged, "The exact reviewed 7z member occurrence is no longer available.");
}
