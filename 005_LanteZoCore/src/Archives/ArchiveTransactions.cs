/*
 * Frames, bounds and verifies a binary archive manifest sidecar, and answers member-selection and
 * naming questions against a sorted manifest catalog. EncodedLength sizes a sidecar before
 * writing, and the write helpers refuse to go past that length while hashing every byte they emit.
 * The reader pulls every byte through Take, which caps reads at the expected length and hashes
 * them. Complete then checks the counts, the end marker, the exact stream length, the three
 * digests and the file hash, and any failure makes the reader unusable. ArchiveMemberCommandReview
 * sorts members once and keeps prefix sums, so folder queries are two binary searches plus
 * subtractions.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace LanteZo.Core.Archives;

public static partial class ArchiveManifestSidecar
{
    internal const int HeaderBytes = 156, FixedBytes = 160;
    internal static ReadOnlySpan<byte> Magic => "FCAMSC01"u8;
    internal static ReadOnlySpan<byte> End => "FCME"u8;

    /// <summary>
    /// Sums the fixed part, the features and the encoded profile, then adds 4 bytes plus the body
    /// for each member. The body is 58 bytes plus the UTF-8 name plus the metadata, so a member
    /// named "a.txt" with no metadata adds 67. A body over 1 MiB or a total over 128 MiB throws the
    /// budget limit, and checked arithmetic turns overflow into an exception.
    /// </summary>
    internal static long EncodedLength(ArchiveWriteManifest manifest, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(manifest); ct.ThrowIfCancellationRequested();
        long max = FixedBytes + manifest.Features.Length + ArchiveWriteProfileEncoding.Length(manifest.Profile) - 16;
        foreach (var m in manifest.Members)
        {
            ct.ThrowIfCancellationRequested();
            int body = checked(58 + ArchiveWritePolicy.Utf8.GetByteCount(m.Name) + m.Metadata.Length);
            if (body > 1048576) throw ArchiveWriteBudget.Limit();
            max = checked(max + 4 + body);
            if (max > 134217728L) throw ArchiveWriteBudget.Limit();
        }
        return max;
    }

    public static ArchiveManifestSidecarReader OpenRead(Stream ownedInput, ArchiveManifestSidecarInfo expected,
        Guid nonce, ArchiveManifestPurpose purpose, ArchiveWriteProfile profile, CancellationToken cancellationToken = default)
        => new(ownedInput, expected, nonce, purpose, profile, cancellationToken);

    internal static void ValidateScope(Guid nonce, ArchiveManifestPurpose purpose)
    {
        // An empty nonce or an undefined purpose value is rejected before any sidecar work starts.
        if (nonce == Guid.Empty || !Enum.IsDefined(purpose))
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The archive manifest transaction scope is invalid.");
    }
    /// <summary>
    /// Every structural, length or digest mismatch maps to this one NeedsReview error, so callers
    /// keep the transaction instead of acting on it.
    /// </summary>
    internal static ArchiveWriteException Invalid() => new(ArchiveWriteReason.NeedsReview, "The archive manifest sidecar is incomplete, changed or unsupported; keep the transaction for review.");

    private static void Append(ReadOnlySpan<byte> bytes, ref ManifestSidecarWriteContext c)
    {
        c.CancellationToken.ThrowIfCancellationRequested();
        // Writing past the precomputed Length throws, so the output never grows beyond what
        // EncodedLength allowed.
        if (bytes.Length > c.Length - c.Written) throw Invalid();
        // The stream and the hash get the same bytes in the same order, so the hash covers exactly
        // what was written.
        c.OwnedOutput.Write(bytes); c.Hash.AppendData(bytes); c.Written += bytes.Length;
    }
    private static void Append(int value, ref ManifestSidecarWriteContext c)
    {
        Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value); Append(b, ref c);
    }
    /// <summary>
    /// The context is passed by ref so that Written and the shared hash state carry across
    /// successive Append calls.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct ManifestSidecarWriteContext
    {
        public CancellationToken CancellationToken;
        public long Length, Written;
        public Stream OwnedOutput;
        public IncrementalHash Hash;
    }
}

public sealed partial class ArchiveManifestSidecarReader : IDisposable
{
    private readonly Stream input;
    private readonly ArchiveManifestSidecarInfo expected;
    private readonly CancellationToken cancellationToken;
    private readonly IncrementalHash fileHash;
    private ArchiveManifestDigestBuilder digests;
    private readonly byte[] features;
    private readonly (string Manifest, string Content, string Metadata) expectedDigests;
    private readonly ArchiveWriteBudget budget;
    private readonly Dictionary<(string Name, ArchiveMemberType Type), int> occurrences;
    /// <summary>
    /// read counts bytes taken through Take. failed latches after any error in Complete, so the
    /// reader cannot be reused after a partial check.
    /// </summary>
    private long read; private int index; private bool failed, disposed;
    public ArchiveWriteProfile Profile { get; }
    public int DeclaredMembers { get; }
    public long DeclaredLogicalBytes { get; }
    public ReadOnlySpan<byte> Features => features;
    public bool IsComplete { get; private set; }
    public string? VerifiedManifestDigest { get; private set; }
    public string? VerifiedContentDigest { get; private set; }
    public string? VerifiedMetadataDigest { get; private set; }

    public void Complete()
    {
        // Returns at once after a successful completion, so repeat calls do not read or rehash.
        EnsureLive(); if (IsComplete) return;
        try
        {
            // All declared members must have been consumed and their logical bytes must add up to
            // the declared total before the end marker is read.
            if (index != DeclaredMembers || budget.LogicalBytes != DeclaredLogicalBytes) throw ArchiveManifestSidecar.Invalid();
            Span<byte> end = stackalloc byte[4]; Take(end);
            // Beyond the marker, the byte count, the stream position and the stream length must
            // all equal the expected length, and one more ReadByte must hit end of stream.
            if (!end.SequenceEqual(ArchiveManifestSidecar.End) || read != expected.Length || input.Position != read || input.Length != expected.Length || input.ReadByte() != -1)
                throw ArchiveManifestSidecar.Invalid();
            var actual = digests.Complete();
            // The file hash is compared in fixed time against the expected hex value. A malformed
            // hex string also throws and marks the reader failed.
            if (actual.Manifest != expectedDigests.Manifest || actual.Content != expectedDigests.Content || actual.Metadata != expectedDigests.Metadata ||
                !CryptographicOperations.FixedTimeEquals(fileHash.GetHashAndReset(), Convert.FromHexString(expected.Sha256)))
                throw ArchiveManifestSidecar.Invalid();
            // Cancellation is checked after verification and before the verified digests are
            // published, so they are set only together with IsComplete.
            cancellationToken.ThrowIfCancellationRequested();
            VerifiedManifestDigest = actual.Manifest; VerifiedContentDigest = actual.Content; VerifiedMetadataDigest = actual.Metadata;
            IsComplete = true;
        }
        catch { failed = true; throw; }
    }
    private void Take(Span<byte> bytes)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The length is checked before reading, so a longer stream can never be read past the
        // expected size.
        if (bytes.Length > expected.Length - read) throw ArchiveManifestSidecar.Invalid();
        try { input.ReadExactly(bytes); }
        catch (EndOfStreamException) { throw ArchiveManifestSidecar.Invalid(); }
        fileHash.AppendData(bytes); read += bytes.Length;
    }
    private static int Int(ReadOnlySpan<byte> bytes, int offset) => BinaryPrimitives.ReadInt32LittleEndian(bytes[offset..]);
    private void EnsureLive() { ObjectDisposedException.ThrowIf(disposed, this); if (failed) throw ArchiveManifestSidecar.Invalid(); }
    /// <summary>
    /// The hash and the digest builder are released once, and digests is null-guarded.
    /// </summary>
    public void Dispose() { if (disposed) return; disposed = true; digests?.Dispose(); fileHash.Dispose(); }
}

internal sealed record ArchiveMemberCommandScope(string Path, bool Directory, int Occurrence, int Copies, int Files, int DirectoryRecords,
    long LogicalBytes)
{
    internal int PhysicalEntries => checked(Files + DirectoryRecords);
    /// <summary>
    /// Only file changes carry an occurrence, because directory selections stand for a whole
    /// prefix.
    /// </summary>
    internal ArchiveChange Change(ArchiveChangeKind kind, string? destination = null) => new(kind, Path, null, destination, Directory ? null : Occurrence);
}

internal sealed class ArchiveMemberCommandReview
{
    /// <summary>
    /// ordered is sorted by ordinal name, with files before directories of the same name and then
    /// by occurrence. Each count array holds n+1 entries, where entry i covers ordered[0..i), so a
    /// range [s,e) costs c[e]-c[s].
    /// </summary>
    private readonly ArchiveManifestMember[] ordered;
    private readonly int[] fileCounts, directoryCounts;
    private readonly long[] lengths;
    internal long RetainedHeapBytes { get; }
    private readonly Dictionary<string, int> files = new(StringComparer.Ordinal), directories = new(StringComparer.Ordinal);

    internal ArchiveMemberCommandReview(ArchiveAssessment assessment, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(assessment);
        var members = assessment.Manifest.Members; var budget = new ArchiveWriteBudget();
        // Estimated heap use is charged to the budget before the members are copied, so an
        // oversized catalog is refused early.
        budget.AddMetadata(0, checked(4096L + assessment.Manifest.Features.Length + members.Count * 160L), 0);
        foreach (var member in members) { ct.ThrowIfCancellationRequested(); budget.AddMetadata(0, checked(512L + member.Metadata.Length + member.Name.Length * 2L), 0); }
        ordered = members.ToArray();
        Array.Sort(ordered, (a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal) is { } n and not 0 ? n :
            a.Type != b.Type ? a.Type == ArchiveMemberType.File ? -1 : 1 : a.Occurrence.CompareTo(b.Occurrence));
        fileCounts = new int[ordered.Length + 1]; directoryCounts = new int[ordered.Length + 1]; lengths = new long[ordered.Length + 1];
        for (int i = 0; i < ordered.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            var member = ordered[i]; var map = member.Type == ArchiveMemberType.Directory ? directories : files;
            // Copies are counted per name, in separate maps for files and directories.
            map[member.Name] = checked(map.GetValueOrDefault(member.Name) + 1);
            fileCounts[i + 1] = fileCounts[i] + (member.Type == ArchiveMemberType.File ? 1 : 0);
            directoryCounts[i + 1] = directoryCounts[i] + (member.Type == ArchiveMemberType.Directory ? 1 : 0);
            // For files "a/x" of 10 bytes and "a/y" of 5 bytes, lengths becomes [0,10,15].
            lengths[i + 1] = checked(lengths[i] + member.Length);
        }
        RetainedHeapBytes = budget.RetainedHeapBytes;
    }

    internal ArchiveMemberCommandScope Select(string name, bool directory, int occurrence = 0)
    {
        ArchiveWritePolicy.ValidateName(name, directory ? ArchiveMemberType.Directory : ArchiveMemberType.File);
        if (directory)
        {
            string trimmed = name.TrimEnd('/'), prefix = trimmed + "/";
            // For "docs" with file "docs/a.txt" (3 bytes) and directory "docs": "docs" sorts
            // before "docs/", so the range holds only the file. That gives f=1, d=0+1=1 and 3
            // bytes.
            var (start, end) = Range(prefix); int d = directoryCounts[end] - directoryCounts[start] + directories.GetValueOrDefault(trimmed), f = fileCounts[end] - fileCounts[start];
            if (d + f == 0) throw Changed();
            return new(prefix, true, 0, 0, f, d, lengths[end] - lengths[start]);
        }
        int copies = files.GetValueOrDefault(name);
        if (occurrence < 0 || occurrence >= copies) throw Changed();
        // Files sort before same-named directories and by occurrence, so the copy at LowerBound
        // plus occurrence is the one selected.
        return new(name, false, occurrence, copies, 1, 0, ordered[LowerBound(name) + occurrence].Length);
    }

    internal string? RenameProblem(ArchiveMemberCommandScope source, string destination)
    {
        try { ArchiveWritePolicy.ValidateName(destination, source.Directory ? ArchiveMemberType.Directory : ArchiveMemberType.File); }
        catch (ArchiveWriteException ex) { return ex.Message; }
        string trimmed = destination.TrimEnd('/');
        // Trailing slashes are ignored, so "x/" renamed to "x" counts as unchanged.
        if (trimmed == source.Path.TrimEnd('/')) return "The name is unchanged.";
        var (start, end) = Range(trimmed + "/");
        // The name is taken if a file or directory record exists with it, or if any member lives
        // under it.
        return files.ContainsKey(trimmed) || directories.ContainsKey(trimmed) || start != end ? "A member or folder already has that name. Choose another name." : null;
    }

    internal string? FolderProblem(string path)
    {
        try { ArchiveWritePolicy.ValidateName(path, ArchiveMemberType.Directory); }
        catch (ArchiveWriteException ex) { return ex.Message; }
        string trimmed = path.TrimEnd('/');
        var (start, end) = Range(trimmed + "/");
        if (files.ContainsKey(trimmed) || directories.ContainsKey(trimmed) || start != end) return "A member or folder already has that name.";
        int slash = trimmed.IndexOf('/');
        // Every ancestor is checked. For "a/b/c", a file named "a" or "a/b" blocks the folder.
        while (slash >= 0) { if (files.ContainsKey(trimmed[..slash])) return "A file blocks this folder path."; slash = trimmed.IndexOf('/', slash + 1); }
        return null;
    }

    internal bool DirectoryExists(string path)
    {
        // An empty path is the archive root, which always exists.
        if (path.Length == 0) return true;
        string trimmed = path.TrimEnd('/'); var (start, end) = Range(trimmed + "/");
        // A folder exists either as an explicit record or implicitly through members under its
        // prefix.
        return directories.ContainsKey(trimmed) || start != end;
    }

    internal string? DestinationFolderProblem(string path)
    {
        // Unlike FolderProblem, an existing folder is an acceptable destination here, and only
        // file names that clash are rejected.
        if (path.Length == 0) return null;
        try { ArchiveWritePolicy.ValidateName(path, ArchiveMemberType.Directory); } catch (ArchiveWriteException ex) { return ex.Message; }
        string trimmed = path.TrimEnd('/');
        if (files.ContainsKey(trimmed)) return "An archive file already uses this folder name.";
        int slash = trimmed.IndexOf('/');
        while (slash >= 0) { if (files.ContainsKey(trimmed[..slash])) return "An archive file blocks this folder path."; slash = trimmed.IndexOf('/', slash + 1); }
        return null;
    }

    private (int Start, int End) Range(string prefix)
    {
        // Sorting keeps all names with the prefix contiguous from the lower bound, and a second
        // binary search finds where that run ends. start equals end when nothing matches.
        int start = LowerBound(prefix), end = start;
        int high = ordered.Length;
        while (end < high) { int mid = end + (high - end) / 2; if (ordered[mid].Name.StartsWith(prefix, StringComparison.Ordinal)) end = mid + 1; else high = mid; }
        return (start, end);
    }
    private int LowerBound(string name)
    {
        int low = 0, high = ordered.Length;
        // Finds the first index whose name is not ordinally less than the key, or ordered.Length
        // if there is none.
        while (low < high) { int mid = low + (high - low) / 2; if (StringComparer.Ordinal.Compare(ordered[mid].Name, name) < 0) low = mid + 1; else high = mid; }
        return low;
    }
    /// <summary>
    /// Raised when a requested name, copy or folder is missing from the catalog this review was
    /// built from.
    /// </summary>
    private static ArchiveWriteException Changed() => new(ArchiveWriteReason.SourceChanged, "The selected archive member no longer matches the complete catalog. Refresh the archive and select it again.");
}
