using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Archives;

/// <summary>
/// What a member's framing proves. None of this is a password check.
/// </summary>
internal sealed record ZipEncryptedMember(
    int EntryIndex,
    ushort Flags,
    ushort Method,
    ushort Time,
    uint Crc,
    long Compressed,
    long Uncompressed,
    long LocalHeader,
    int AesVersion,
    int AesStrength,
    ushort AesMethod)
{
    /// <summary>
    /// Method 99 marks WinZip AES. The real compression method is then held in AesMethod.
    /// </summary>
    internal bool IsAes => Method == 99;
    internal bool DataDescriptor => (Flags & 0x0008) != 0;
    internal ushort ContentMethod => IsAes ? AesMethod : Method;

    /// <summary>The salt cannot derive a password; it only has a defined place.</summary>
    internal int SaltLength => AesStrength * 4 + 4;
    /// <summary>
    /// Strength 1, 2 and 3 give salts of 8, 12 and 16 bytes and keys of 16, 24 and 32 bytes.
    /// </summary>
    internal int KeyLength => AesStrength * 8 + 8;

    /// <summary>
    /// AE-2's CRC field is zeroed by design (its authentication code makes it
    /// redundant), so a present value there would be ambiguous rather than
    /// suspicious. Everything else's real CRC is checkable even unseeded.
    /// </summary>
    internal uint? ExpectedCrc => IsAes && AesVersion == 2 ? null : Crc;

    /// <summary>
    /// Names the parameter combination that cannot be decrypted, or null when
    /// the member's encryption and compression are supported.
    /// </summary>
    internal string? Unsupported =>
        (Flags & 0x0040) != 0 ? "PKWARE strong encryption"
        : (Flags & 0x2000) != 0 ? "an encrypted central directory"
        : IsAes && AesVersion is not (1 or 2) ? "AES without WinZip's parameters"
        : IsAes && AesStrength is not (1 or 2 or 3) ? "an unknown AES key length"
        : ContentMethod is 0 or 8 ? null
        : $"compression method {ContentMethod} under encryption";

    /// <summary>
    /// Unsupported reports only the first matching reason, in the order checked. Only stored (0)
    /// and deflated (8) content is accepted.
    /// </summary>
    internal string UnsupportedText
        => "This member uses " + this.Unsupported + ", which LanteZo cannot decrypt.";
}
