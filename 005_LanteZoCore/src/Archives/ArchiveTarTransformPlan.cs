/*
 * Builds an immutable, pre-checked plan for rewriting a TAR-family archive. The plan starts from
 * an optional assessed source, applies edits to existing member occurrences, appends additions,
 * and computes the expected output manifest. CreateCore checks counts, format, metadata and
 * namespace rules, charging each name, member and byte to a single ArchiveWriteBudget. It then
 * walks the source members in order, then the additions, producing planned members whose
 * occurrence numbers are recounted per name and type. The binary metadata blobs are parsed by
 * MetadataReader and checked against ustar header limits when the source is ustar.
 */
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Text;

namespace LanteZo.Core.Archives;

/// <summary>Immutable reviewed TAR transformation plan.</summary>
public sealed class ArchiveTarTransformPlan : ArchiveContainerTransformPlan
{
    public override ArchiveAssessment Source { get; }
    public override IReadOnlyDictionary<int, ArchiveTransformInput> Inputs { get; }
    public override IReadOnlyList<ArchiveTransformEdit> Edits { get; }
    public override IReadOnlyList<ArchiveTransformAddition> Additions { get; }
    public override ArchiveWriteManifest Expected { get; }
    internal override ArchiveCapturedInputCost CaptureCost { get; }
    internal override ArchiveCapturedInputs CaptureOwner { get; }
    /// <summary>
    /// Falls back to NoDirectories when no capture owner is given, so this property is non-null
    /// even without captured inputs.
    /// </summary>
    internal override IReadOnlyDictionary<int, ArchiveCapturedDirectory> Directories { get; }

    /// <summary>
    /// Wraps the arrays and dictionary in read-only views. Callers of CreateCore pass newly built
    /// collections, so the plan exposes no mutable state through these properties.
    /// </summary>
    private ArchiveTarTransformPlan(
        ArchiveAssessment source,
        Dictionary<int, ArchiveTransformInput> inputs,
        ArchiveTransformEdit[] edits,
        ArchiveTransformAddition[] additions,
        ArchiveWriteManifest expected,
        ArchiveCapturedInputCost captureCost,
        ArchiveCapturedInputs captureOwner)
    {
        Source = source;
        Inputs = new ReadOnlyDictionary<int, ArchiveTransformInput>(inputs);
        Edits = Array.AsReadOnly(edits);
        Additions = Array.AsReadOnly(additions);
        Expected = expected;
        CaptureCost = captureCost;
        CaptureOwner = captureOwner;
        Directories = captureOwner?.Directories ?? NoDirectories;
    }

    public static ArchiveTarTransformPlan Create(
        ArchiveAssessment source,
        IReadOnlyList<ArchiveTransformInput> inputs,
        IReadOnlyList<ArchiveTransformEdit> edits,
        IReadOnlyList<ArchiveTransformAddition> additions,
        CancellationToken ct)
    {
        // With no profile given, the source manifest's profile is used. Without a source, plain
        // Tar is used.
        return Create(source?.Manifest?.Profile ?? new ArchiveWriteProfile(ArchiveWriteFormat.Tar), source, inputs, edits, additions, ct);
    }

    public static ArchiveTarTransformPlan Create(
        ArchiveWriteProfile profile,
        ArchiveAssessment source,
        IReadOnlyList<ArchiveTransformInput> inputs,
        IReadOnlyList<ArchiveTransformEdit> edits,
        IReadOnlyList<ArchiveTransformAddition> additions,
        CancellationToken ct)
    {
        // Passes a default capture cost and no capture owner, so public callers cannot attach
        // captured directories. Any addition that carries one fails the owner check and throws
        // Changed.
        return CreateCore(profile, source, inputs, edits, additions, default, ct, null);
    }

    internal static ArchiveTarTransformPlan CreateCaptured(
        ArchiveWriteProfile profile,
        ArchiveAssessment source,
        IReadOnlyList<ArchiveTransformInput> inputs,
        IReadOnlyList<ArchiveTransformEdit> edits,
        IReadOnlyList<ArchiveTransformAddition> additions,
        ArchiveCapturedInputCost captureCost,
        CancellationToken ct,
        ArchiveCapturedInputs captureOwner = null,
        IReadOnlyList<ArchiveCapturedDirectoryMerge> directoryMerges = null,
        long retainedHeapBytes = 0)
        => CreateCore(profile, source, inputs, edits, additions, captureCost, ct, captureOwner, directoryMerges, retainedHeapBytes);

    private static ArchiveTarTransformPlan CreateCore(
        ArchiveWriteProfile profile,
        ArchiveAssessment source,
        IReadOnlyList<ArchiveTransformInput> inputs,
        IReadOnlyList<ArchiveTransformEdit> edits,
        IReadOnlyList<ArchiveTransformAddition> additions,
        ArchiveCapturedInputCost captureCost,
        CancellationToken ct,
        ArchiveCapturedInputs captureOwner,
        IReadOnlyList<ArchiveCapturedDirectoryMerge> directoryMerges = null,
        long retainedHeapBytes = 0)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(edits);
        ArgumentNullException.ThrowIfNull(additions);
        ct.ThrowIfCancellationRequested();
        // Each list is capped at 100000 entries before any per-item work, so a huge request fails
        // cheaply with a budget error.
        if (inputs.Count > 100000 ||
            edits.Count > 100000 ||
            additions.Count > 100000) throw ArchiveWriteBudget.Limit();
        if (source != null) ArgumentNullException.ThrowIfNull(source.Manifest);
        // Only the five TAR variants are accepted. With a source, the profile must equal the
        // source's own profile, so the compression format cannot change during a transform.
        if (profile.Format is not ArchiveWriteFormat.Tar and not ArchiveWriteFormat.TarBzip2 and not ArchiveWriteFormat.TarGzip and not ArchiveWriteFormat.TarXz and not ArchiveWriteFormat.TarZstd ||
            (source != null && profile != source.Manifest.Profile)) throw Unsupported();
        var ustar = false;
        if (source != null)
        {
            ArchiveAssessmentWire.Validate(new ArchiveAssessmentRequest(profile, source.SourceLength, source.SourceSha256));
            // A catalog revision that differs from the source hash means the reviewed member keys
            // no longer describe these bytes, so this is reported as a source change.
            if (source.CatalogRevision != source.SourceSha256) throw Changed();
            ArchiveTarFeatures.Validate(profile, source.Manifest.Features);
            // Feature byte 1 equal to 1 marks a ustar source. Every source and planned member is
            // then held to ustar header limits.
            ustar = source.Manifest.Features[1] == 1;
        }
        else if (edits.Count != 0) throw Changed();

        var budget = new ArchiveWriteBudget();
        budget.AddMetadata(0, retainedHeapBytes, 0);
        budget.RetainCapturedInputs(captureCost);
        // Up-front metadata estimate per request item: 256 bytes per input, 128 per edit and 96
        // per addition, before any names are measured.
        budget.AddMetadata(0, 256L * inputs.Count + 128L * edits.Count + 96L * additions.Count);
        var captured = new Dictionary<int, ArchiveTransformInput>(inputs.Count);
        // Input lengths are summed on top of the source's logical size. Reserve is called before
        // each addition, so an over-budget total throws before reservedBytes grows.
        var reservedBytes = source?.Manifest.LogicalBytes ?? 0L;
        foreach (var input in inputs)
        {
            ct.ThrowIfCancellationRequested();
            // A null input or a repeated Id is rejected, so every input Id maps to exactly one
            // input.
            if (input == null || !captured.TryAdd(input.Id, input)) throw ArchiveManifestMember.Invalid();
            ArchiveWriteBudget.Reserve(reservedBytes, input.Length);
            reservedBytes += input.Length;
        }
        // Collects the exact key of every source occurrence. Edits may target only these keys.
        var originals = new HashSet<ArchiveMemberKey>();
        foreach (var member in source?.Manifest.Members ?? [])
        {
            ct.ThrowIfCancellationRequested();
            AddMember(member);
            ValidateMetadata(member, ustar);
            originals.Add(new ArchiveMemberKey(source.CatalogRevision, member.Name, member.Type, member.Occurrence));
        }
        if (source != null)
        {
            // A namespace conflict that is already in the source cannot be written by this writer,
            // so an InvalidRequest failure here is reported as Unsupported rather than as a bad
            // request.
            try { ValidateNamespace(source.Manifest.Members.Select(m => (m, false)), ct); }
            catch (ArchiveWriteException exception) when (exception.Reason == ArchiveWriteReason.InvalidRequest) { throw Unsupported(); }
        }
        var editsByKey = new Dictionary<ArchiveMemberKey, ArchiveTransformEdit>();
        var sortedEdits = new ArchiveTransformEdit[edits.Count];
        var usedInputs = new HashSet<int>();
        var directoryCover = new HashSet<int>();
        var requestedBytes = source?.Manifest.LogicalBytes ?? 0L;
        for (var i = 0; i < edits.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var edit = edits[i] ?? throw ArchiveManifestMember.Invalid();
            // An edit for an unknown occurrence, or a second edit for the same occurrence, is
            // treated as a stale review and throws Changed.
            if (!originals.Contains(edit.Key) || !editsByKey.TryAdd(edit.Key, edit)) throw Changed();
            AddName(edit.Key.RawPath);
            if (edit.NewName != null)
            {
                AddName(edit.NewName);
            }
            // InputFor is called only for its side effects here: it checks the Id, charges the
            // bytes and marks the input used.
            if (edit.InputId is int inputId) InputFor(inputId);
            sortedEdits[i] = edit;
        }
        // Captured-directory merges are reviewed separately. The directory Ids they return count
        // toward the directory coverage check below.
        directoryCover.UnionWith(ArchiveCapturedDirectoryMerge.Review(directoryMerges, captureOwner, source, originals, editsByKey, budget, ct));

        var planned = new List<(ArchiveManifestMember Member, string OriginalName)>();
        // Counts the output names per (name, type), so occurrence numbers are reassigned from zero
        // in output order. For example, two kept members named "a" of the same type get
        // occurrences 0 and 1, even if one was renamed to "a".
        var occurrences = new Dictionary<(string, ArchiveMemberType), int>();
        foreach (var member in source?.Manifest.Members ?? [])
        {
            ct.ThrowIfCancellationRequested();
            editsByKey.TryGetValue(new ArchiveMemberKey(source.CatalogRevision, member.Name, member.Type, member.Occurrence), out var edit);
            if (edit?.Kind == ArchiveChangeKind.Delete) continue;
            var name = edit?.NewName ?? member.Name;
            // A replaced member takes the input's length and digest but keeps the source member's
            // metadata blob.
            var input = edit?.InputId is int inputId ? captured[inputId] : null;
            AddPlanned(name, member.Type, input?.Length ?? member.Length, input?.Sha256 ?? member.Sha256, member.Metadata, member.Name);
        }
        var sortedAdditions = new ArchiveTransformAddition[additions.Count];
        for (var i = 0; i < additions.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var addition = additions[i] ?? throw ArchiveManifestMember.Invalid();
            AddName(addition.Name);
            if (addition.CapturedDirectory is { } directory)
            {
                // A captured directory must belong to this plan's capture owner and be the very
                // same instance held under its Id. Its metadata must also equal the reviewed
                // modified time and mode. Otherwise the addition is stale and throws Changed.
                if (captureOwner == null || directory.Owner != captureOwner || !captureOwner.Directories.TryGetValue(directory.Id, out var checkedDirectory) ||
                    !ReferenceEquals(directory, checkedDirectory) ||
                    addition.DirectoryMetadata != new ArchiveTransformDirectoryMetadata(directory.Reviewed.Modified, directory.Reviewed.Mode)) throw Changed();
                directoryCover.Add(directory.Id);
            }
            var input = addition.InputId is int id ? InputFor(id) : null;
            // The timestamp comes from the input, then from the directory metadata. If neither is
            // present, it falls back to the zero timestamp.
            var modified = input?.ModifiedTimestamp ?? addition.DirectoryMetadata?.Modified ?? new ArchiveTimestamp(0, 0);
            // For ustar output, fractional seconds are dropped so ValidateMetadata accepts the
            // whole-second time.
            if (ustar) modified = ArchiveTimestamp.FromUnixSeconds(decimal.Truncate(modified.UnixSeconds));
            // With no input, length is 0 and a fixed digest is used. The mode falls back to the
            // input, then the directory metadata, then 493.
            AddPlanned(addition.Name, addition.Type, input?.Length ?? 0, input?.Sha256 ?? "E3B0C44298FC1C149AFBF4C8996FB92427AE41E4649B934CA495991B7852B855", AddedMetadata(input?.Mode ?? addition.DirectoryMetadata?.Mode ?? 493, modified));
            sortedAdditions[i] = addition;
        }
        // Every captured input must be referenced by at least one edit or addition. An unused
        // input rejects the whole plan.
        if (usedInputs.Count != captured.Count) throw ArchiveManifestMember.Invalid();
        // Every directory held by the capture owner must be covered by a merge or an addition.
        if (directoryCover.Count != (captureOwner?.Directories.Count ?? 0)) throw ArchiveManifestMember.Invalid();
        ArchiveNamespaceReview.Validate(source?.Manifest.Members ?? [], planned, budget, ct);
        var finalProfile = profile;
        var finalMembers = planned.Select(p => p.Member).ToArray();
        // The feature's first value is 1 when the source is ustar or the plan is empty, else 2.
        // Gzip output copies source feature bytes 2 and 3, and bzip2 output copies byte 2,
        // defaulting to 9 without a source.
        var finalFeatures = ArchiveTarFeatures.Create(finalProfile, ustar || planned.Count == 0 ? (byte)1 : (byte)2, source != null && profile.Format == ArchiveWriteFormat.TarGzip ? source.Manifest.Features[2] : (byte)255, source != null && profile.Format == ArchiveWriteFormat.TarGzip ? source.Manifest.Features[3] : null, source != null && profile.Format == ArchiveWriteFormat.TarBzip2 ? source.Manifest.Features[2] : (byte)9);
        var expected = new ArchiveWriteManifest(finalProfile, finalMembers, finalFeatures);
        return new(source, captured, sortedEdits, sortedAdditions, expected, captureCost, captureOwner);

        // requestedBytes starts at the source's logical size and grows on every call. An input
        // referenced twice is therefore charged twice.
        ArchiveTransformInput InputFor(int id)
        {
            if (!captured.TryGetValue(id, out var input)) throw ArchiveManifestMember.Invalid();
            ArchiveWriteBudget.Reserve(requestedBytes, input.Length);
            requestedBytes += input.Length;
            usedInputs.Add(id);
            return input;
        }

        // Charges a name's characters, its UTF-8 byte count, and an estimate of twice its length
        // plus 128 to the metadata budget.
        void AddName(string name)
        {
            budget.AddNameChars(name.Length);
            budget.AddMetadata(ArchiveWritePolicy.Utf8.GetByteCount(name), 2L * name.Length + 128);
        }

        void AddMember(ArchiveManifestMember member)
        {
            budget.AddNameChars(member.Name.Length);
            budget.AddMetadata(ArchiveWritePolicy.Utf8.GetByteCount(member.Name) + member.Metadata.Length + 64, 2L * member.Name.Length + member.Metadata.Length + 640);
        }

        // Charges the budget for one output member, assigns the next occurrence for its (name,
        // type), validates its metadata against the ustar rules, and records it with its source
        // name. The source name is null for additions.
        void AddPlanned(string name, ArchiveMemberType type, long length, string digest, ReadOnlySpan<byte> metadata, string originalName = null)
        {
            budget.AddMember();
            budget.AddNameChars(name.Length);
            budget.AddLogicalBytes(length);
            budget.AddMetadata(ArchiveWritePolicy.Utf8.GetByteCount(name) + metadata.Length + 64, 2L * name.Length + metadata.Length + 640);
            var output = (name, type);
            var occurrence = occurrences.GetValueOrDefault(output);
            occurrences[output] = occurrence + 1;
            var member = new ArchiveManifestMember(name, type, occurrence, length, digest, metadata);
            ValidateMetadata(member, ustar);
            planned.Add((member, originalName));
        }
    }

    /// <summary>
    /// Layout: 2-byte schema, 4-byte mode, then zeroed uid, gid, owner length and group length,
    /// which brings the offset to 22. Next comes the time, then two zero bytes meaning no access or
    /// change time. Schema 1 stores UTC ticks (total 32 bytes). Schema 2 stores seconds plus 4
    /// bytes of nanoseconds (total 36). The output matches what MetadataReader expects.
    /// </summary>
    private static byte[] AddedMetadata(int mode, ArchiveTimestamp modified)
    {
        var result = new byte[modified.FitsTicks ? 32 : 36];
        BinaryPrimitives.WriteUInt16LittleEndian(result, modified.FitsTicks ? (ushort)1 : (ushort)2);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(2), mode);
        BinaryPrimitives.WriteInt64LittleEndian(result.AsSpan(22), modified.FitsTicks ? modified.ToDateTimeOffset().UtcTicks : modified.Seconds);
        if (!modified.FitsTicks) BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(30), modified.Nanoseconds);
        return result;
    }

    private static void ValidateMetadata(ArchiveManifestMember member, bool ustar)
    {
        var metadata = member.Metadata;
        // 32 bytes is the smallest valid blob: schema 1 with empty owner and group and both
        // optional times absent.
        if (metadata.Length < 32) throw Unsupported();
        var schema = BinaryPrimitives.ReadUInt16LittleEndian(metadata);
        if (schema is not (1 or 2)) throw Unsupported();
        var reader = new MetadataReader(metadata[2..], schema);
        var mode = reader.Integer();
        var uid = reader.Integer();
        var gid = reader.Integer();
        // Mode may use only the low 12 permission and special bits. Negative uid or gid is
        // rejected.
        if ((mode & ~0xFFF) != 0 ||
            uid < 0 || gid < 0) throw Unsupported();
        var owner = reader.TextLength();
        var group = reader.TextLength();
        var modified = reader.Time();
        var hasAccessed = reader.OptionalTime();
        var hasChanged = reader.OptionalTime();
        // Trailing bytes after the last field make the blob invalid, so each schema has exactly
        // one accepted length for given owner and group lengths.
        if (!reader.AtEnd) throw Unsupported();
        // The ustar limits follow that header's fixed-width octal fields: ids up to 2097151, sizes
        // and seconds up to 8589934591. Owner and group names are limited to 32 bytes. Times must
        // be whole, non-negative seconds, and access or change times are not allowed.
        if (ustar && (hasAccessed || hasChanged || uid > 2097151 || gid > 2097151 || owner > 32 || group > 32 ||
                      modified.Seconds < 0 || modified.Nanoseconds != 0 || modified.Seconds > 8589934591 ||
                      member.Length > 8589934591 || !FitsUstarName(member.Name))) throw Unsupported();
    }

    /// <summary>
    /// A name fits if its UTF-8 form is at most 100 bytes. Otherwise it must split at some '/' into
    /// a prefix of at most 155 bytes and a non-empty rest of at most 100 bytes.
    /// </summary>
    private static bool FitsUstarName(string name)
    {
        if (ArchiveWritePolicy.Utf8.GetByteCount(name) <= 100) return true;
        // Tries separators from the last to the first. A split at index 0 or at the final
        // character is skipped, because it would leave an empty prefix or an empty name.
        for (var split = name.LastIndexOf('/'); split > 0; split = name.LastIndexOf('/', split - 1))
            if (split < name.Length - 1 && ArchiveWritePolicy.Utf8.GetByteCount(name.AsSpan(0, split)) <= 155 &&
                ArchiveWritePolicy.Utf8.GetByteCount(name.AsSpan(split + 1)) <= 100) return true;
        return false;
    }


    /// <summary>
    /// Rejects duplicate display names when either entry is added or the types differ. Repeated
    /// same-type source entries are allowed. It also rejects any member nested under a file.
    /// </summary>
    private static void ValidateNamespace(IEnumerable<(ArchiveManifestMember Member, bool Added)> planned, CancellationToken ct)
    {
        var display = new Dictionary<string, (ArchiveMemberType Type, bool Added)>(StringComparer.Ordinal);
        var files = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (member, added) in planned)
        {
            ct.ThrowIfCancellationRequested();
            // A directory's trailing slashes are ignored, so "d/" and "d" collide.
            var key = member.Type == ArchiveMemberType.Directory ? member.Name.TrimEnd('/') : member.Name;
            if (display.TryGetValue(key, out var previous) && (added || previous.Added || previous.Type != member.Type)) throw ArchiveManifestMember.Invalid();
            display[key] = (member.Type, added);
            if (member.Type == ArchiveMemberType.File) files.Add(key);
        }
        var names = display.Keys.ToArray();
        Array.Sort(names, StringComparer.Ordinal);
        // A file may not be the parent of any other member.
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            var prefix = file + "/";
            // In the sorted name list, any name starting with "file/" sorts at or after the
            // insertion point of that prefix. Checking the single entry there is enough. For
            // example, with file "a" and names ["a", "a/b"], the search yields index 1, and "a/b"
            // starts with "a/".
            var index = Array.BinarySearch(names, prefix, StringComparer.Ordinal);
            if (index < 0) index = ~index;
            if (index < names.Length && names[index].StartsWith(prefix, StringComparison.Ordinal)) throw ArchiveManifestMember.Invalid();
        }
    }


    /// <summary>
    /// Reads the fields after the schema word in order. Each read throws Unsupported if the span is
    /// too short, so a truncated blob never reads past the end.
    /// </summary>
    private ref struct MetadataReader
    {
        private readonly ushort _schema;
        private readonly ReadOnlySpan<byte> _data;
        private int _offset;
        public MetadataReader(ReadOnlySpan<byte> data, ushort schema) { _schema = schema; _offset = 0; _data = data; }
        public bool AtEnd => _offset == _data.Length;
        public int Integer()
        {
            // The check is written as offset against length minus 4, so it cannot overflow the way
            // offset plus 4 could.
            if (_offset > _data.Length - 4) throw Unsupported();
            var value = BinaryPrimitives.ReadInt32LittleEndian(_data[_offset..]);
            _offset += 4;
            return value;
        }

        public int TextLength()
        {
            var length = Integer();
            // A negative length, or one longer than the remaining bytes, is rejected before
            // slicing.
            if (length < 0 || _offset > _data.Length - length) throw Unsupported();
            var text = _data.Slice(_offset, length);
            _offset += length;
            // Text may not contain zero bytes. A DecoderFallbackException from the UTF-8 count is
            // also reported as Unsupported.
            if (text.Contains((byte)0)) throw Unsupported();
            try { ArchiveWritePolicy.Utf8.GetCharCount(text); }
            catch (DecoderFallbackException) { throw Unsupported(); }
            return length;
        }

        public ArchiveTimestamp Time()
        {
            if (_offset > _data.Length - 8) throw Unsupported();
            var seconds = BinaryPrimitives.ReadInt64LittleEndian(_data[_offset..]);
            _offset += 8;
            // Schema 2 holds Unix seconds followed by 4-byte nanoseconds. Schema 1 holds UTC
            // ticks, which are range-checked against DateTimeOffset before conversion.
            if (_schema == 2) return new(seconds, Integer());
            if (seconds < DateTimeOffset.MinValue.UtcTicks || seconds > DateTimeOffset.MaxValue.UtcTicks) throw Unsupported();
            return new DateTimeOffset(seconds, TimeSpan.Zero);
        }

        public bool OptionalTime()
        {
            // The presence flag must be exactly 0 or 1. When it is 1, the following time is parsed
            // only to validate and skip it.
            if (_offset >= _data.Length || _data[_offset] > 1) throw Unsupported();
            var has = _data[_offset++] == 1;
            if (has) Time();
            return has;
        }
    }

    /// <summary>
    /// Unsupported covers profiles, metadata or changes this writer cannot represent. Changed
    /// covers edits or captured directories whose reviewed occurrence no longer matches.
    /// </summary>
    private static ArchiveWriteException Unsupported() => new(ArchiveWriteReason.UnsupportedFeature, "The TAR profile, metadata or requested changes cannot be represented by this writer.");
    private static ArchiveWriteException Changed() => new(ArchiveWriteReason.SourceChanged, "The exact reviewed TAR member occurrence is no longer available.");
}
