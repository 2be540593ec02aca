/*
 * Records, as a small JSON document, the scope of one saved-copy publication: the edit session,
 * the source version and timestamp, the destination directory, and four leaf names bound to a
 * nonce. Encode validates the record and then serializes it under a 64 KiB cap. Decode caps the
 * size, requires exactly the eighteen record fields, deserializes with unknown members rejected,
 * and then runs the same validation. RequireSource and RequireReceipt later compare the stored
 * fields with a live source observation or with a publication receipt, and throw one IOException
 * on any mismatch.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanteZo.Core.Archives;

namespace LanteZo.Core.Edit;

/// <summary>Bounded intent for an unknown-outcome copy publication. Directory relationship authority stays native.</summary>
internal sealed record EditSaveCopyIntent(
    int Version, Guid Nonce, string Session, string SessionRecord, string CaptureIdentity, string SourceIdentity,
    long Length, string Sha256, string SourceMetadata, string OriginDigest, long ModifiedSeconds,
    int ModifiedNanoseconds, string DestinationDirectory, string ParentIdentity, string TargetLeaf,
    string StageLeaf, string PreparedLeaf, string OutcomeLeaf)
{
    /// <summary>
    /// The byte cap applies in both directions, so a record that Encode accepts can always pass
    /// Decode's size check.
    /// </summary>
    internal const string FileName = "save-copy.json"; internal const int MaximumBytes = 65536;
    /// <summary>
    /// Disallowing unmapped members makes any unknown JSON property fail deserialization. Together
    /// with the field count check in Decode, this means the stored shape cannot quietly grow.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { MaxDepth = 4, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// JsonIgnore keeps this derived path out of the JSON, so Encode writes exactly the eighteen
    /// fields that Decode demands.
    /// </summary>
    [JsonIgnore] internal string DestinationPath => Path.Combine(DestinationDirectory, TargetLeaf);
    /// <summary>
    /// Every source fact is compared by exact equality. A source with no member timestamp fails
    /// just as a differing timestamp does.
    /// </summary>
    internal void RequireSource(EditSessionRecord session, string capture, ArchiveFileObservation source)
    {
        if (Session != session.Id || SessionRecord != session.StoredRecordSha256 || CaptureIdentity != capture ||
            SourceIdentity != source.Version.Identity || Length != source.Version.Length || Sha256 != source.Version.Sha256 ||
            SourceMetadata != source.MetadataDigest || OriginDigest != source.Origin.Digest ||
            source.MemberModified is not { } member || member != new ArchiveTimestamp(ModifiedSeconds, ModifiedNanoseconds)) throw Invalid();
    }
    /// <summary>
    /// This compares the receipt's nonce, parent, source, leaves, size, digest, origin and
    /// timestamp. Session and capture are not part of this check.
    /// </summary>
    internal void RequireReceipt(EditSaveCopyRecord receipt)
    {
        if (receipt.Nonce != Nonce || receipt.ParentIdentity != ParentIdentity || receipt.SourceIdentity != SourceIdentity ||
            receipt.StageLeaf != StageLeaf || receipt.TargetLeaf != TargetLeaf || receipt.Length != Length ||
            receipt.Sha256 != Sha256 || receipt.OriginDigest != OriginDigest ||
            receipt.ModifiedSeconds != ModifiedSeconds || receipt.ModifiedNanoseconds != ModifiedNanoseconds) throw Invalid();
    }
    /// <summary>
    /// Validating first means no record that would later fail Decode's validation is ever
    /// serialized.
    /// </summary>
    internal byte[] Encode()
    {
        Validate();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(this, Json);
        return bytes.Length <= MaximumBytes ? bytes : throw Invalid();
    }
    internal static EditSaveCopyIntent Decode(byte[] bytes)
    {
        // Empty or oversized input is rejected before any parsing work is done.
        if (bytes.Length == 0 || bytes.Length > MaximumBytes) throw Invalid();
        // Invalid() throws an IOException, which passes through unwrapped because the filter below
        // lists only JSON, argument, invalid-operation and archive write exceptions.
        try
        {
            // The count is discarded; the call matters only for any exception the policy encoding
            // raises while decoding these bytes.
            ArchiveWritePolicy.Utf8.GetCharCount(bytes);
            using var document = JsonDocument.Parse(bytes, new() { MaxDepth = 4 });
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw Invalid();
            string[] names = [.. document.RootElement.EnumerateObject().Select(static field => field.Name)];
            // Duplicate names are counted here because the deserializer would otherwise keep only
            // one of them. For example, two "Nonce" entries plus sixteen others give 18 names but
            // 17 distinct, so the record is rejected. A missing field fails the first test.
            if (names.Length != 18 || names.Distinct(StringComparer.Ordinal).Count() != 18) throw Invalid();
            var value = JsonSerializer.Deserialize<EditSaveCopyIntent>(bytes, Json) ?? throw Invalid();
            value.Validate(); return value;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException or ArchiveWriteException)
        { throw new IOException("The saved-copy destination record cannot be reviewed. Its files are kept.", ex); }
    }
    private void Validate()
    {
        // A valid artifact leaf starts with the fixed prefix, then the nonce as 32 hex digits with
        // no hyphens, then '-', and ends with the given suffix.
        bool Artifact(string leaf, string suffix) => leaf.StartsWith(".lantezo-archive-" + Nonce.ToString("N") + '-', StringComparison.Ordinal) && leaf.EndsWith(suffix, StringComparison.Ordinal);
        // The length range is 0 to 1,073,741,824 bytes (1 GiB), the same ceiling Prepare enforces.
        // The session must parse as a hyphen-free GUID.
        if (Version != 1 || Nonce == Guid.Empty || Length is < 0 or > 1073741824L || !Guid.TryParseExact(Session, "N", out _)) throw Invalid();
        ValidateDirectory(DestinationDirectory);
        // Each identity must be non-empty, at most 4096 characters long, and free of control
        // characters.
        foreach (var boundary in new[] { CaptureIdentity, SourceIdentity, ParentIdentity })
            if (boundary is null or { Length: 0 or > 4096 } || boundary.Any(char.IsControl)) throw Invalid();
        foreach (var value in new[] { SessionRecord, Sha256, SourceMetadata, OriginDigest })
        { if (string.IsNullOrEmpty(value)) throw Invalid(); ArchiveWritePolicy.ValidateDigest(value); }
        string[] leaves = [TargetLeaf, StageLeaf, PreparedLeaf, OutcomeLeaf];
        foreach (var leaf in leaves) EditSaveCopyNames.Validate(leaf);
        // Distinctness ignores case, so "Copy.txt" and "copy.txt" count as one leaf. The prepared
        // and outcome leaves share the ".manifest" suffix but must still differ.
        if (leaves.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 4 || !Artifact(StageLeaf, ".stage") || !Artifact(PreparedLeaf, ".manifest") ||
            !Artifact(OutcomeLeaf, ".manifest") || !new ArchiveTimestamp(ModifiedSeconds, ModifiedNanoseconds).FitsTicks) throw Invalid();
    }
    internal static void ValidateDirectory(string path)
    {
        // The path must already be in normalized form. "C:\dir\" (trailing separator) and
        // "C:\a\..\b" both differ from their normalized form and fail. On Windows only
        // drive-letter roots pass, so a UNC path such as "\\server\share" is rejected.
        if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path) || Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)) != path ||
            OperatingSystem.IsWindows() && (path.Length < 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\')) throw Invalid();
        ArchiveTransactionFacts.ValidateText(path, 16384);
    }
    private static IOException Invalid() => new("The saved-copy destination record has an invalid or mismatched scope. All copies are kept.");
}
