using System.Buffers.Binary;
using System.Security.Cryptography;

namespace LanteZo.Core.Archives;

/// <summary>
/// The download-origin mark of one object as read on its platform: present with its exact bytes,
/// proved absent, or unreadable with the reason. Digest is the uppercase SHA-256 of the format,
/// state, failure and bytes, so equal digests mean the same observation.
/// </summary>
public sealed class ArchiveOriginSnapshot
{
    private readonly byte[] bytes;

    private ArchiveOriginSnapshot(ArchiveOriginFormat format, ArchiveOriginState state,
        ArchiveOriginFailure failure, ReadOnlySpan<byte> value)
    {
        if (!Enum.IsDefined(format) || !Enum.IsDefined(failure))
            throw new ArgumentOutOfRangeException(nameof(format));
        Format = format;
        State = state;
        Failure = failure;
        bytes = value.ToArray();
        Span<byte> head = stackalloc byte[12];
        BinaryPrimitives.WriteInt32LittleEndian(head, (int)format);
        BinaryPrimitives.WriteInt32LittleEndian(head[4..], (int)state);
        BinaryPrimitives.WriteInt32LittleEndian(head[8..], (int)failure);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(head);
        hash.AppendData(bytes);
        Digest = Convert.ToHexString(hash.GetHashAndReset());
    }

    public ArchiveOriginFormat Format { get; }
    public ArchiveOriginState State { get; }
    public ArchiveOriginFailure Failure { get; }
    /// <summary>The exact mark bytes; empty unless the state is Present.</summary>
    public byte[] Bytes => bytes;
    public string Digest { get; }

    public static ArchiveOriginSnapshot Absent(ArchiveOriginFormat format) =>
        new(format, ArchiveOriginState.Absent, ArchiveOriginFailure.None, default);

    public static ArchiveOriginSnapshot Present(ArchiveOriginFormat format, ReadOnlySpan<byte> value) =>
        new(format, ArchiveOriginState.Present, ArchiveOriginFailure.None, value);

    public static ArchiveOriginSnapshot Unavailable(ArchiveOriginFormat format, ArchiveOriginFailure failure) =>
        failure == ArchiveOriginFailure.None
            ? throw new ArgumentOutOfRangeException(nameof(failure))
            : new(format, ArchiveOriginState.Unavailable, failure, default);
}
