/*
 * Plans a RAR5 rewrite, or a new archive when no source is given, as the exact ordered list of
 * members to write with the manifest the result must match. Profile, source and request counts are
 * checked first, then every captured input is registered and bounded, then the source's members
 * are scanned for encryption and naming rules. Edits are matched to source member keys, kept
 * members are planned in source order, and additions follow in request order. Planning state goes
 * through one Build value passed by reference, which accumulates the budget, the used inputs, the
 * planned members and the namespace rows for the final name review.
 */
namespace LanteZo.Core.Archives;

public sealed partial class ArchiveRar5TransformPlan
{
    /// <summary>
    /// Plans the exact member sequence: every kept source occurrence in order with its edit, then
    /// every addition. Inputs are charged once per use against 64 GiB, every captured input and
    /// directory must be used, and the password mode must be the one the source implies.
    /// </summary>
    private static ArchiveRar5TransformPlan CreateCore(ArchiveWriteProfile profile, ArchiveAssessment? source,
        IReadOnlyList<ArchiveTransformInput> inputs, IReadOnlyList<ArchiveTransformEdit> edits,
        IReadOnlyList<ArchiveTransformAddition> additions, long retainedHeapBytes,
        ArchiveCapturedInputCost captureCost, ArchiveCapturedInputs? captureOwner, CancellationToken ct,
        IReadOnlyList<ArchiveCapturedDirectoryMerge>? directoryMerges)
    {
        ArgumentNullException.ThrowIfNull(profile); ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(edits); ArgumentNullException.ThrowIfNull(additions);
        ct.ThrowIfCancellationRequested();
        // Only the explicit version 2 RAR5 profile is planned, and a source must have been
        // assessed under exactly this profile.
        if (profile.Version != 2 || profile.Format != ArchiveWriteFormat.Rar5 ||
            (source is not null && source.Manifest.Profile != profile))
            throw Unsupported();
        // Each list is capped at 100000 entries before any per-item work, so an oversized request
        // fails at once as a budget limit.
        if (inputs.Count > 100000 || edits.Count > 100000 || additions.Count > 100000)
            throw ArchiveWriteBudget.Limit();
        // Without a source there is nothing to edit, so any edit at all is refused as a change.
        if (source is not null)
        {
            ArchiveAssessmentWire.Validate(new(profile, source.SourceLength, source.SourceSha256));
            // A source whose catalog revision differs from its content hash is treated as changed
            // rather than planned.
            if (source.CatalogRevision != source.SourceSha256) throw Changed();
        }
        else if (edits.Count != 0) throw Changed();
        // Null marks a new archive; its features are then built from the profile at the end.
        var sourceFeatures = source is null ? null : ArchiveRar5Features.Decode(source.Manifest.Features);
        var build = new Build
        {
            captured = new Dictionary<int, ArchiveTransformInput>(inputs.Count),
            requested = source?.Manifest.LogicalBytes ?? 0,
            used = new HashSet<int>(),
            budget = new ArchiveWriteBudget(),
            occurrences = new Dictionary<(string Name, ArchiveMemberType Type), int>(),
            members = new List<ArchiveRar5PlannedMember>(),
            namespaceRows = new List<(ArchiveManifestMember Member, string OriginalName)>(),
        };
        build.budget.AddMetadata(0, retainedHeapBytes);
        build.budget.RetainCapturedInputs(captureCost);
        // Example: 10 inputs, 2 edits and 3 additions add 2560 + 256 + 288 = 3104 bytes of
        // metadata; the checked product throws on overflow.
        build.budget.AddMetadata(0, checked(256L * inputs.Count + 128L * edits.Count + 96L * additions.Count));
        foreach (var input in inputs)
        {
            ct.ThrowIfCancellationRequested();
            // A null input or a second input with the same Id is invalid, so every Id maps to
            // exactly one input.
            if (input is null || !build.captured.TryAdd(input.Id, input)) throw ArchiveManifestMember.Invalid();
            // The running total starts at the source's logical bytes, so declared inputs are
            // bounded together with the content the source already holds.
            ArchiveWriteBudget.Reserve(build.requested, input.Length, 64L << 30);
            build.requested += input.Length;
        }
        var existingMembers = source?.Manifest.Members ?? [];
        var existingKeys = new HashSet<ArchiveMemberKey>();
        var encryptedMembers = false;
        foreach (var member in existingMembers)
        {
            ct.ThrowIfCancellationRequested();
            Name(member.Name, ref build);
            encryptedMembers |= ValidateMetadata(member).EncryptionFlags is not null;
            // The key includes the occurrence, so two members with the same name and type stay
            // distinct, and the catalog revision ties every key to this source.
            existingKeys.Add(new(source!.CatalogRevision, member.Name, member.Type, member.Occurrence));
        }
        // Hidden names, then any encrypted member, then none: the profile must declare exactly
        // the protection the source has, so a rewrite neither adds nor drops it.
        if (sourceFeatures is not null)
        {
            var expected = sourceFeatures.HiddenNames ? ArchiveEncryptionMode.DataAndNames
                : encryptedMembers ? ArchiveEncryptionMode.Data : ArchiveEncryptionMode.None;
            if (profile.Encryption.Mode != expected) throw Unsupported();
            // Source names that fail the namespace review make the source unsupported rather than
            // making the request invalid.
            try { Namespace(existingMembers.Select(member => (member, false)), ct); }
            catch (ArchiveWriteException error) when (error.Reason == ArchiveWriteReason.InvalidRequest) { throw Unsupported(); }
        }
        // Each input is charged again per use below; the first pass only bounded the declared set.
        build.requested = source?.Manifest.LogicalBytes ?? 0;
        var editByKey = new Dictionary<ArchiveMemberKey, ArchiveTransformEdit>();
        var plannedEdits = new ArchiveTransformEdit[edits.Count];
        foreach (var edit in edits)
        {
            ct.ThrowIfCancellationRequested();
            if (edit is null) throw ArchiveManifestMember.Invalid();
            // An edit must name a key of this source and may appear only once per key.
            if (!existingKeys.Contains(edit.Key) || !editByKey.TryAdd(edit.Key, edit)) throw Changed();
            if (edit.InputId is { } editInput) Required(editInput, ref build);
            // After a successful TryAdd the count is one past the previous entry, so edits fill
            // the array in request order.
            plannedEdits[editByKey.Count - 1] = edit;
        }
        var usedDirectories = ArchiveCapturedDirectoryMerge.Review(directoryMerges, captureOwner!, source!, existingKeys,
            editByKey, build.budget, ct);
        for (var i = 0; i < existingMembers.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var member = existingMembers[i];
            // An unedited member leaves edit null and is kept as it stands.
            editByKey.TryGetValue(new(source!.CatalogRevision, member.Name, member.Type, member.Occurrence), out var edit);
            // A deleted member is skipped and produces no planned member.
            if (edit?.Kind == ArchiveChangeKind.Delete) continue;
            var name = edit?.NewName ?? member.Name;
            var input = edit?.InputId is { } id ? build.captured[id] : null;
            // Replaced content keeps the member's fields; only the compression word follows the
            // new length.
            var metadata = ValidateMetadata(member);
            if (input is not null) metadata = Replacement(metadata, input.Length, profile);
            // The source index is passed only when content is not replaced, so unchanged members
            // refer to the source while replaced ones refer to their input; the old name goes
            // along for the namespace review.
            Owned(name, member.Type, input?.Length ?? member.Length, input?.Sha256 ?? member.Sha256,
                metadata.Encode(), input is null ? i : null, input?.Id, member.Name, ref build);
        }
        var plannedAdditions = new ArchiveTransformAddition[additions.Count];
        for (var i = 0; i < additions.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var addition = additions[i] ?? throw ArchiveManifestMember.Invalid();
            // A directory addition must be the very object its owner holds under that Id, with the
            // reviewed time and mode unchanged; otherwise the request is treated as changed.
            if (addition.CapturedDirectory is { } capturedDirectory)
            {
                // A captured directory must be this owner's very instance and carry its reviewed
                // time and mode.
                if (captureOwner is null || !ReferenceEquals(capturedDirectory.Owner, captureOwner) ||
                    !captureOwner.Directories.TryGetValue(capturedDirectory.Id, out var authority) ||
                    !ReferenceEquals(capturedDirectory, authority) ||
                    addition.DirectoryMetadata != new ArchiveTransformDirectoryMetadata(
                        capturedDirectory.Reviewed.Modified, capturedDirectory.Reviewed.Mode)) throw Changed();
                usedDirectories.Add(capturedDirectory.Id);
            }
            var input = addition.InputId is { } id ? Required(id, ref build) : null;
            // Without an input the addition has no content, so its length is 0 and its mode and
            // time come from the directory metadata.
            var metadata = NewMetadata(addition.Type, input?.Length ?? 0,
                input?.Mode ?? addition.DirectoryMetadata!.Mode,
                input?.ModifiedTimestamp ?? addition.DirectoryMetadata!.Modified, profile);
            Owned(addition.Name, addition.Type, input?.Length ?? 0, input?.Sha256 ?? EmptySha256,
                metadata.Encode(), null, input?.Id, addition.Name, ref build);
            plannedAdditions[i] = addition;
        }
        // Every captured input and directory must be consumed.
        if (build.used.Count != build.captured.Count ||
            usedDirectories.Count != (captureOwner?.Directories.Count ?? 0)) throw ArchiveManifestMember.Invalid();
        // The existing members and every planned name are checked together, which covers renames
        // and additions against the kept names.
        ArchiveNamespaceReview.Validate(existingMembers, build.namespaceRows, build.budget, ct);
        // A new archive takes its header protection from the profile: hidden names carry the
        // password check and the profile's count power.
        bool hidden = profile.Encryption.Mode == ArchiveEncryptionMode.DataAndNames;
        var features = sourceFeatures ?? new ArchiveRar5Features(hiddenNames: hidden,
            headerPasswordCheckPresent: hidden ? true : null, headerCountPower: hidden ? profile.Encryption.CountPower : null);
        // Data-only protection needs at least one member whose metadata carries encryption flags,
        // so an archive holding only folders is refused in that mode.
        if (profile.Encryption.Mode == ArchiveEncryptionMode.Data &&
            !build.members.Any(planned => ArchiveRar5Metadata.Decode(planned.Expected.Metadata).EncryptionFlags is not null))
            throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature,
                "Payload password protection requires file data. Use hidden names for an archive containing only folders.");
        var encoded = features.Encode();
        // Example: a 20-byte feature encoding and 10 members add 80 + 160 = 240 bytes of metadata
        // to the budget.
        build.budget.AddMetadata(0, checked(encoded.Length * 4L + build.members.Count * 16L));
        return new(source!, build.captured, plannedEdits, plannedAdditions, build.members,
            new ArchiveWriteManifest(profile, build.members.Select(planned => planned.Expected).ToArray(), encoded),
            captureCost, captureOwner);
    }
}
