using System.Buffers.Binary;
using System.Security.Cryptography;

namespace LanteZo.Core.Archives;

/// <summary>
/// Builds the three digests of a manifest from its profile, features and members in order. The
/// content digest covers each member's name, type, occurrence, length and SHA-256; the metadata
/// digest covers each member's name, type, occurrence and metadata; the manifest digest covers the
/// profile image, the member count, the features and both of the others.
/// </summary>
internal sealed class ArchiveManifestDigestBuilder : IDisposable
{
    private readonly IncrementalHash content = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private readonly IncrementalHash metadata = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private readonly IncrementalHash manifest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private readonly int declared;
    private int appended;
    private bool completed;

    internal ArchiveManifestDigestBuilder(ArchiveWriteProfile profile, int members, ReadOnlySpan<byte> features)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (members is < 0 or > ArchiveWritePolicy.MaxMembers) throw ArchiveManifestMember.Invalid();
        declared = members;
        Span<byte> image = stackalloc byte[ArchiveWriteProfileEncoding.MaximumBytes];
        int length = ArchiveWriteProfileEncoding.Write(profile, image);
        Span<byte> head = stackalloc byte[10];
        BinaryPrimitives.WriteUInt16LittleEndian(head, ArchiveWriteManifest.Schema);
        BinaryPrimitives.WriteInt32LittleEndian(head[2..], members);
        BinaryPrimitives.WriteInt32LittleEndian(head[6..], features.Length);
        manifest.AppendData(head);
        manifest.AppendData(image[..length]);
        manifest.AppendData(features);
    }

    internal void Append(ArchiveManifestMember member)
    {
        ArgumentNullException.ThrowIfNull(member);
        if (completed || appended == declared) throw ArchiveManifestMember.Invalid();
        byte[] name = ArchiveWritePolicy.Utf8.GetBytes(member.Name);
        Span<byte> key = stackalloc byte[12];
        BinaryPrimitives.WriteInt32LittleEndian(key, name.Length);
        BinaryPrimitives.WriteInt32LittleEndian(key[4..], (int)member.Type);
        BinaryPrimitives.WriteInt32LittleEndian(key[8..], member.Occurrence);
        content.AppendData(key);
        content.AppendData(name);
        Span<byte> length = stackalloc byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(length, member.Length);
        content.AppendData(length);
        content.AppendData(Convert.FromHexString(member.Sha256));
        metadata.AppendData(key);
        metadata.AppendData(name);
        Span<byte> size = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(size, member.Metadata.Length);
        metadata.AppendData(size);
        metadata.AppendData(member.Metadata);
        appended++;
    }

    /// <summary>Returns the manifest, content and metadata digests once every declared member was appended.</summary>
    internal (string Manifest, string Content, string Metadata) Complete()
    {
        if (completed || appended != declared) throw ArchiveManifestMember.Invalid();
        completed = true;
        byte[] contentDigest = content.GetHashAndReset();
        byte[] metadataDigest = metadata.GetHashAndReset();
        manifest.AppendData(contentDigest);
        manifest.AppendData(metadataDigest);
        return (Convert.ToHexString(manifest.GetHashAndReset()), Convert.ToHexString(contentDigest),
            Convert.ToHexString(metadataDigest));
    }

    public void Dispose()
    {
        content.Dispose();
        metadata.Dispose();
        manifest.Dispose();
    }
}
