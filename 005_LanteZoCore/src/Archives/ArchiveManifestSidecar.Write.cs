using System.Buffers.Binary;
using System.Security.Cryptography;

namespace LanteZo.Core.Archives;

/// <summary>
/// The sidecar image: magic, schema, purpose, nonce, member count, logical bytes, feature length,
/// the manifest, content and metadata digests, the profile image and the features (the 156-byte
/// header for a 16-byte profile image); then each member as a length-prefixed record; then the end
/// marker.
/// </summary>
public static partial class ArchiveManifestSidecar
{
    /// <summary>Writes the manifest to the owned output and returns the exact length and SHA-256 written.</summary>
    internal static ArchiveManifestSidecarInfo Write(Stream ownedOutput, Guid nonce, ArchiveManifestPurpose purpose,
        ArchiveWriteManifest manifest, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ownedOutput);
        ArgumentNullException.ThrowIfNull(manifest);
        ValidateScope(nonce, purpose);
        long length = EncodedLength(manifest, ct);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var context = new ManifestSidecarWriteContext
        {
            CancellationToken = ct,
            Length = length,
            OwnedOutput = ownedOutput,
            Hash = hash,
        };
        Span<byte> image = stackalloc byte[ArchiveWriteProfileEncoding.MaximumBytes];
        int imageLength = ArchiveWriteProfileEncoding.Write(manifest.Profile, image);
        Span<byte> head = stackalloc byte[HeaderBytes - 16];
        Magic.CopyTo(head);
        BinaryPrimitives.WriteUInt16LittleEndian(head[8..], ArchiveWriteManifest.Schema);
        BinaryPrimitives.WriteUInt16LittleEndian(head[10..], (ushort)purpose);
        nonce.TryWriteBytes(head.Slice(12, 16));
        BinaryPrimitives.WriteInt32LittleEndian(head[28..], manifest.Members.Count);
        BinaryPrimitives.WriteInt64LittleEndian(head[32..], manifest.LogicalBytes);
        BinaryPrimitives.WriteInt32LittleEndian(head[40..], manifest.Features.Length);
        Convert.FromHexString(manifest.Digest).CopyTo(head[44..]);
        Convert.FromHexString(manifest.ContentDigest).CopyTo(head[76..]);
        Convert.FromHexString(manifest.MetadataDigest).CopyTo(head[108..]);
        Append(head, ref context);
        Append(image[..imageLength], ref context);
        Append(manifest.Features, ref context);
        foreach (var member in manifest.Members)
        {
            byte[] name = ArchiveWritePolicy.Utf8.GetBytes(member.Name);
            int body = checked(MemberFixedBytes + name.Length + member.Metadata.Length);
            Append(body, ref context);
            Span<byte> record = stackalloc byte[MemberFixedBytes];
            record.Clear();
            BinaryPrimitives.WriteInt32LittleEndian(record, (int)member.Type);
            BinaryPrimitives.WriteInt32LittleEndian(record[4..], member.Occurrence);
            BinaryPrimitives.WriteInt64LittleEndian(record[8..], member.Length);
            Convert.FromHexString(member.Sha256).CopyTo(record[16..]);
            BinaryPrimitives.WriteInt32LittleEndian(record[48..], name.Length);
            BinaryPrimitives.WriteInt32LittleEndian(record[52..], member.Metadata.Length);
            // Bytes 56 and 57 are reserved and stay zero.
            Append(record, ref context);
            Append(name, ref context);
            Append(member.Metadata, ref context);
        }
        Append(End, ref context);
        if (context.Written != length) throw Invalid();
        ownedOutput.Flush();
        return new ArchiveManifestSidecarInfo(length, Convert.ToHexString(hash.GetHashAndReset()));
    }

    /// <summary>The fixed part of one member record: type, occurrence, length, SHA-256, name and metadata lengths, two reserved bytes.</summary>
    internal const int MemberFixedBytes = 58;
}
