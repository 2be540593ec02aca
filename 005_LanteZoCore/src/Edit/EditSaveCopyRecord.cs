/*
 * Defines the durable receipt for a saved-copy attempt as a 16-field JSON record, with sequence 1
 * for the prepared phase and sequence 2 for the published or needs-review outcome. Prepared builds
 * the first record from a reviewed stage, and Outcome derives the second from it. Encode and
 * Decode both run Validate and enforce the MaximumBytes bound. Decode also requires each field
 * exactly once and wraps JSON, argument, archive-write and invalid-operation failures in an
 * IOException.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanteZo.Core.Archives;

namespace LanteZo.Core.Edit;

/// <summary>
/// One small copy-of-check saved-copy receipt.
/// </summary>
internal sealed record EditSaveCopyRecord(
    int Version,
    Guid Nonce,
    int Sequence,
    string Phase,
    string ParentIdentity,
    string SourceIdentity,
    string StageLeaf,
    string TargetLeaf,
    string OutputIdentity,
    long Length,
    string Sha256,
    string MetadataDigest,
    string OriginDigest,
    long ModifiedSeconds,
    int ModifiedNanoseconds,
    string? PublishedMetadataDigest)
{
    /// <summary>
    /// Also used by the reservation check in EditSaveCopyPublication, which requires the reserved
    /// artifact's maximum length to equal this.
    /// </summary>
    internal const int MaximumBytes = 65536;

    internal static EditSaveCopyRecord Prepared(
        Guid nonce,
        EditPreparedSaveCopy prepared,
        string leaf)
    {
        ArchiveFileObservation output = prepared.Output.Reviewed;
        // A missing timestamp fails here because the receipt stores its seconds and nanoseconds
        // exactly.
        if (output.MemberModified is not { } modified)
        {
            throw new IOException("The exact saved-copy timestamp is missing.");
        }
        // Version 1, sequence 1, phase "prepared" and no published digest: the only combination
        // Validate allows for a first receipt.
        return new EditSaveCopyRecord(
            1,
            nonce,
            1,
            "prepared",
            output.ParentIdentity,
            prepared.Source.Reviewed.Version.Identity,
            output.LeafName,
            leaf,
            output.Version.Identity,
            output.Version.Length,
            output.Version.Sha256,
            output.MetadataDigest,
            output.Origin.Digest,
            modified.Seconds,
            modified.Nanoseconds,
            null);
    }

    /// <summary>
    /// Example: a prepared record with a non-null published file becomes Sequence 2, Phase
    /// "published" with that file's metadata digest; with null it becomes "needs-review" with a
    /// null digest, which Validate also accepts. All other fields, the nonce included, carry over,
    /// so both receipts describe the same attempt.
    /// </summary>
    internal EditSaveCopyRecord Outcome(ArchiveFileObservation? published)
    {
        Validate();
        // Only a sequence 1 record can yield an outcome, so no outcome derives from another
        // outcome.
        if (Phase != "prepared")
        {
            throw new IOException("The saved-copy outcome already exists.");
        }
        return this with
        {
            Sequence = 2,
            Phase = published is null ? "needs-review" : "published",
            PublishedMetadataDigest = published?.MetadataDigest
        };
    }

    internal byte[] Encode()
    {
        Validate();
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(this, Json);
        // Checked after serialization because the size depends on identity and filename lengths.
        if (bytes.Length > MaximumBytes)
        {
            throw new IOException("The saved-copy receipt exceeds its bound.");
        }
        return bytes;
    }

    internal static EditSaveCopyRecord Decode(ReadOnlySpan<byte> bytes)
    {
        // Empty input gets the same bound error as oversized input.
        if (bytes.Length == 0 || bytes.Length > MaximumBytes)
        {
            throw new IOException("The saved-copy receipt exceeds its bound.");
        }
        try
        {
            // Counts characters only to run the bytes through ArchiveWritePolicy.Utf8; an
            // ArgumentException it raises is wrapped below.
            ArchiveWritePolicy.Utf8.GetCharCount(bytes);
            using JsonDocument document = JsonDocument.Parse(
                bytes.ToArray(),
                new JsonDocumentOptions { MaxDepth = 4 });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new IOException("Invalid saved-copy receipt.");
            }
            // A repeated property name is rejected here, before deserialization.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty member in document.RootElement.EnumerateObject())
            {
                if (!names.Add(member.Name))
                {
                    throw new IOException("Duplicate saved-copy receipt field.");
                }
            }
            // Sixteen distinct names match the sixteen record parameters; because Json disallows
            // unmapped members, any unknown name fails deserialization, so each field appears
            // exactly once.
            if (names.Count != 16)
            {
                throw new IOException("Incomplete saved-copy receipt.");
            }
            // The null fallback covers a literal null, which the object check above already
            // excludes.
            EditSaveCopyRecord record = JsonSerializer.Deserialize<EditSaveCopyRecord>(
                bytes,
                Json) ?? throw new IOException("Missing saved-copy receipt.");
            record.Validate();
            return record;
        }
        catch (Exception error) when (
            error is JsonException or ArgumentException or ArchiveWriteException or
            InvalidOperationException)
        {
            // Validate's own IOException is not caught by this filter and reaches the caller
            // unwrapped; the listed failures keep their cause as the inner exception.
            throw new IOException(
                "The saved-copy receipt cannot be interpreted; retain it without mutation authority.",
                error);
        }
    }

    private void Validate()
    {
        // The phase must match the sequence, a published digest must exist exactly when the phase
        // is "published", and Length must lie from 0 to 1073741824 bytes (1 GiB).
        if (Version != 1 ||
            Nonce == Guid.Empty ||
            Sequence is not (1 or 2) ||
            Sequence == 1 && Phase is not "prepared" ||
            Sequence == 2 && Phase is not ("published" or "needs-review") ||
            Length is < 0 or > 1073741824 ||
            SourceIdentity == OutputIdentity ||
            StageLeaf == TargetLeaf ||
            (Phase == "published") != (PublishedMetadataDigest is not null))
        {
            throw new IOException("Invalid or unsupported saved-copy receipt scope.");
        }
        // Each identity must be nonempty, at most 4096 characters and free of control characters.
        foreach (string identity in new[] { ParentIdentity, SourceIdentity, OutputIdentity })
        {
            if (string.IsNullOrEmpty(identity) ||
                identity.Length > 4096 ||
                identity.Any(char.IsControl))
            {
                throw new IOException("Invalid saved-copy identity.");
            }
        }
        if (string.IsNullOrEmpty(StageLeaf) || string.IsNullOrEmpty(TargetLeaf))
        {
            throw new IOException("Missing saved-copy filename.");
        }
        EditSaveCopyNames.Validate(StageLeaf);
        EditSaveCopyNames.Validate(TargetLeaf);
        // Digests must be nonempty before format validation; the optional published digest is
        // checked only when present.
        foreach (string digest in new[] { Sha256, MetadataDigest, OriginDigest })
        {
            if (string.IsNullOrEmpty(digest))
            {
                throw new IOException("Missing saved-copy digest.");
            }
            ArchiveWritePolicy.ValidateDigest(digest);
        }
        if (PublishedMetadataDigest is not null)
        {
            ArchiveWritePolicy.ValidateDigest(PublishedMetadataDigest);
        }
        // Rejects a timestamp that cannot be represented exactly in ticks.
        if (!new ArchiveTimestamp(ModifiedSeconds, ModifiedNanoseconds).FitsTicks)
        {
            throw new IOException("The saved-copy receipt has an inexact timestamp.");
        }
    }

    /// <summary>
    /// MaxDepth 4 matches the parse limit in Decode, and disallowing unmapped members makes unknown
    /// fields fail deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        MaxDepth = 4,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
}
