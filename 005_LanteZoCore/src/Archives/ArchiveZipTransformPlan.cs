/*
 * Builds an immutable plan for rewriting a ZIP archive: existing members can be kept, renamed,
 * given new content or deleted, and new files and directories can be added. CreateCaptured checks
 * the profile and the source assessment, then charges every name, metadata blob and input length
 * to one ArchiveWriteBudget. It then walks the source members in order, followed by the additions,
 * to build the expected manifest. Every captured input must end up used and every captured
 * directory merged, or the plan is refused. It also computes an upper bound on the output length,
 * which OutputBound later returns unchanged.
 */
using System.Collections.ObjectModel;

namespace LanteZo.Core.Archives;

/// <summary>
/// ZIP adapter.  It reserves the complete output model before anything can be
/// streamed.
/// </summary>
public sealed class ArchiveZipTransformPlan :
    ArchiveContainerTransformPlan
{
    /// <summary>
    /// Digest recorded for added entries that have no input, such as directories.
    /// </summary>
    private const string Empty =
        "E3B0C44298FC1C149AFBF4C8996FB92427AE41E4649B934CA495991B7852B855";

    /// <inheritdoc/>
    public override ArchiveAssessment Source { get; }
    /// <inheritdoc/>
    public override IReadOnlyDictionary<int, ArchiveTransformInput> Inputs { get; }
    /// <inheritdoc/>
    public override IReadOnlyList<ArchiveTransformEdit> Edits { get; }
    /// <inheritdoc/>
    public override IReadOnlyList<ArchiveTransformAddition> Additions { get; }
    /// <inheritdoc/>
    public override ArchiveWriteManifest Expected { get; }
    /// <summary>
    /// Budget cost of the captured inputs, already charged to the budget during CreateCaptured.
    /// </summary>
    internal override ArchiveCapturedInputCost CaptureCost { get; }
    internal override ArchiveCapturedInputs CaptureOwner { get; }
    internal override IReadOnlyDictionary<int, ArchiveCapturedDirectory> Directories { get; }
    /// <summary>
    /// Upper bound in bytes on the written archive, computed once by CreateCaptured.
    /// </summary>
    internal long OutputLengthBound { get; }

    private ArchiveZipTransformPlan(
        ArchiveAssessment? source,
        Dictionary<int, ArchiveTransformInput> inputs,
        ArchiveTransformEdit[] edits,
        ArchiveTransformAddition[] additions,
        ArchiveWriteManifest expected,
        ArchiveCapturedInputCost captureCost,
        ArchiveCapturedInputs? owner,
        long bound)
    {
        // When there is no source, Source and CaptureOwner are stored as null despite their
        // non-nullable types. Directories falls back to NoDirectories in that case.
        Source = source!;
        Inputs = new ReadOnlyDictionary<int, ArchiveTransformInput>(inputs);
        Edits = Array.AsReadOnly(edits);
        Additions = Array.AsReadOnly(additions);
        Expected = expected;
        CaptureCost = captureCost;
        CaptureOwner = owner!;
        Directories = owner?.Directories ?? NoDirectories;
        OutputLengthBound = bound;
    }

    /// <summary>Reserves metadata and workspace, then returns an immutable plan.</summary>
    public static ArchiveZipTransformPlan Create(
        ArchiveWriteProfile profile,
        ArchiveAssessment? source,
        IReadOnlyList<ArchiveTransformInput> inputs,
        IReadOnlyList<ArchiveTransformEdit> edits,
        IReadOnlyList<ArchiveTransformAddition> additions,
        CancellationToken ct = default) =>
        CreateCaptured(
            profile,
            source,
            inputs,
            edits,
            additions,
            default,
            ct);

    /// <summary>
    /// Also accepts a capture owner, directory merges and retained heap bytes so captured inputs
    /// are charged to the same budget as the plan's metadata. Each directory in captureOwner must
    /// be merged either through directoryMerges or through an addition.
    /// </summary>
    internal static ArchiveZipTransformPlan CreateCaptured(
        ArchiveWriteProfile profile,
        ArchiveAssessment? source,
        IReadOnlyList<ArchiveTransformInput> inputs,
        IReadOnlyList<ArchiveTransformEdit> edits,
        IReadOnlyList<ArchiveTransformAddition> additions,
        ArchiveCapturedInputCost captureCost,
        CancellationToken ct,
        ArchiveCapturedInputs? captureOwner = null,
        IReadOnlyList<ArchiveCapturedDirectoryMerge>? directoryMerges = null,
        long retainedHeapBytes = 0)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(edits);
        ArgumentNullException.ThrowIfNull(additions);
        ct.ThrowIfCancellationRequested();
        // Each list is capped at 100000 entries before any per-item work or allocation.
        if (inputs.Count > 100000 ||
            edits.Count > 100000 ||
            additions.Count > 100000)
            throw ArchiveWriteBudget.Limit();
        ArchiveZipFeatures.Level(profile);
        // Only unencrypted output is planned; any other encryption mode is reported as
        // unsupported.
        if (profile.Encryption.Mode != ArchiveEncryptionMode.Disabled)
            throw Unsupported();
        if (source != null)
        {
            ArgumentNullException.ThrowIfNull(source.Manifest);
            // The requested profile must equal the one the source was assessed with, and a
            // CatalogRevision that differs from SourceSha256 counts as a changed source.
            if (profile != source.Manifest.Profile) throw Unsupported();
            ArchiveAssessmentWire.Validate(
                new ArchiveAssessmentRequest(
                    profile,
                    source.SourceLength,
                    source.SourceSha256));
            if (source.CatalogRevision != source.SourceSha256) throw Changed();
            ArchiveZipFeatures.Validate(source.Manifest.Features);
        }
        else if (edits.Count != 0)
            throw Changed();

        var budget = new ArchiveWriteBudget();
        budget.AddMetadata(0, retainedHeapBytes, 0);
        budget.RetainCapturedInputs(captureCost);
        // Fixed per-item estimates: for example, 10 inputs, 2 edits and 1 addition reserve 2560 +
        // 256 + 96 = 2912 bytes.
        budget.AddMetadata(
            0,
            (long)256 * inputs.Count + (long)128 * edits.Count +
                (long)96 * additions.Count,
            0);
        var captured = new Dictionary<int, ArchiveTransformInput>(inputs.Count);
        // Each input is reserved on top of the source's logical size, so the running total starts
        // there.
        long requested = source?.Manifest.LogicalBytes ?? 0;
        foreach (var input in inputs)
        {
            ct.ThrowIfCancellationRequested();
            // A null input or a repeated Id is rejected.
            if (input == null || !captured.TryAdd(input.Id, input))
                throw ArchiveManifestMember.Invalid();
            ArchiveWriteBudget.Reserve(requested, input.Length, 68719476736L);
            requested += input.Length;
        }

        // Set of keys for every source member, tied to the catalog revision, so that edits can
        // only name occurrences that were reviewed.
        var old = new HashSet<ArchiveMemberKey>();
        // Becomes true once any kept file member has no replacement input; the whole source length
        // is then added to the output bound.
        bool old4GiB = false;
        foreach (var member in source?.Manifest.Members ??
                     Array.Empty<ArchiveManifestMember>())
        {
            ct.ThrowIfCancellationRequested();
            budget.AddNameChars(member.Name.Length);
            budget.AddMetadata(
                ArchiveWritePolicy.Utf8.GetByteCount(member.Name) +
                    member.Metadata.Length + 64,
                (long)2 * member.Name.Length + member.Metadata.Length + 640,
                0);
            ValidateMetadata(member);
            old.Add(new ArchiveMemberKey(
                source!.CatalogRevision, member.Name, member.Type, member.Occurrence));
        }
        if (source != null)
        {
            // An InvalidRequest failure from the source namespace check is reported as
            // unsupported, because the existing archive itself, not the request, is at fault.
            try { ValidateNamespace(source.Manifest.Members, ct); }
            catch (ArchiveWriteException ex) when (
                ex.Reason == ArchiveWriteReason.InvalidRequest)
            { throw Unsupported(); }
        }
        var byKey = new Dictionary<ArchiveMemberKey, ArchiveTransformEdit>();
        var edit = new ArchiveTransformEdit[edits.Count];
        var usedInputs = new HashSet<int>();
        var mergedDirectories = new HashSet<int>();
        // Reset so that the Input helper re-reserves only inputs that edits and additions actually
        // use; the first pass's running total is discarded.
        requested = source?.Manifest.LogicalBytes ?? 0;
        foreach (var item in edits)
        {
            ct.ThrowIfCancellationRequested();
            var next = item ?? throw ArchiveManifestMember.Invalid();
            // An edit must target a reviewed occurrence, and at most one edit per occurrence is
            // allowed.
            if (!old.Contains(next.Key) || !byKey.TryAdd(next.Key, next))
                throw Changed();
            ReserveName(next.Key.RawPath);
            if (next.NewName != null)
                ReserveName(next.NewName);
            if (next.InputId is int editInput)
                Input(editInput);
            // TryAdd just succeeded, so byKey.Count - 1 equals this edit's position in the list.
            edit[byKey.Count - 1] = next;
        }
        mergedDirectories.UnionWith(ArchiveCapturedDirectoryMerge.Review(
            directoryMerges,
            captureOwner,
            source,
            old,
            byKey,
            budget,
            ct));

        // Members in output order, each paired with its source name when it came from the source.
        var planned = new List<(ArchiveManifestMember Member, string? OriginalName)>();
        // Counts entries per (name, type) so repeated names get occurrences 0, 1, 2 in the order
        // they are planned.
        var occurrences = new Dictionary<(string Name, ArchiveMemberType Type), int>();
        long bound = 64 + 34;
        long compressedBound = 0;
        foreach (var member in source?.Manifest.Members ??
                     Array.Empty<ArchiveManifestMember>())
        {
            ct.ThrowIfCancellationRequested();
            byKey.TryGetValue(new ArchiveMemberKey(
                source!.CatalogRevision, member.Name, member.Type, member.Occurrence), out var item);
            if (item?.Kind == ArchiveChangeKind.Delete) continue;
            var name = item?.NewName is { } replacement
                ? Name(replacement, member.Type)
                : member.Name;
            // The id was already checked by Input in the edit loop, so this lookup cannot miss.
            var input = item?.InputId is int id ? captured[id] : null;
            // Kept file data is copied from the source, which the bound can only cover by adding
            // the full source length.
            if (input == null && member.Type == ArchiveMemberType.File)
                old4GiB = true;
            // Replaced content is bounded by DeflateBound of its new length.
            if (input != null)
                compressedBound = checked(compressedBound + DeflateBound(input.Length));
            Planned(
                name,
                member.Type,
                input?.Length ?? member.Length,
                input?.Sha256 ?? member.Sha256,
                member.Metadata,
                member.Name);
        }

        var added = new ArchiveTransformAddition[additions.Count];
        for (int index = 0; index < additions.Count; index++)
        {
            ct.ThrowIfCancellationRequested();
            var item = additions[index] ?? throw ArchiveManifestMember.Invalid();
            ReserveName(item.Name);
            if (item.CapturedDirectory is { } directory)
            {
                // A captured directory is accepted only if it is the exact object this capture
                // owner reviewed under that id, and its metadata equals the reviewed Modified and
                // Mode with no local offset.
                if (captureOwner == null ||
                    !object.ReferenceEquals(directory.Owner, captureOwner) ||
                    !captureOwner.Directories.TryGetValue(directory.Id, out var reviewed) ||
                    !object.ReferenceEquals(directory, reviewed) ||
                    item.DirectoryMetadata !=
                        new ArchiveTransformDirectoryMetadata(
                            directory.Reviewed.Modified,
                            directory.Reviewed.Mode,
                            null))
                    throw Changed();
                mergedDirectories.Add(directory.Id);
            }
            var input = item.InputId is { } id ? Input(id) : null;
            // Files take their mode, time and offset from the captured input, and directories take
            // them from the addition's DirectoryMetadata.
            var metadata = input != null
                ? ArchiveZipMetadata.ForCaptured(
                    ArchiveMemberType.File,
                    input.Mode,
                    input.ModifiedTimestamp,
                    input.LocalOffsetMinutes)
                : ArchiveZipMetadata.ForCaptured(
                    ArchiveMemberType.Directory,
                    item.DirectoryMetadata.Mode,
                    item.DirectoryMetadata.Modified,
                    item.DirectoryMetadata.LocalOffsetMinutes);
            if (input != null)
                compressedBound = checked(compressedBound + DeflateBound(input.Length));
            Planned(
                Name(item.Name, item.Type),
                item.Type,
                input?.Length ?? 0,
                input?.Sha256 ?? Empty,
                metadata.Encode());
            added[index] = item;
        }

        // Every captured input must be used by some edit or addition, and the number of merged
        // directory ids must equal the number of directories captureOwner holds.
        if (usedInputs.Count != captured.Count)
            throw ArchiveManifestMember.Invalid();
        if (mergedDirectories.Count !=
            (captureOwner?.Directories.Count ?? 0))
            throw ArchiveManifestMember.Invalid();
        // Checks the final namespace against the source members, charging the same budget.
        ArchiveNamespaceReview.Validate(
            source?.Manifest.Members ?? Array.Empty<ArchiveManifestMember>(),
            planned,
            budget,
            ct);
        // A new archive gets a fresh feature set, while a rewrite copies the source's features.
        var features = source == null
            ? ArchiveZipFeatures.Create(ReadOnlySpan<byte>.Empty)
            : source.Manifest.Features.ToArray();
        // checked makes an overflowing sum throw instead of wrapping.
        bound = checked(bound + features.Length + compressedBound +
            (old4GiB ? source!.SourceLength : 0L));
        // Plans whose estimated output exceeds this fixed ceiling are refused with the budget
        // limit error.
        if (bound > 85899345920L)
            throw ArchiveWriteBudget.Limit();
        return new ArchiveZipTransformPlan(
            source,
            captured,
            edit,
            added,
            new ArchiveWriteManifest(
                profile,
                planned.Select(p => p.Member).ToArray(),
                features),
            captureCost,
            captureOwner,
            bound);

        // Looks up an input, reserves its length on top of the running total and marks it used. An
        // input named twice is reserved twice but counted once in usedInputs.
        ArchiveTransformInput? Input(int id)
        {
            if (!captured.TryGetValue(id, out var input))
                throw ArchiveManifestMember.Invalid();
            ArchiveWriteBudget.Reserve(
                requested,
                input.Length,
                68719476736L);
            requested += input.Length;
            usedInputs.Add(id);
            return input;
        }
        // Charges a name that edits or additions mention, whether or not it becomes a planned
        // member.
        void ReserveName(string name)
        {
            budget.AddNameChars(name.Length);
            budget.AddMetadata(
                ArchiveWritePolicy.Utf8.GetByteCount(name),
                (long)2 * name.Length + 128,
                0);
        }
        // Charges the budget for one output member, gives it the next occurrence for its name and
        // type, validates its metadata, and adds its header cost to the bound.
        void Planned(
            string name,
            ArchiveMemberType type,
            long length,
            string digest,
            ReadOnlySpan<byte> metadata,
            string? originalName = null)
        {
            budget.AddMember();
            budget.AddNameChars(name.Length);
            budget.AddLogicalBytes(length);
            int bytes = ArchiveWritePolicy.Utf8.GetByteCount(name);
            budget.AddMetadata(
                bytes + metadata.Length + 64L,
                (long)2 * name.Length + metadata.Length + 640L,
                0);
            var key = (name, type);
            int occurrence = occurrences.GetValueOrDefault(key);
            occurrences[key] = occurrence + 1;
            var member = new ArchiveManifestMember(
                name,
                type,
                occurrence,
                length,
                digest,
                metadata);
            var zipMetadata = ValidateMetadata(member);
            // 30 and 46 match the fixed sizes of the ZIP local and central headers, and the name's
            // UTF-8 bytes are counted twice because both headers carry it.
            bound = checked(
                bound + 30 + 46 + 2L * bytes + 96 + 81 +
                    ArchiveWritePolicy.Utf8.GetByteCount(zipMetadata.Comment) + 24);
            planned.Add((member, originalName));
        }
    }

    /// <summary>Returns the stored name, with a trailing slash for directories.</summary>
    public static string Name(string name, ArchiveMemberType type) =>
        type == ArchiveMemberType.Directory && !name.EndsWith('/')
            ? name + "/"
            : name;

    /// <summary>
    /// Worst-case compressed size: for example, length 1000 gives 1000 + 1007 / 8 + 1024 = 1000 +
    /// 125 + 1024 = 2149.
    /// </summary>
    internal static long DeflateBound(long length) =>
        checked(length + ((length + 7) / 8) + 1024);

    /// <summary>
    /// Only checks for cancellation; the bound itself was fixed when the plan was created.
    /// </summary>
    internal static long OutputBound(
        ArchiveZipTransformPlan plan,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return plan.OutputLengthBound;
    }

    /// <summary>
    /// Decodes a member's ZIP metadata; any decode failure is reported as unsupported. A member's
    /// name must end with '/' exactly when it is a directory, and its external attributes must fit
    /// its type.
    /// </summary>
    private static ArchiveZipMetadata ValidateMetadata(ArchiveManifestMember member)
    {
        ArchiveZipMetadata metadata;
        try
        {
            metadata = ArchiveZipMetadata.Decode(member.Metadata);
        }
        catch (ArchiveWriteException)
        {
            throw Unsupported();
        }
        if ((member.Type == ArchiveMemberType.Directory) !=
            member.Name.EndsWith('/') ||
            !ArchiveZipMetadata.AttributesFit(
                metadata.ExternalAttributes,
                member.Type))
            throw Unsupported();
        // The name's UTF-8 byte length must fit in an unsigned 16-bit field.
        if (ArchiveWritePolicy.Utf8.GetByteCount(member.Name) > ushort.MaxValue)
            throw NameTooLong();
        return metadata;
    }

    /// <summary>
    /// Rejects a name used both as a file and as a directory once the trailing slash is trimmed,
    /// and any file whose name is also a path prefix of another entry. Repeated names of the same
    /// type are allowed.
    /// </summary>
    private static void ValidateNamespace(
        IReadOnlyList<ArchiveManifestMember> members,
        CancellationToken ct)
    {
        var types = new Dictionary<string, ArchiveMemberType>(StringComparer.Ordinal);
        var files = new HashSet<string>(StringComparer.Ordinal);
        foreach (var member in members)
        {
            ct.ThrowIfCancellationRequested();
            string key = member.Type == ArchiveMemberType.Directory
                ? member.Name.TrimEnd('/')
                : member.Name;
            if (types.TryGetValue(key, out var type) && type != member.Type)
                throw ArchiveManifestMember.Invalid();
            types[key] = member.Type;
            if (member.Type == ArchiveMemberType.File)
                files.Add(key);
        }
        // Ordinal sorting keeps every name that starts with a given prefix contiguous, at or after
        // the prefix's insertion point.
        var names = types.Keys.ToArray();
        Array.Sort(names, StringComparer.Ordinal);
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            var prefix = file + '/';
            // For file "docs", prefix "docs/" is not found, so its complement gives the insertion
            // point. If "docs/readme" sits there, the file would shadow a path and is rejected.
            int first = Array.BinarySearch(names, prefix, StringComparer.Ordinal);
            if (first < 0) first = ~first;
            if (first < names.Length &&
                names[first].StartsWith(prefix, StringComparison.Ordinal))
                throw ArchiveManifestMember.Invalid();
        }
    }

    private static ArchiveWriteException Unsupported() =>
        new(
            ArchiveWriteReason.UnsupportedFeature,
            "The ZIP profile, metadata or requested changes cannot be represented by this writer.");

    /// <summary>
    /// Used when a requested change no longer matches the reviewed source or captured state.
    /// </summary>
    private static ArchiveWriteException Changed() =>
        new(
            ArchiveWriteReason.SourceChanged,
            "The exact reviewed ZIP member occurrence is no longer available.");

    private static ArchiveWriteException NameTooLong() =>
        new(
            ArchiveWriteReason.InvalidRequest,
            "A ZIP archive stores names of at most 65,535 bytes. Choose a shorter name or another format.");
}
