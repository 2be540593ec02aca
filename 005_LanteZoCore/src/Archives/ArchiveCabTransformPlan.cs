/*
 * Builds the immutable CAB write plan, either for a new cabinet packed from inputs or for reviewed
 * edits to a parsed source cabinet. Create passes through to CreateCaptured, which works in a
 * fixed order. It validates the profile, inputs, edits and additions against the source manifest
 * while charging one shared write budget. It then walks the source folders and decides for each
 * whether it is copied raw, rebuilt or emptied, and appends a folder for added content. After the
 * CAB limit refusals it derives the output entries, header, expected manifest, a worst-case output
 * length and a CPU-time estimate. AncestorsNotAlreadyListed and VanishedDirectories compare the
 * directory prefixes implied by two name lists.
 */
using System.Buffers.Binary;
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Security.Cryptography;
using LanteZo.Core.Archives.Cab;

namespace LanteZo.Core.Archives;

/// <summary>The immutable reviewed CAB-output identity for a parsed original or a constrained new target.</summary>
public sealed class ArchiveCabTransformPlan : ArchiveContainerTransformPlan {
    /// <summary>
    /// Floor for OutputLengthBound: a plan whose computed wrapper length is smaller still reports
    /// this many bytes.
    /// </summary>
    private const long StageMinimum = 1024;
    /// <summary>
    /// Hex digest used as the header's reserve digest whenever the output carries no reserve flags.
    /// </summary>
    private static readonly string EmptySha = Convert.ToHexString(SHA256.HashData(ReadOnlySpan<byte>.Empty));
    /// <summary>
    /// Per-block worst-case compressed size that WrittenBlockMaximum returns for method 1.
    /// </summary>
    private const int CabMszipBlockMaximum = 32775;
    /// <summary>
    /// Shared ceiling for a single file's length, a rebuilt source folder's uncompressed size and
    /// the total of added bytes; each overrun is refused with its own refusal id.
    /// </summary>
    private const long CabFolderMaximum = 2147450880;

    public override ArchiveAssessment? Source { get; }
    public override IReadOnlyDictionary<int, ArchiveTransformInput> Inputs { get; }
    public override IReadOnlyList<ArchiveTransformEdit> Edits { get; }
    public override IReadOnlyList<ArchiveTransformAddition> Additions { get; }
    public override ArchiveWriteManifest Expected { get; }
    internal override ArchiveCapturedInputCost CaptureCost { get; }
    internal override ArchiveCapturedInputs? CaptureOwner { get; }
    internal override IReadOnlyDictionary<int, ArchiveCapturedDirectory> Directories { get; }
    /// <summary>
    /// Output folders in write order, each listing its files, the source folder it came from and
    /// whether it is copied raw.
    /// </summary>
    internal IReadOnlyList<CabOutputFolder> Folders { get; }
    internal CabOutputHeader Header { get; }
    /// <summary>
    /// One record per output folder: compression type, the source folder index (only when
    /// per-folder reserve is non-zero, else -1) and the data block count.
    /// </summary>
    internal IReadOnlyList<CabOutputFolderEntry> FolderEntries { get; }
    /// <summary>
    /// One record per output file, in folder order, holding its length, its offset within its
    /// folder and its folder ordinal.
    /// </summary>
    internal IReadOnlyList<CabOutputEntry> Entries { get; }
    /// <summary>
    /// For each raw-copied folder, its output ordinal paired with the source folder witness hash
    /// its copied bytes must match.
    /// </summary>
    internal IReadOnlyList<(int FolderIndex, string Sha256)> RequiredWitnesses { get; }
    /// <summary>Output-folder positions whose staged data is recompressed.</summary>
    internal IReadOnlyList<int> EncodedFolders { get; }
    /// <summary>Captured directories the save does not write because no output file lies under them.</summary>
    internal IReadOnlySet<int> OmittedDirectoryIds { get; }
    /// <summary>
    /// True when the source features carry a signature; such a source is written with reserve flags
    /// of zero.
    /// </summary>
    internal bool RemovesSignature { get; }
    /// <summary>
    /// Compression time estimated from the bytes that must pass through LZX, scaled by compression
    /// level.
    /// </summary>
    internal TimeSpan ExtraCpu { get; }
    internal ArchiveCabReviewFacts Facts { get; }
    /// <summary>
    /// Worst-case length of the written stream, never below StageMinimum.
    /// </summary>
    internal long OutputLengthBound { get; }

    /// <summary>
    /// Callers only get read-only views and a frozen set of collections built inside
    /// CreateCaptured; without a capture owner, Directories falls back to NoDirectories.
    /// </summary>
    private ArchiveCabTransformPlan(ArchiveAssessment? source, Dictionary<int, ArchiveTransformInput> inputs,
        ArchiveTransformEdit[] edits, ArchiveTransformAddition[] additions, ArchiveWriteManifest expected,
        ArchiveCapturedInputCost captureCost, ArchiveCapturedInputs? captureOwner, CabOutputFolder[] folders, CabOutputHeader header, CabOutputFolderEntry[] folderEntries, CabOutputEntry[] entries,
        (int FolderIndex, string Sha256)[] requiredWitnesses, int[] encodedFolders, HashSet<int> omittedDirectoryIds,
        bool removesSignature, TimeSpan extraCpu, ArchiveCabReviewFacts facts, long outputLengthBound) {
        Source = source;
        Inputs = new System.Collections.ObjectModel.ReadOnlyDictionary<int, ArchiveTransformInput>(inputs);
        Edits = Array.AsReadOnly(edits);
        Additions = Array.AsReadOnly(additions);
        Expected = expected;
        CaptureCost = captureCost;
        CaptureOwner = captureOwner;
        Directories = captureOwner?.Directories ?? NoDirectories;
        Folders = Array.AsReadOnly(folders);
        Header = header;
        FolderEntries = Array.AsReadOnly(folderEntries);
        Entries = Array.AsReadOnly(entries);
        RequiredWitnesses = Array.AsReadOnly(requiredWitnesses);
        EncodedFolders = Array.AsReadOnly(encodedFolders);
        OmittedDirectoryIds = omittedDirectoryIds.ToFrozenSet();
        RemovesSignature = removesSignature;
        ExtraCpu = extraCpu;
        Facts = facts;
        OutputLengthBound = outputLengthBound;
    }

    /// <summary>Creates a freshly packed cabinet — method and dictionary size taken from the frozen profile — or the
    /// reviewed change to an existing one. <paramref name="source"/> is non-null exactly when the profile's
    /// method is Preserve.</summary>
    public static ArchiveCabTransformPlan Create(ArchiveWriteProfile profile, ArchiveAssessment? source,
        IReadOnlyList<ArchiveTransformInput> inputs, IReadOnlyList<ArchiveTransformEdit> edits,
        IReadOnlyList<ArchiveTransformAddition> additions, CancellationToken ct = default) {
        // Public entry with no captured inputs: zero capture cost, no capture owner, no directory
        // merges and no retained heap.
        return CreateCaptured(profile, source, inputs, edits, additions, default, ct);
    }

    /// <summary>
    /// Builds the plan and throws rather than returning a partial one. Invalid requests come from
    /// ArchiveManifestMember.Invalid, a missing reviewed member gives SourceChanged, and CAB limits
    /// give Refusal exceptions carrying a refusal id.
    /// </summary>
    internal static ArchiveCabTransformPlan CreateCaptured(ArchiveWriteProfile profile, ArchiveAssessment? source,
        IReadOnlyList<ArchiveTransformInput> inputs, IReadOnlyList<ArchiveTransformEdit> edits,
        IReadOnlyList<ArchiveTransformAddition> additions, ArchiveCapturedInputCost captureCost, CancellationToken ct,
        ArchiveCapturedInputs? captureOwner = null,
        IReadOnlyList<ArchiveCapturedDirectoryMerge>? directoryMerges = null, long retainedHeapBytes = 0) {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(edits);
        ArgumentNullException.ThrowIfNull(additions);
        ct.ThrowIfCancellationRequested();
        // A source is present exactly when the profile's method is Preserve.
        if (profile.Format != ArchiveWriteFormat.Cab || profile.Version != 2 || (source is null) == (profile.Cab?.Method == ArchiveCabMethod.Preserve)
            || inputs.Count > 100000
            || edits.Count > 100000 || additions.Count > 100000)
            throw ArchiveManifestMember.Invalid();
        // CAB plans accept no directory merges; only an absent or empty list gets past this check.
        if (directoryMerges is { Count: > 0 }) throw ArchiveManifestMember.Invalid();
        // One budget accumulates every metadata, name and retained-memory charge made below, so
        // the order of later charges does not matter, only their total.
        var budget = new ArchiveWriteBudget(268435456L);
        var lzxRetainedReserved = false;
        // Charges the fixed LZX retained reservation at most once per plan, however many folders
        // need LZX encoding; the flag stops a second folder from charging it again.
        void ReserveLzx() {
            if (lzxRetainedReserved) return;
            budget.AddMetadata(0, 83886080L, 0);
            lzxRetainedReserved = true;
        }

        budget.AddMetadata(0, retainedHeapBytes, 0);
        budget.RetainCapturedInputs(captureCost);
        // Fixed per-item overhead. For example, 2 inputs, 1 edit and 0 additions charge 256*2 +
        // 128*1 = 640 bytes.
        budget.AddMetadata(0, checked(256L * inputs.Count + 128L * edits.Count + 96L * additions.Count), 0);
        var inputById = new Dictionary<int, ArchiveTransformInput>(inputs.Count);
        long inputBytes = 0;
        foreach (var input in inputs) {
            ct.ThrowIfCancellationRequested();
            // A null input or a repeated input id makes the whole request invalid.
            if (input is null || !inputById.TryAdd(input.Id, input)) throw ArchiveManifestMember.Invalid();
            // Checks the running total plus this input against the cap before adding, so the sum
            // cannot pass the cap unnoticed.
            ArchiveWriteBudget.Reserve(inputBytes, input.Length, 68719476736L);
            inputBytes += input.Length;
        }
        // A created cabinet has no source members, so the member walks below do nothing for it.
        var sourceMembers = source?.Manifest.Members ?? Array.Empty<ArchiveManifestMember>();
        var folderCount = 0;
        var featuresSigned = false;
        if (source is not null) {
            // The source must have been assessed under this same profile, its catalogue revision
            // must be the source hash, and folder witnesses are needed for raw copies.
            if (source.Manifest.Profile != profile || source.CatalogRevision != source.SourceSha256 || source.FolderWitnesses is null)
                throw ArchiveManifestMember.Invalid();
            ArchiveAssessmentWire.Validate(new ArchiveAssessmentRequest(profile, source.SourceLength, source.SourceSha256));
            try {
                // Feature errors surface to the caller as an invalid manifest instead of a write
                // exception.
                ArchiveCabFeatures.Validate(source.Manifest.Features, sourceMembers.Count);
            } catch (ArchiveWriteException) {
                throw ArchiveManifestMember.Invalid();
            }
            folderCount = ArchiveCabFeatures.FolderCount(source.Manifest.Features);
            // Exactly one witness per source folder, because the folder walk indexes witnesses by
            // folder position.
            if (source.FolderWitnesses.Count != folderCount) throw ArchiveManifestMember.Invalid();
            // The response is validated before the edit-map walk allocates an entry per source member.
            try {
                ArchiveAssessmentWire.ValidateCabResponse(new ArchiveCatalogEnvelope(profile, sourceMembers.Count, source.Manifest.LogicalBytes,
                    source.CatalogRevision, source.SourceSha256, source.Manifest.Digest, source.Manifest.ContentDigest,
                    source.Manifest.MetadataDigest, source.Manifest.Features.ToArray()), sourceMembers, source.FolderWitnesses, source.SourceLength);
            } catch (ArchiveWriteException) {
                throw ArchiveManifestMember.Invalid();
            }
            featuresSigned = ArchiveCabFeatures.CarriesSignature(source.Manifest.Features);
        } else if (edits.Count != 0) throw ArchiveManifestMember.Invalid();
        // A CAB comparison always enumerates the source catalogue, so the source side is always reserved.
        if (source is not null) budget.AddMetadata(0, ArchiveCabBudget.CatalogRetainedBytes(sourceMembers, source.Manifest.Features), 0);
        // Keys combine catalogue revision, name, type and occurrence, so an edit matches only the
        // exact member of this reviewed catalogue.
        var sourceByMember = new HashSet<ArchiveMemberKey>();
        foreach (var member in sourceMembers) {
            ct.ThrowIfCancellationRequested();
            sourceByMember.Add(new(source!.CatalogRevision, member.Name, member.Type, member.Occurrence));
            budget.AddNameChars(member.Name.Length);
            // Each source member charges its UTF-8 name, its metadata and a fixed overhead.
            budget.AddMetadata(ArchiveWritePolicy.Utf8.GetByteCount(member.Name) + member.Metadata.Length + 64L, 640, 0);
        }
        var editByMember = new Dictionary<ArchiveMemberKey, ArchiveTransformEdit>();
        var sourceEdits = new ArchiveTransformEdit[edits.Count];
        var usedInputs = new HashSet<int>();
        long editInputBytes = 0;
        for (var i = 0; i < edits.Count; i++) {
            ct.ThrowIfCancellationRequested();
            var edit = edits[i] ?? throw ArchiveManifestMember.Invalid();
            // An edit for a member this catalogue lacks, or a second edit of the same member, is
            // treated as a changed source.
            if (!sourceByMember.Contains(edit.Key) || !editByMember.TryAdd(edit.Key, edit)) throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged, "The exact reviewed CAB file is unavailable.");
            if (edit.InputId is { } id) {
                if (!inputById.TryGetValue(id, out var input)) throw ArchiveManifestMember.Invalid();
                // Sums the bytes of replacement inputs; the sum feeds the time estimate.
                editInputBytes = checked(editInputBytes + input.Length);
                usedInputs.Add(id);
            }
            sourceEdits[i] = edit;
        }
        var additionOrder = new ArchiveTransformAddition[additions.Count];
        var directories = new List<ArchiveTransformAddition>();
        var files = new List<DraftFile>();
        var usedAdditionDirectories = new HashSet<int>();
        var timestampLimitations = 0;
        var specialSlashRenames = 0;
        for (var i = 0; i < additions.Count; i++) {
            ct.ThrowIfCancellationRequested();
            var add = additions[i] ?? throw ArchiveManifestMember.Invalid();
            // Directory additions are collected for the omission check after the output names are
            // known.
            if (add.Type == ArchiveMemberType.Directory) {
                directories.Add(add);
                // A captured directory must belong to this capture owner, be the very instance
                // registered under its id, and appear only once.
                if (add.CapturedDirectory is { } addedDirectory && (captureOwner is null
                        || !ReferenceEquals(addedDirectory.Owner, captureOwner)
                        || !captureOwner.Directories.TryGetValue(addedDirectory.Id, out var capturedDirectory)
                        || !ReferenceEquals(addedDirectory, capturedDirectory)
                        || !usedAdditionDirectories.Add(addedDirectory.Id))) throw ArchiveManifestMember.Invalid();
            } else {
                // File additions look up their input; an unknown id is invalid.
                if (!inputById.TryGetValue(add.InputId!.Value, out var input)) throw ArchiveManifestMember.Invalid();
                usedInputs.Add(input.Id);
                editInputBytes = checked(editInputBytes + input.Length);
                // nameBytes is the CAB-encoded name; needsUnicode sets attribute bit 128.
                CabNames.TryEncode(add.Name, out var nameBytes, out var needsUnicode);
                budget.AddNameChars(add.Name.Length);
                budget.AddMetadata(nameBytes.Length + 9 + 64L, checked(2L * add.Name.Length + nameBytes.Length + 9L + 640L), 0);
                var (time, date, limited) = DosTime(input);
                if (limited) timestampLimitations++;
                // With no DOS attributes on the input, 32 is used; either value is masked with 39.
                var attributes = (ushort)((input.DosAttributes ?? 32) & 39);
                if (needsUnicode) attributes |= 128;
                // SourceMember -1 and a null OriginalName mark content that comes from an input,
                // not from a source member.
                files.Add(new DraftFile(add.Name, input.Length, input.Sha256, attributes, date, time, nameBytes, -1, input.Id, null));
            }
            additionOrder[i] = add;
        }
        // Every input and every captured directory must be used by this plan.
        if (usedInputs.Count != inputById.Count || usedAdditionDirectories.Count != (captureOwner?.Directories.Count ?? 0)) throw ArchiveManifestMember.Invalid();
        // One slot per source folder plus one for a folder of added content.
        var folders = new List<DraftFolder>(folderCount + 1);
        var rebuiltEntries = new List<DraftFile>();
        var directoryEntries = 0;
        var emptiedFolders = 0;
        var rebuiltFolders = 0;
        var copiedFolders = 0;
        long rebuiltBytes = 0;
        long outputCompressedBytes = 0;
        var rebuiltCarriesChecksum = false;
        var features = source is null ? ReadOnlySpan<byte>.Empty : source.Manifest.Features;
        // Source members are listed folder by folder in manifest order. directoryEntries is the
        // index of the current folder's first member. For example, folders holding 3 and 2 files
        // cover members 0-2 and 3-4.
        for (var bit = 0; bit < folderCount; bit++) {
            ct.ThrowIfCancellationRequested();
            // Each source folder has a 10-byte feature record starting at offset 46: the
            // compression type is read at offset 0 and the file count at offset 8.
            var entry = features.Slice(46 + bit * 10, 10);
            var typeCompress = BinaryPrimitives.ReadUInt16LittleEndian(entry);
            var dataCount = BinaryPrimitives.ReadUInt16LittleEndian(entry[8..]);
            var rebuilt = new List<DraftFile>(dataCount);
            // copyable stays true only while no change touches non-empty content; reviseable
            // becomes true once any kept file has non-zero length.
            var copyable = true;
            var reviseable = false;
            for (var item = 0; item < dataCount; item++) {
                var index = directoryEntries + item;
                var member = sourceMembers[index];
                editByMember.TryGetValue(new(source!.CatalogRevision, member.Name, member.Type, member.Occurrence), out var edit);
                if (edit?.Kind == ArchiveChangeKind.Delete) {
                    // Deleting an empty file keeps the folder copyable; deleting a file with
                    // content forces a rebuild.
                    if (member.Length != 0) copyable = false;
                } else {
                    var input = edit?.InputId is { } inputId ? inputById[inputId] : null;
                    // A replacement breaks the raw copy unless both the old and the new content
                    // are empty.
                    if (input is not null && (member.Length != 0 || input.Length != 0)) copyable = false;
                    if ((input?.Length ?? member.Length) != 0) reviseable = true;
                    var decoded = ArchiveCabMetadata.Decode(member.Metadata, member.Name);
                    var outputName = edit?.NewName ?? member.Name;
                    var nameBytes = decoded.NameBytes;
                    var attributes = decoded.Attribs;
                    var time = decoded.Time;
                    var date = decoded.Date;
                    if (edit?.Kind == ArchiveChangeKind.Rename) {
                        // A rename re-encodes the name from the decoded bytes and recomputes bit
                        // 128 from the new name.
                        CabNames.TryRename(decoded.NameBytes, (attributes & 128) != 0, outputName,
                            out nameBytes, out var renameNeedsUnicode, out var renameSpecialSlash);
                        attributes = (ushort)((attributes & ~128) | (renameNeedsUnicode ? 128 : 0));
                        if (renameSpecialSlash) specialSlashRenames++;
                    }
                    if (input is not null) {
                        (time, date, var limited) = DosTime(input);
                        if (limited) timestampLimitations++;
                        // Replaced files keep the source's bits under mask 192. Their low bits
                        // come from the input's attributes, or from the source's low three bits
                        // plus 32, masked by 39.
                        attributes = (ushort)((attributes & 192)
                            | ((input.DosAttributes ?? ((decoded.Attribs & 7) | 32)) & 39));
                    }
                    // Kept content records the source member index and input id 0; replaced
                    // content records -1 and the input id.
                    rebuilt.Add(new DraftFile(outputName, input?.Length ?? member.Length, input?.Sha256 ?? member.Sha256, attributes,
                        date, time, nameBytes, input is null ? index : -1, input?.Id ?? 0, member.Name));
                }
            }
            directoryEntries += dataCount;
            // Copyable folders are copied raw, whatever their sizes. A changed folder that still
            // holds content is recompressed. A changed folder left with only empty files is
            // emptied, and those files move to the last output folder.
            var emptied = !copyable && !reviseable;
            var recompressed = !copyable && reviseable;
            // Method 2 is refused for any source folder, even one that would be copied raw.
            if (CabFormat.Method(typeCompress) == 2) throw ArchiveManifestMember.Invalid();
            if (emptied) {
                // Only empty files remain; they move to the last output folder.
                rebuiltEntries.AddRange(rebuilt.Where(file => file.Length == 0));
                emptiedFolders++;
            } else {
                // Only recompressed folders cost LZX memory; raw copies never do.
                if (recompressed && CabFormat.Method(typeCompress) == 3) ReserveLzx();
                var folder = new DraftFolder(typeCompress, bit, copyable, rebuilt);
                folders.Add(folder);
                if (copyable) copiedFolders++;
                else {
                    rebuiltFolders++;
                    rebuiltBytes = checked(rebuiltBytes + folder.UncompressedBytes);
                    // Rebuilt LZX folders count toward the compressed bytes that drive ExtraCpu.
                    if (CabFormat.Method(typeCompress) == 3) outputCompressedBytes = checked(outputCompressedBytes + folder.UncompressedBytes);
                    // Rebuilding a folder that had blocks without checksums is recorded in the
                    // review facts.
                    if (source.FolderWitnesses![bit].BlocksWithoutChecksum > 0) rebuiltCarriesChecksum = true;
                }
            }
        }
        // The per-folder file counts must account for every source member exactly.
        if (directoryEntries != sourceMembers.Count) throw ArchiveManifestMember.Invalid();
        // Canonical order, independent of the order in which additions were supplied.
        files.Sort((a, b) => a.NameBytes.AsSpan().SequenceCompareTo(b.NameBytes));
        // New files use the method last declared in the cabinet, or the profile's method for a new cabinet.
        // Empty files never force a new folder.
        var addedBytes = -1L;
        ushort additionMethod = 0;
        // Added content always goes into one new final folder; when every added file is empty they
        // join the emptied files instead.
        if (files.Any(file => file.Length != 0)) {
            addedBytes = 0;
            foreach (var file in files) addedBytes = checked(addedBytes + file.Length);
            // For a new cabinet the LZX type puts log2 of the dictionary size in the high byte.
            // For example, 32768 bytes gives 15, so the type is 3 | (15 << 8) = 3843.
            additionMethod = source is null ? (ushort)(profile.Cab!.Method switch {
                ArchiveCabMethod.Stored => 0,
                ArchiveCabMethod.Mszip => 1,
                ArchiveCabMethod.Lzx => 3 | (BitOperations.Log2((uint)profile.DictionaryBytes) << 8),
                _ => throw ArchiveManifestMember.Invalid(),
            }) : LastMethod(features, folderCount);
            if (CabFormat.Method(additionMethod) == 3) ReserveLzx();
            folders.Add(new DraftFolder(additionMethod, -1, false, files));
            if (CabFormat.Method(additionMethod) == 3) outputCompressedBytes = checked(outputCompressedBytes + addedBytes);
        } else rebuiltEntries.AddRange(files);
        if (rebuiltEntries.Count != 0) {
            // If there is no folder at all, a stored folder without a source is created to hold
            // the empty files.
            if (folders.Count == 0) folders.Add(new DraftFolder(0, -1, false, []));
            folders[^1].Files.AddRange(rebuiltEntries);
        }
        // Reserved per-folder or per-data-block space can only be kept byte for byte, so such a cabinet allows
        // renames only.
        if (source is not null) {
            // Bytes 10 and 11 of the features are the per-folder and per-data-block reserve sizes.
            // When either is set, only raw copies of existing folders pass.
            if (features[10] != 0 || features[11] != 0) {
                if (rebuiltFolders != 0 || emptiedFolders != 0
                    || folders.Any(folder => folder.SourceFolder < 0))
                    throw Refusal("CAB-OP-06", "This cabinet reserves space for another program's data in its CAB folders (groups of files compressed together) or in its data blocks. LanteZo can rename files in it, but it cannot add, replace or delete files that have content: it would have to write or drop such data, and it does neither.", ArchiveWriteReason.UnsupportedFeature);
            }
        }
        // Total output file count; CAB limits it to 65535.
        var members = folders.Sum(folder => folder.Files.Count);
        var worstOutput = folders.Sum(folder => folder.UncompressedBytes);
        if (members > 65535) throw Refusal("CAB-OP-01", CabTexts.TooManyFiles(members));
        // Encoded names are limited to 255 bytes; the first offending file is named in the
        // refusal.
        if (folders.SelectMany(folder => folder.Files).FirstOrDefault(file => file.NameBytes.Length > 255) is { } longName)
            throw Refusal("CAB-OP-02", CabTexts.NameTooLong(longName.Name, longName.NameBytes.Length));
        foreach (var file in folders.SelectMany(folder => folder.Files)) {
            if (file.Length > CabFolderMaximum) throw Refusal("CAB-OP-03", CabTexts.FileTooLarge(file.Name));
        }
        // Only rebuilt source folders are checked here; raw copies keep their source size, and the
        // addition folder is covered by the added-bytes check below.
        foreach (var folder in folders.Where(folder => folder.SourceFolder >= 0 && !folder.Raw)) {
            if (folder.UncompressedBytes > CabFolderMaximum) throw Refusal("CAB-OP-11", CabTexts.FolderTooLarge(folder.Files.First(file => file.InputId != 0).Name));
        }
        if (folders.Count > 1024) throw Refusal("CAB-OP-05", "This change would give the cabinet more than 1,024 CAB folders (groups of files compressed together). Pack the files into a new cabinet instead.");
        // Added content in one folder over the maximum is refused; the message reports the total
        // worst-case output.
        if (addedBytes > CabFolderMaximum) throw Refusal("CAB-OP-04", CabTexts.WorstCaseTooLarge(worstOutput));
        var fileViews = new List<(ArchiveManifestMember Member, string? OriginalName)>(members);
        var outputEntries = new List<CabOutputEntry>(members);
        var folderEntries = new List<CabOutputFolderEntry>(folders.Count);
        var outputFolders = new List<CabOutputFolder>(folders.Count);
        var requiredWitnesses = new List<(int, string)>();
        var encodedFolders = new List<int>();
        // Per-folder type, data block count, uncompressed size and file count, fed into the
        // expected features.
        var reserveData = new List<(ushort Type, ushort Data, uint Uncompressed, ushort Files)>();
        // Occurrence numbers follow output order. For example, the first "a" gets 0 and a second
        // "a" gets 1.
        var ordinalByName = new Dictionary<string, int>(StringComparer.Ordinal);
        // wrapperLength starts from the fixed header size. It then adds the reserve header,
        // per-folder records, per-file records and every folder's data run, giving a worst-case
        // stream length.
        var wrapperLength = 36L;
        // A signed source gets no reserve flags, so none of its reserve fields are carried into
        // the output.
        var reserveFlags = source is not null && !featuresSigned ? BinaryPrimitives.ReadUInt16LittleEndian(features[2..]) : (ushort)0;
        var sourceReserveLength = reserveFlags != 0 ? BinaryPrimitives.ReadUInt16LittleEndian(features[8..]) : (ushort)0;
        var perFolderReserve = reserveFlags == 0 ? (byte)0 : features[10];
        var perDataBlockReserve = reserveFlags == 0 ? (byte)0 : features[11];
        var sourceReserveDigest = reserveFlags == 0 ? EmptySha : Convert.ToHexString(features.Slice(12, 32));
        if (reserveFlags != 0) wrapperLength = checked(wrapperLength + 4 + sourceReserveLength);
        // For example, 3 folders with a 4-byte per-folder reserve add 3 * (8 + 4) = 36 bytes.
        wrapperLength = checked(wrapperLength + (long)folders.Count * (8 + perFolderReserve));
        foreach (var folder in folders) {
            ct.ThrowIfCancellationRequested();
            var folderOrdinal = outputFolders.Count;
            long folderUncompressed = 0;
            var outputFiles = new List<CabOutputFile>(folder.Files.Count);
            foreach (var file in folder.Files) {
                ArchiveWritePolicy.ValidateName(file.Name, ArchiveMemberType.File);
                var ordinal = ordinalByName.GetValueOrDefault(file.Name);
                ordinalByName[file.Name] = ordinal + 1;
                var metadata = ArchiveCabMetadata.Encode(file.Attribs, file.Date, file.Time, file.NameBytes);
                var member = new ArchiveManifestMember(file.Name, ArchiveMemberType.File, ordinal, file.Length, file.Sha256, metadata);
                fileViews.Add((member, file.OriginalName));
                outputFiles.Add(new(fileViews.Count - 1, file.SourceMember, file.InputId));
                outputEntries.Add(new((uint)file.Length, (uint)folderUncompressed, (ushort)folderOrdinal, file.Date, file.Time, file.Attribs, file.NameBytes));
                folderUncompressed = checked(folderUncompressed + file.Length);
                // Each file record adds 16 fixed bytes, its name bytes and one terminator byte.
                wrapperLength = checked(wrapperLength + 16 + file.NameBytes.Length + 1);
            }
            // Ceiling division into 32768-byte blocks. For example, 70000 bytes gives (70000 +
            // 32767) / 32768 = 3 blocks.
            var dataBlocks = checked((int)((folderUncompressed + 32768 - 1) / 32768));
            var compressedBlockMaximum = folder.Raw ? 0 : WrittenBlockMaximum(folder.TypeCompress);
            // Raw folders use the witnessed source run length. Others use blocks times (8 + worst
            // block size); for example, 3 MSZIP blocks take 3 * (8 + 32775) = 98349 bytes.
            var runLength = folder.Raw ? source!.FolderWitnesses![folder.SourceFolder].RunBytes : checked((long)dataBlocks * (8 + compressedBlockMaximum));
            wrapperLength = checked(wrapperLength + runLength);
            folderEntries.Add(new(folder.TypeCompress, perFolderReserve != 0 ? folder.SourceFolder : -1, dataBlocks));
            reserveData.Add((folder.TypeCompress, (ushort)dataBlocks, (uint)folderUncompressed, (ushort)folder.Files.Count));
            outputFolders.Add(new(folder.TypeCompress, folder.SourceFolder, folder.Raw, folderUncompressed, runLength, Array.AsReadOnly(outputFiles.ToArray())));
            // Raw folders need their witness hash checked; every other folder is listed for
            // recompression.
            if (folder.Raw) requiredWitnesses.Add((folderOrdinal, source!.FolderWitnesses![folder.SourceFolder].Sha256));
            else encodedFolders.Add(folderOrdinal);
        }
        // The worst-case stream must fit in int range, otherwise it is refused as too large.
        if (wrapperLength > int.MaxValue) throw Refusal("CAB-OP-04", CabTexts.WorstCaseTooLarge(worstOutput));
        // Checks the output names against the source names, charging the same budget.
        ArchiveNamespaceReview.Validate(sourceMembers, fileViews, budget, ct);
        var names = fileViews.Select(item => item.Member).ToArray();
        // An edited cabinet keeps its set identifier and cabinet index read from the source
        // features.
        var setId = source is null ? (ushort)0 : BinaryPrimitives.ReadUInt16LittleEndian(features[4..]);
        var cabinetIndex = source is null ? (ushort)0 : BinaryPrimitives.ReadUInt16LittleEndian(features[6..]);
        // A created cabinet takes its set identifier from the digest of its content.
        if (source is null) {
            var contentManifest = new ArchiveWriteManifest(profile, names, ReadOnlySpan<byte>.Empty);
            // The first two digest bytes, read little-endian, become the set identifier, so
            // identical content gives the same identifier.
            setId = BinaryPrimitives.ReadUInt16LittleEndian(SHA256.HashData(Convert.FromHexString(contentManifest.ContentDigest)));
        }
        var header = new CabOutputHeader(reserveFlags, setId, cabinetIndex, sourceReserveLength, perFolderReserve,
            perDataBlockReserve, sourceReserveDigest);
        var expectedFeatures = ArchiveCabFeatures.EncodeWithReserveDigest(false, reserveFlags, setId, cabinetIndex,
            sourceReserveLength, perFolderReserve, perDataBlockReserve, Convert.FromHexString(sourceReserveDigest), reserveData);
        // The expected manifest pairs the output names with the features the written cabinet must
        // reproduce.
        var expected = new ArchiveWriteManifest(profile, names, expectedFeatures);
        // Stage mirrors the stream that saving writes, floored at the stage minimum.
        var stageLimit = Math.Max(StageMinimum, wrapperLength);
        // One second per MiB of LZX input, four at compression level 3. For example, 10485760
        // bytes at level 3 gives 40 seconds.
        var extraCpu = TimeSpan.FromSeconds(outputCompressedBytes * (profile.CompressionLevel == 3 ? 4.0 : 1.0) / 1_048_576.0);
        // 30 seconds base, plus 2 seconds per MiB read, plus encoding time, plus 5 ms per name and
        // edit. Only plans that encode with LZX can be refused for taking too long.
        var estimatedSeconds = 30 + 2.0 * ((source?.SourceLength ?? 0) + editInputBytes) / 1_048_576.0 + extraCpu.TotalSeconds + 0.005 * (names.Length + edits.Count);
        if (extraCpu > TimeSpan.Zero && estimatedSeconds > 7200) throw Refusal(source is null ? "CAB-OP-10a" : "CAB-OP-10b", source is null ? CabTexts.PackingTooSlow(outputCompressedBytes) : CabTexts.ChangeTooSlow(outputCompressedBytes), ArchiveWriteReason.BudgetExceeded);
        // Added directories with no output file under them cannot be recorded in a cabinet and are omitted.
        var orderedNames = names.Select(member => member.Name).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        var omittedDirectoryIds = new HashSet<int>();
        var omittedDirectories = new List<string>();
        foreach (var added in directories) {
            var wanted = added.Name.TrimEnd('/') + "/";
            // For example, with names "a.txt" and "docs/x", "docs/" is not found; its complement
            // gives position 1, and "docs/x" starts with it, so the directory is kept.
            var position = Array.BinarySearch(orderedNames, wanted, StringComparer.Ordinal);
            if (position < 0) position = ~position;
            if (position >= orderedNames.Length || !orderedNames[position].StartsWith(wanted, StringComparison.Ordinal)) {
                omittedDirectories.Add(added.Name);
                if (added.CapturedDirectory is not null) omittedDirectoryIds.Add(added.CapturedDirectory.Id);
            }
        }
        omittedDirectories.Sort(StringComparer.Ordinal);
        // Null for a new cabinet, reported as 0 in the facts.
        var blocksWithoutChecksum = source is null
            ? null : source.FolderWitnesses?.Sum(witness => witness.BlocksWithoutChecksum);
        var sourceDataBlocks = 0;
        // Reads the ushort at offset 2 of each source folder record and sums it over all folders.
        for (var i = 0; i < folderCount; i++) sourceDataBlocks +=
            BinaryPrimitives.ReadUInt16LittleEndian(features.Slice(48 + i * 10));
        // At most 128 omitted directory names are kept as samples.
        var facts = new ArchiveCabReviewFacts(copiedFolders, rebuiltFolders, rebuiltBytes,
            emptiedFolders, addedBytes, additionMethod, outputCompressedBytes, rebuiltCarriesChecksum,
            blocksWithoutChecksum ?? 0, sourceDataBlocks, extraCpu,
            omittedDirectories.Count, omittedDirectories.Take(128).ToArray(), timestampLimitations,
            0, Array.Empty<string>(),
            specialSlashRenames, featuresSigned);
        return new(source, inputById, sourceEdits, additionOrder, expected, captureCost, captureOwner, outputFolders.ToArray(), header, folderEntries.ToArray(), outputEntries.ToArray(),
            requiredWitnesses.ToArray(), encodedFolders.ToArray(), omittedDirectoryIds,
            featuresSigned, extraCpu, facts, stageLimit);
    }

    internal static long OutputBound(ArchiveCabTransformPlan plan) {
        ArgumentNullException.ThrowIfNull(plan);
        return plan.OutputLengthBound;
    }

    /// <summary>Yields, in Ordinal order of the names, each directory prefix of a name that the preceding name
    /// did not already share.</summary>
    internal static IEnumerable<string> AncestorsNotAlreadyListed(IReadOnlyList<string> names)
    {
        // Counts the prefix shared with the previous name, then yields each prefix up to a slash
        // unless the previous name already had a slash there within that shared prefix. For
        // example, "a/bx/y" after "a/b/c" shares 3 characters and yields only "a/bx".
        string? previous = null;
        foreach (var name in names.Order(StringComparer.Ordinal))
        {
            var shared = 0;
            if (previous is not null) while (shared < name.Length && shared < previous.Length && name[shared] == previous[shared]) shared++;
            for (var slash = name.IndexOf('/'); slash >= 0; slash = name.IndexOf('/', slash + 1))
                if (slash >= shared || previous is null || previous.Length <= slash || previous[slash] != '/') yield return name[..slash];
            previous = name;
        }
    }

    /// <summary>Counts the directories implied by the source file names that neither the output file names imply
    /// nor a named folder covers, with up to <paramref name="maxSamples"/> samples (at most 128 preallocated).</summary>
    internal static (int Count, IReadOnlyList<string> Samples) VanishedDirectories(
        IReadOnlyList<string> sourceFileNames, IReadOnlyList<string> outputFileNames,
        IReadOnlyList<string> namedFolders, int maxSamples)
    {
        ArgumentNullException.ThrowIfNull(sourceFileNames);
        ArgumentNullException.ThrowIfNull(outputFileNames);
        ArgumentNullException.ThrowIfNull(namedFolders);
        if (maxSamples is < 0 or > 100000) throw new ArgumentOutOfRangeException(nameof(maxSamples));
        // Folder names are compared without trailing slashes.
        var named = namedFolders.Select(name => name.TrimEnd('/')).ToHashSet(StringComparer.Ordinal);
        // A directory counts as named if it, or any ancestor of it, is a named folder.
        bool IsNamed(string directory)
        {
            if (named.Contains(directory)) return true;
            for (var slash = directory.IndexOf('/'); slash >= 0; slash = directory.IndexOf('/', slash + 1))
                if (named.Contains(directory[..slash])) return true;
            return false;
        }
        // Both streams are sorted again because the ancestors yielded per name need not be in
        // ordinal order across names. For example, "a-b/x" sorts before "a/b/c" but yields "a-b"
        // before "a".
        using var sourceSide = AncestorsNotAlreadyListed(sourceFileNames).Order(StringComparer.Ordinal).GetEnumerator();
        using var outputSide = AncestorsNotAlreadyListed(outputFileNames).Order(StringComparer.Ordinal).GetEnumerator();
        var outputAvailable = outputSide.MoveNext();
        var count = 0;
        var samples = new List<string>(Math.Min(maxSamples, 128));
        while (sourceSide.MoveNext())
        {
            var required = sourceSide.Current;
            while (outputAvailable && StringComparer.Ordinal.Compare(outputSide.Current, required) < 0) outputAvailable = outputSide.MoveNext();
            if (outputAvailable && outputSide.Current == required) continue;
            if (IsNamed(required)) continue;
            // Only directories that the output side lacks and that no named folder covers are
            // counted.
            checked { count++; }
            // Samples stop at maxSamples while the count keeps going.
            if (samples.Count < maxSamples) samples.Add(required);
        }
        return (count, Array.AsReadOnly(samples.ToArray()));
    }

    /// <summary>
    /// Scans the folder records from the last one backward for a folder whose ushort at offset 2 is
    /// non-zero and whose method is 0, 1 or 3; if none qualifies, the fixed type below is returned.
    /// </summary>
    private static ushort LastMethod(ReadOnlySpan<byte> features, int folders) {
        for (var bit = folders - 1; bit >= 0; bit--) {
            var entry = features.Slice(46 + bit * 10, 10);
            var compression = BinaryPrimitives.ReadUInt16LittleEndian(entry);
            if (BinaryPrimitives.ReadUInt16LittleEndian(entry[2..]) != 0 && CabFormat.Method(compression) is 0 or 1 or 3) return compression;
        }
        return 5379;
    }

    /// <summary>
    /// Worst-case compressed size of one written data block per method, used for the run-length
    /// bound; any other method is invalid.
    /// </summary>
    private static int WrittenBlockMaximum(ushort method) => CabFormat.Method(method) switch {
        0 => 32768,
        1 => CabMszipBlockMaximum,
        3 => 0x9000,
        _ => throw ArchiveManifestMember.Invalid(),
    };

    /// <summary>
    /// Shifts the timestamp by the local offset before converting to DOS date and time. For
    /// example, an offset of 120 minutes adds 7200 seconds. Limited flags a shifted time outside
    /// the checked range.
    /// </summary>
    private static (ushort Time, ushort Date, bool Limited) DosTime(ArchiveTransformInput input) {
        var seconds = checked(input.ModifiedTimestamp.Seconds + input.LocalOffsetMinutes * 60L);
        var (time, date) = ArchiveZipMetadata.DosDateTime(seconds);
        return (time, date, seconds < 315532800 || seconds >= 4354819200);
    }

    /// <summary>
    /// Attaches the user-facing text and the refusal id to the exception data; the reason defaults
    /// to InvalidRequest.
    /// </summary>
    private static ArchiveWriteException Refusal(string id, string text, ArchiveWriteReason reason = ArchiveWriteReason.InvalidRequest)
        => new(reason, text) { Data = { ["LanteZo.ArchiveUserMessage"] = text, ["LanteZo.CabRefusalId"] = id } };

    /// <summary>
    /// SourceMember is -1 for input content, and InputId is 0 for source content.
    /// </summary>
    private sealed record DraftFile(string Name, long Length, string Sha256, ushort Attribs, ushort Date, ushort Time,
        byte[] NameBytes, int SourceMember, int InputId, string? OriginalName);

    /// <summary>
    /// SourceFolder is -1 for folders made for additions or empty files. Raw means the source
    /// folder bytes are copied unchanged. UncompressedBytes sums the file lengths again on every
    /// read.
    /// </summary>
    private sealed class DraftFolder(ushort method, int sourceFolder, bool raw, List<DraftFile> files) {
        internal ushort TypeCompress { get; } = method;
        internal int SourceFolder { get; } = sourceFolder;
        internal bool Raw { get; } = raw;
        internal List<DraftFile> Files { get; } = files;
        internal long UncompressedBytes => Files.Sum(file => file.Length);
    }
}
