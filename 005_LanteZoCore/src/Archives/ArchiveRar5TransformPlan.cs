/*
 * Holds an immutable RAR 5.0 transform plan: the source assessment, its inputs, edits and
 * additions, and the exact ordered list of planned members with the expected write manifest.
 * Public and internal factories all route into CreateCore, differing only in capture cost, capture
 * owner, directory merges and retained heap size. The private helpers here share one mutable Build
 * passed by ref. Required charges inputs against a total byte cap, Name and Owned charge the write
 * budget, and Owned numbers repeated (name, type) pairs and validates each member's metadata.
 * Namespace then checks the collected names for collisions and for files that would have to act as
 * parents.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.ObjectModel;

namespace LanteZo.Core.Archives;

/// <summary>
/// An immutable, exact-occurrence RAR 5.0 transform plan.
/// </summary>
public sealed partial class ArchiveRar5TransformPlan : ArchiveContainerTransformPlan
{
    public override ArchiveAssessment Source { get; }
    public override IReadOnlyDictionary<int, ArchiveTransformInput> Inputs { get; }
    public override IReadOnlyList<ArchiveTransformEdit> Edits { get; }

    public override IReadOnlyList<ArchiveTransformAddition> Additions { get; }
    /// <summary>The exact member sequence, including a member's source occurrence and capability identity.</summary>
    public IReadOnlyList<ArchiveRar5PlannedMember> Members { get; }
    public override ArchiveWriteManifest Expected { get; }

    private const string EmptySha256 =
        "E3B0C44298FC1C149AFBF4C8996FB92427AE41E4649B934CA495991B7852B855";
    internal override ArchiveCapturedInputCost CaptureCost { get; }

    internal override ArchiveCapturedInputs? CaptureOwner { get; }

    internal override IReadOnlyDictionary<int, ArchiveCapturedDirectory> Directories { get; }

    /// <summary>
    /// Collections are wrapped in read-only views, so the plan cannot be changed through its public
    /// properties.
    /// </summary>
    private ArchiveRar5TransformPlan(ArchiveAssessment source,
        Dictionary<int, ArchiveTransformInput> inputs, ArchiveTransformEdit[] edits,
        ArchiveTransformAddition[] additions, List<ArchiveRar5PlannedMember> members,
        ArchiveWriteManifest expected, ArchiveCapturedInputCost captureCost,
        ArchiveCapturedInputs? captureOwner)
    {
        Source = source;
        Inputs = new ReadOnlyDictionary<int, ArchiveTransformInput>(inputs);
        Edits = Array.AsReadOnly(edits);
        Additions = Array.AsReadOnly(additions);
        Members = members.AsReadOnly(); Expected = expected; CaptureCost = captureCost;
        CaptureOwner = captureOwner;
        // Without a capture owner the plan uses the shared empty directory map.
        Directories = captureOwner?.Directories ?? NoDirectories;
    }

    /// <summary>
    /// The public path runs with no retained heap allowance and no captured-input cost or owner.
    /// </summary>
    public static ArchiveRar5TransformPlan Create(ArchiveWriteProfile profile,
        ArchiveAssessment source, IReadOnlyList<ArchiveTransformInput> inputs,
        IReadOnlyList<ArchiveTransformEdit> edits,
        IReadOnlyList<ArchiveTransformAddition> additions,
        CancellationToken ct = default)
        => CreateObserved(profile, source, inputs, edits, additions, 0, ct);

    internal static ArchiveRar5TransformPlan CreateObserved(
        ArchiveWriteProfile profile, ArchiveAssessment source,
        IReadOnlyList<ArchiveTransformInput> inputs,
        IReadOnlyList<ArchiveTransformEdit> edits,
        IReadOnlyList<ArchiveTransformAddition> additions,
        long retainedHeapBytes, CancellationToken ct)
        => CreateCore(profile, source, inputs, edits, additions,
            retainedHeapBytes, default, null, ct, null);

    /// <summary>
    /// The captured path passes its capture cost, owner and optional directory merges through to
    /// CreateCore.
    /// </summary>
    internal static ArchiveRar5TransformPlan CreateCaptured(
        ArchiveWriteProfile profile, ArchiveAssessment source,
        IReadOnlyList<ArchiveTransformInput> inputs,
        IReadOnlyList<ArchiveTransformEdit> edits,
        IReadOnlyList<ArchiveTransformAddition> additions,
        ArchiveCapturedInputCost captureCost, CancellationToken ct,
        ArchiveCapturedInputs? owner = null,
        IReadOnlyList<ArchiveCapturedDirectoryMerge>? directoryMerges = null,
        long retainedHeapBytes = 0)
        => CreateCore(profile, source, inputs, edits, additions,
            retainedHeapBytes, captureCost, owner, ct, directoryMerges);

    /// <summary>
    /// Decodes a manifest member's metadata and adds plan-level rules on top of the metadata
    /// constructor's checks. The name may be at most 65536 UTF-8 bytes, and the decoded type must
    /// match the manifest type.
    /// </summary>
    private static ArchiveRar5Metadata ValidateMetadata(ArchiveManifestMember member)
    {
        if (ArchiveWritePolicy.Utf8.GetByteCount(member.Name) > 65536)
            throw ArchiveWriteBudget.Limit();
        ArchiveRar5Metadata metadata = ArchiveRar5Metadata.Decode(member.Metadata);
        if (metadata.Type != member.Type) throw Unsupported();
        // Reject a solid dictionary larger than 64 MiB.
        if (((metadata.Compression >> 7) & 7) != 0)
        {
            // This runs only when the solid field (bits 7-9) is nonzero. The base size is 128 KiB
            // shifted left by bits 10-14. For example, a field of 9 gives 64 MiB, which is still
            // allowed.
            long dictionary = 128L * 1024L << (int)((metadata.Compression >> 10) % 32);
            // For algorithm 1, bits 15-19 add that many thirty-seconds of the base. Field 9 with a
            // fraction of 1 gives 64 MiB plus 2 MiB, which exceeds the limit.
            if ((metadata.Compression % 64) == 1) dictionary +=
                (dictionary / 32) *
                ((long)(metadata.Compression >> 15) % 32);
            if (dictionary > 64L << 20)
                throw ArchiveWriteBudget.Limit();
        }
        // If encryption bit 0 is clear and there is no CRC32 or BLAKE2sp, nothing is left to
        // confirm a password, so the member is refused.
        if (metadata.EncryptionFlags is { } flags &&
            (flags & 1) == 0 && !metadata.HasCrc32 && !metadata.HasBlake2sp)
            throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature,
                "This encrypted RAR member has no password check or content checksum to establish its password.");
        return metadata;
    }

    /// <summary>
    /// An empty member gets compression 0, meaning a zero solid field. Otherwise the profile level
    /// goes into bits 7-9, and a level above 5 fails the metadata constructor.
    /// </summary>
    private static ulong Compression(ArchiveWriteProfile profile, long length) =>
        length == 0 ? 0 : (ulong)profile.CompressionLevel << 7;

    /// <summary>
    /// Keeps the source member's identity fields, sets header flag bit 1 and recomputes compression
    /// for the new length. The count power comes from the profile only when the source was already
    /// encrypted. Filter features fall back to 0, which stays valid even when the new solid field
    /// is 0.
    /// </summary>
    private static ArchiveRar5Metadata Replacement(ArchiveRar5Metadata old,
        long length, ArchiveWriteProfile profile) => new(old.Type,
            old.HeaderFlags | 0x02, old.Attributes, old.Host,
            Compression(profile, length), old.BasicModifiedSeconds,
            old.HasCrc32, old.HasBlake2sp, old.Times, old.Owner,
            old.EncryptionFlags,
            old.EncryptionFlags is null ? null : profile.Encryption.CountPower);

    private static ArchiveRar5Metadata NewMetadata(ArchiveMemberType type,
        long length, int mode, ArchiveTimestamp modified,
        ArchiveWriteProfile profile)
    {
        // A time within 0 to uint.MaxValue seconds uses flags 0x13. Any other time at or after
        // FileTimeEpochSeconds that fits ticks uses 0x02. Anything else cannot be stored exactly
        // and throws.
        ArchiveRar5Times times;
        // Keep the historical, widely supported basic Unix field when it is
        // exact.
        if (modified.Seconds is >= 0 and <= uint.MaxValue) times = new(0x13,
            modified, null, null);
        else if (modified.Seconds >= ArchiveRar5Metadata.FileTimeEpochSeconds &&
            modified.FitsTicks) times = new(0x02, modified, null, null);
        else throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature,
            "RAR cannot represent this modification time exactly with its supported Unix/FILETIME fields.");

        // Only files are encrypted, because the metadata constructor rejects encryption on
        // directories.
        bool protectedOutput = type is ArchiveMemberType.File &&
            profile.Encryption.Mode != ArchiveEncryptionMode.None;
        // Header bit 0 is always set because a times block is always present. The host is 1, with
        // 0x8000 or 0x4000 added to the mode. Mode bits 12-15 must therefore be clear or already
        // match, or the constructor throws.
        return new(type, type is ArchiveMemberType.File ? 0x3UL : 0x1UL,
            (uint)(mode | (type is ArchiveMemberType.File ? 0x8000 : 0x4000)),
            1, type is ArchiveMemberType.File ? Compression(profile, length) : 0, null,
            true, false, times, null, protectedOutput ? 3 : null,
            protectedOutput ? profile.Encryption.CountPower : null);
    }

    /// <summary>
    /// Fails on any name clash or on any file that has another member beneath it. Directory names
    /// lose trailing slashes so that "d/" and "d" collide.
    /// </summary>
    private static void Namespace(IEnumerable<(ArchiveManifestMember Member, bool RequiresExactPath)> members,
        CancellationToken ct)
    {
        var names = new Dictionary<string, (ArchiveMemberType Type, bool RequiresExactPath)>(StringComparer.Ordinal);
        var files = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (member, requiresExactPath) in members)
        {
            ct.ThrowIfCancellationRequested();
            string comparison = member.Type == ArchiveMemberType.Directory
                ? member.Name.TrimEnd('/') : member.Name;
            // A repeated name is allowed only when neither occurrence requires an exact path and
            // both have the same type. The later entry then replaces the earlier one.
            if (names.TryGetValue(comparison, out var previous) &&
                (requiresExactPath || previous.RequiresExactPath ||
                    previous.Type != member.Type))
                throw ArchiveManifestMember.Invalid();
            names[comparison] = (member.Type, requiresExactPath);
            if (member.Type == ArchiveMemberType.File) files.Add(comparison);
        }
        // A file may not be the parent of any other member.
        string[] ordered = [.. names.Keys];
        Array.Sort(ordered, StringComparer.Ordinal);
        foreach (string file in files)
        {
            ct.ThrowIfCancellationRequested();
            string prefix = file + "/";
            // In ordinal order, every key starting with the prefix follows the insertion point of
            // the prefix itself, so only one key needs checking.
            int index = Array.BinarySearch(ordered, prefix, StringComparer.Ordinal);
            // For example, with keys ["a", "a/b"] and file "a", searching for "a/" returns ~1, so
            // index 1 is checked and "a/b" triggers the failure.
            if (index < 0) index = ~index;
            if (index < ordered.Length && ordered[index].StartsWith(prefix, StringComparison.Ordinal))
                throw ArchiveManifestMember.Invalid();
        }
    }

    private static ArchiveWriteException Unsupported() => new(
        ArchiveWriteReason.UnsupportedFeature,
        "The complete RAR5 source metadata or password profile cannot be preserved by this operation.");
    private static ArchiveWriteException Changed() => new(
        ArchiveWriteReason.SourceChanged,
        "The exact reviewed RAR member occurrence is no longer available.");

    /// <summary>
    /// Looks up an input by id among the captured inputs. Each call reserves the input's length
    /// against a 64 GiB cap on all requested bytes before adding it and marking the id used.
    /// </summary>
    private static ArchiveTransformInput Required(int id, ref Build build)
    {
        ArchiveTransformInput input;
        if (!build.captured.TryGetValue(id, out input!)) throw ArchiveManifestMember.Invalid();
        ArchiveWriteBudget.Reserve(build.requested, input.Length,
            64L << 30);
        build.requested += input.Length; build.used.Add(id);
        return input;
    }

    /// <summary>
    /// Charges a name to the budget without counting a member, and rejects names over 65536 UTF-8
    /// bytes.
    /// </summary>
    private static void Name(string name, ref Build build)
    {
        int bytes = ArchiveWritePolicy.Utf8.GetByteCount(name);
        if (bytes > 65536) throw ArchiveWriteBudget.Limit();
        build.budget.AddNameChars(name.Length);
        build.budget.AddMetadata(bytes, 2L * name.Length + 128, 0);
    }

    /// <summary>
    /// Charges one member to the budget, including an estimated metadata cost that grows with name
    /// and metadata length. The checked arithmetic throws on overflow.
    /// </summary>
    private static void Owned(string name, ArchiveMemberType type, long length,
        string digest, ReadOnlySpan<byte> metadata, int? sourceIndex,
        int? inputId, string originalName, ref Build build)
    {
        build.budget.AddMember();
        build.budget.AddNameChars(name.Length);
        build.budget.AddLogicalBytes(length);
        build.budget.AddMetadata(ArchiveWritePolicy.Utf8.GetByteCount(name) + metadata.Length + 64L,
            checked(4L * name.Length + 4L * metadata.Length + 1024), 0);
        var occurrence = (name, type);
        // Occurrence indexes count from 0 for each (name, type) pair. A second file named "x" gets
        // index 1.
        int index = build.occurrences.GetValueOrDefault(occurrence); build.occurrences[occurrence] = index + 1;
        var expected = new ArchiveManifestMember(name, type, index, length, digest, metadata);
        // Validation runs after the member is charged and numbered but before it is recorded. If
        // it throws, the member never enters the lists.
        ValidateMetadata(expected);
        // Preserve the reviewed selection and backend identity of every
        // replacement and addition even when its destination bytes match the
        // source capability's metadata, byte count and original content.
        build.members.Add(new(expected, sourceIndex, inputId));
        build.namespaceRows.Add((expected, originalName));
    }

    /// <summary>
    /// This is a mutable struct shared by the helpers through ref. Passing it by value would make
    /// their updates to requested and the budget disappear.
    /// </summary>
    private struct Build
    {
        public Dictionary<int, ArchiveTransformInput> captured;
        public long requested;
        public HashSet<int> used;
        public ArchiveWriteBudget budget;
        public Dictionary<(string Name, ArchiveMemberType Type), int> occurrences;
        public List<ArchiveRar5PlannedMember> members;
        public List<(ArchiveManifestMember Member, string OriginalName)> namespaceRows;
    }
}

/// <summary>One exact RAR occurrence and its input witness, or <see langword="null"/> for a synthetic addition.</summary>
public sealed record ArchiveRar5PlannedMember(ArchiveManifestMember Expected,
    int? SourceIndex, int? InputId);
