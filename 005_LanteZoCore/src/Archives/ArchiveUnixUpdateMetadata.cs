/*
 * Decides whether a Unix archive file's outer metadata can be kept across a save, checks that a
 * replacement file matches it, and reduces that promised metadata to a SHA-256 hex digest.
 * RequireAdmissible gates the original before any write, PromisedDigest fingerprints what the save
 * must reproduce, and RequirePromisedMatch compares the written candidate against the original and
 * the reviewed origin. Preservable and Intrinsic split the native flag word into two groups for
 * the Mac or Linux format: bits that must survive unchanged, and bits that are tolerated without
 * comparison. Any other set flag bit makes the file unsupported.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace LanteZo.Core.Archives;

internal static class ArchiveUnixUpdateMetadata
{
    /// <summary>
    /// Flag masks for each native format; the Linux and Mac values use different bit positions, so
    /// a mask only means something together with the matching format.
    /// </summary>
    internal const uint LinuxNoDump = 0x0000_0040;
    internal const uint LinuxNoAtime = 0x0000_0080;
    internal const uint LinuxIntrinsic = 0x100C_0000;
    internal const uint MacNoDump = 0x0000_0001;
    internal const uint MacHidden = 0x0000_8000;
    internal const uint MacIntrinsic = 0x0000_0020;
    /// <summary>
    /// The only Linux attribute bit tolerated by the attribute checks; any other bit set in both
    /// Attributes and AttributeMask rejects the file.
    /// </summary>
    private const ulong LinuxAttributeNoDump = 0x0000_0000_0000_0040;

    /// <summary>
    /// Flags that must be copied unchanged to the replacement; any format other than Mac gets the
    /// Linux pair.
    /// </summary>
    internal static uint Preservable(ArchiveUnixOuterMetadata.NativeFormat format)
    {
        if (format == ArchiveUnixOuterMetadata.NativeFormat.Mac)
        {
            return MacNoDump | MacHidden;
        }

        return LinuxNoDump | LinuxNoAtime;
    }

    /// <summary>
    /// Flags that may be set on either file without being compared; like Preservable, any non-Mac
    /// format falls through to the Linux mask.
    /// </summary>
    internal static uint Intrinsic(ArchiveUnixOuterMetadata.NativeFormat format)
    {
        if (format == ArchiveUnixOuterMetadata.NativeFormat.Mac)
        {
            return MacIntrinsic;
        }

        return LinuxIntrinsic;
    }

    /// <summary>
    /// Throws UnsupportedFeature for the first property a save could not reproduce, in this order:
    /// foreign owner, special mode bits, extra hard links, unknown flags, Linux attributes, then
    /// extended attributes.
    /// </summary>
    internal static void RequireAdmissible(ArchiveUnixOuterMetadata original, uint currentUser)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArchiveUnixOuterMetadata.Facts facts = original.Native;
        if (facts.Owner != currentUser)
        {
            throw Unsupported(
                "This archive belongs to another user. LanteZo cannot keep its owner when saving, so it is read-only here.");
        }
        // 0xE00 covers the setuid, setgid and sticky bits named in the message.
        if ((facts.Mode & 0xE00) != 0)
        {
            throw Unsupported(
                "This archive has setuid, setgid or sticky permission bits that LanteZo does not reproduce when saving.");
        }
        // Exactly one link is required, so a count of zero is rejected as well as counts above
        // one.
        if (facts.LinkCount != 1)
        {
            throw Unsupported(
                "This archive has other hard links. Saving would detach them, so it is read-only here.");
        }
        // Example for Linux: the allowed bits are 0xC0 plus the intrinsic mask, so a flags word of
        // 0x10 fails here.
        if ((facts.Flags & ~(Preservable(facts.Format) | Intrinsic(facts.Format))) != 0)
        {
            throw Unsupported(
                "This archive has file flags (such as immutable, append-only or compressed) that LanteZo does not reproduce when saving.");
        }
        // Only bits that AttributeMask reports as valid count; a set attribute bit outside the
        // mask is ignored.
        if (facts.Format == ArchiveUnixOuterMetadata.NativeFormat.Linux
            && (facts.Attributes & facts.AttributeMask & ~LinuxAttributeNoDump) != 0)
        {
            throw Unsupported(
                "This archive has file attributes (such as encryption, verity or a mount root) that LanteZo does not reproduce when saving.");
        }
        original.RequireSupportedExtendedAttributes();
    }

    /// <summary>
    /// Throws NeedsReview unless the candidate matches the original on every promised property and
    /// carries exactly the reviewed origin. The origin extended attribute is left out of the
    /// attribute comparison because the origin is checked separately against requiredOrigin's
    /// digest.
    /// </summary>
    internal static void RequirePromisedMatch(
        ArchiveUnixOuterMetadata original,
        ArchiveUnixOuterMetadata candidate,
        ArchiveOriginSnapshot requiredOrigin)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(requiredOrigin);
        ArchiveUnixOuterMetadata.Facts expected = original.Native;
        ArchiveUnixOuterMetadata.Facts actual = candidate.Native;
        uint preserved = Preservable(expected.Format);
        string originName = expected.Format == ArchiveUnixOuterMetadata.NativeFormat.Mac
            ? "com.apple.quarantine"
            : "user.xdg.origin.url";
        // Intrinsic flags may differ between the two files, but preserved flags must be equal and
        // no other flag may be set on the candidate. Mode bits above the low twelve are not
        // compared. A Mac creation time must match, including both being null. A missing attribute
        // set on either side counts as a mismatch.
        if (actual.Format != expected.Format
            || actual.Owner != expected.Owner
            || actual.Group != expected.Group
            || (actual.Mode & 0xFFF) != (expected.Mode & 0xFFF)
            || (actual.Flags & preserved) != (expected.Flags & preserved)
            || (actual.Flags & ~(preserved | Intrinsic(actual.Format))) != 0
            || (actual.Format == ArchiveUnixOuterMetadata.NativeFormat.Linux
                && (actual.Attributes & actual.AttributeMask & ~LinuxAttributeNoDump) != 0)
            || (actual.Format == ArchiveUnixOuterMetadata.NativeFormat.Mac
                && actual.Created != expected.Created)
            || candidate.AclPresent != original.AclPresent
            || !candidate.AclBytes.SequenceEqual(original.AclBytes)
            || candidate.Origin.Digest != requiredOrigin.Digest
            || original.ExtendedAttributes is null
            || candidate.ExtendedAttributes is null
            || !candidate.ExtendedAttributes.MatchesExcept(original.ExtendedAttributes, originName))
        {
            throw new ArchiveWriteException(
                ArchiveWriteReason.NeedsReview,
                "The replacement archive's owner, group, permissions, ACL, flags or marks differ from the reviewed original; nothing was published.");
        }
    }

    /// <summary>
    /// Produces uppercase hex SHA-256 over a binary encoding. Two files with equal owner, group,
    /// low mode bits, preserved flags, Mac creation time, ACL, origin digest and non-origin
    /// extended attributes get the same value.
    /// </summary>
    internal static string PromisedDigest(ArchiveUnixOuterMetadata metadata, ArchiveOriginSnapshot origin)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(origin);
        ArchiveUnixOuterMetadata.Facts facts = metadata.Native;
        uint preserved = Preservable(facts.Format);
        using MemoryStream stream = new();
        using (BinaryWriter writer = new(stream))
        {
            // Fixed leading tag; its bytes are part of every digest, so changing it or any field
            // layout below changes all digests.
            writer.Write("FCUUPM1\0"u8);
            writer.Write((int)facts.Format);
            writer.Write(facts.Owner);
            writer.Write(facts.Group);
            writer.Write(facts.Mode & 0xFFF);
            writer.Write(facts.Flags & preserved);
            // A presence flag precedes the optional timestamp, so a missing time and a present one
            // cannot encode to the same bytes; non-Mac formats always write false here.
            writer.Write(facts.Format == ArchiveUnixOuterMetadata.NativeFormat.Mac && facts.Created is not null);
            if (facts.Format == ArchiveUnixOuterMetadata.NativeFormat.Mac && facts.Created is { } created)
            {
                writer.Write(created.Seconds);
                writer.Write(created.Nanoseconds);
            }
            writer.Write(metadata.AclPresent);
            // BinaryWriter writes a byte array without a length of its own, so explicit length
            // prefixes keep neighbouring variable-length fields from running together.
            writer.Write(metadata.AclBytes.Length);
            writer.Write(metadata.AclBytes);
            // The origin is encoded as raw bytes decoded from its hex digest, matching how
            // RequirePromisedMatch identifies the origin by digest alone.
            writer.Write(Convert.FromHexString(origin.Digest));
            string originName = facts.Format == ArchiveUnixOuterMetadata.NativeFormat.Mac
                ? "com.apple.quarantine"
                : "user.xdg.origin.url";
            // Ordinal sorting makes the digest independent of capture order; the origin attribute
            // is dropped here just as in RequirePromisedMatch.
            ArchiveUnixExtendedAttributes.Attribute[]? attributes = metadata.ExtendedAttributes?.Attributes
                .Where(attribute => attribute.Name != originName)
                .OrderBy(attribute => attribute.Name, StringComparer.Ordinal)
                .ToArray();
            if (attributes is null)
            {
                throw new ArchiveWriteException(
                    ArchiveWriteReason.PublicationUnavailable,
                    "The archive's extended attributes were not captured.");
            }
            writer.Write(attributes.Length);
            foreach (ArchiveUnixExtendedAttributes.Attribute attribute in attributes)
            {
                byte[] name = ArchiveWritePolicy.Utf8.GetBytes(attribute.Name);
                writer.Write(name.Length);
                writer.Write(name);
                writer.Write(attribute.Value.Length);
                writer.Write(attribute.Value);
            }
            // The flush before hashing makes buffered bytes reach the stream. GetBuffer avoids a
            // copy but may be longer than the data, so the hash covers only a slice of Length
            // bytes.
            writer.Flush();
            return Convert.ToHexString(SHA256.HashData(stream.GetBuffer().AsSpan(0, checked((int)stream.Length))));
        }
    }

    private static ArchiveWriteException Unsupported(string message) =>
        new(ArchiveWriteReason.UnsupportedFeature, message);
}
