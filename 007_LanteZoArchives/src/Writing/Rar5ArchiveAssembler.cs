/*
 * Describes the payloads a RAR5 assembly works from. One is a verified source member carried over
 * with its sizes, digests, checksums and encryption parameters; the other is freshly captured
 * input with its compression. The entry record pairs either payload with a name and metadata, and
 * the result record carries the final manifest and physical byte count.
 */
using System.Linq;

using LanteZo.Archives.Rar;

using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>A validated seekable payload whose original physical solid and pinned body remain owned by reviewed parsers.</summary>
internal sealed class Rar5RetainedPayload
{
    private Rar5RetainedPayload(Rar5LogicalMember member, int id)
    {
        // Rejects a negative id and both digests before taking anything from the member.
        if (id < 0) throw Rar5ArchiveAssembler.Invalid();
        ArchiveWritePolicy.ValidateDigest(member.Sha256); ArchiveWritePolicy.ValidateDigest(member.PackedSha256);
        Rar5PhysicalMember p = member.Physical;
        Id = id; OriginalName = p.Name; Metadata = Rar5SemanticCatalog.Metadata(member);
        Length = p.Length; PackedLength = p.PackedLength; Sha256 = member.Sha256; PackedSha256 = member.PackedSha256;
        Crc32 = p.Crc32; blake = p.Blake2sp?.ToArray();
        if (p.Encryption is { } e)
            crypto = new(e.CountPower, e.Salt.ToArray(), e.Iv.ToArray(), e.Check.ToArray(), e.UseMac);
    }
    internal int Id { get; }
    internal string OriginalName { get; }
    internal ArchiveRar5Metadata Metadata { get; }
    internal long Length { get; }
    internal long PackedLength { get; }
    internal string Sha256 { get; }
    internal string PackedSha256 { get; }
    internal uint? Crc32 { get; }
    internal ReadOnlySpan<byte> Blake2sp => blake;
    internal static Rar5RetainedPayload FromVerified(Rar5LogicalMember member, int id) => new(member, id);
    internal void EncryptionBody(ref Rar5AssemblyRecord body)
    {
        if (crypto is null) throw Rar5ArchiveAssembler.Invalid();
        // Writes the encryption record body in this order: a zero varint, the metadata's
        // encryption flags, the count power as one byte, then salt, IV and check; only members
        // read with encryption parameters can supply it.
        body.VarInt(0); body.VarInt((ulong)Metadata.EncryptionFlags!.Value); body.Byte((byte)crypto.CountPower);
        body.Bytes(crypto.Salt); body.Bytes(crypto.Iv); body.Bytes(crypto.Check);
    }
    private readonly byte[]? blake;
    private readonly Rar5CryptoParameters? crypto;
}

/// <summary>Candidate physical material captured once for calculation and every emission pass.</summary>
internal sealed record Rar5CapturedPayload(Rar5InputDescriptor Input, Rar5Compression Compression);

internal sealed record Rar5AssemblyEntry(string Name, ArchiveRar5Metadata Metadata, Rar5CapturedPayload? Captured = null, Rar5RetainedPayload? Retained = null);

internal sealed record Rar5AssemblyResult(ArchiveWriteManifest Manifest, long PhysicalBytes);
