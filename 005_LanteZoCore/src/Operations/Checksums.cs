using System.Globalization;
using System.Security.Cryptography;

namespace LanteZo.Core.Operations;

/// <summary>Names of checksum kinds, reading an expected value a person typed, and hashing a stream.</summary>
public static class Checksums
{
    /// <summary>The short name a checksum kind goes by.</summary>
    public static string Name(ChecksumKind kind) => kind switch
    {
        ChecksumKind.Crc32 => "CRC32",
        ChecksumKind.Adler32 => "Adler32",
        ChecksumKind.Crc64 => "CRC64",
        ChecksumKind.Md5 => "MD5",
        ChecksumKind.Sha1 => "SHA-1",
        ChecksumKind.Sha256 => "SHA-256",
        ChecksumKind.Sha384 => "SHA-384",
        ChecksumKind.Sha512 => "SHA-512",
        _ => kind.ToString(),
    };

    /// <summary>Reads an expected value: hex digits, optionally after a kind name and a colon ("sha256:…"),
    /// spaces ignored. Without a name the length decides: 8 CRC32, 16 CRC64, 32 MD5, 40 SHA-1, 64 SHA-256,
    /// 96 SHA-384, 128 SHA-512. Null when it is none of these.</summary>
    public static (ChecksumKind Kind, string Hex)? ParseExpected(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var value = text.Trim();
        ChecksumKind? named = null;
        int colon = value.IndexOf(':');
        if (colon > 0)
        {
            named = KindOf(value[..colon]);
            if (named is null) return null;
            value = value[(colon + 1)..];
        }
        var hex = string.Concat(value.Where(c => !char.IsWhiteSpace(c))).ToLowerInvariant();
        if (hex.Length == 0 || !hex.All(char.IsAsciiHexDigit)) return null;
        var kind = named ?? hex.Length switch
        {
            8 => ChecksumKind.Crc32,
            16 => ChecksumKind.Crc64,
            32 => ChecksumKind.Md5,
            40 => ChecksumKind.Sha1,
            64 => ChecksumKind.Sha256,
            96 => ChecksumKind.Sha384,
            128 => ChecksumKind.Sha512,
            _ => (ChecksumKind?)null,
        };
        return kind is { } k && hex.Length == HexLength(k) ? (k, hex) : null;
    }

    /// <summary>The kind a name such as "sha256", "SHA-256" or "md5" stands for.</summary>
    public static ChecksumKind? KindOf(string name) =>
        name.Trim().Replace("-", "", StringComparison.Ordinal).ToLowerInvariant() switch
        {
            "crc32" or "crc" or "sfv" => ChecksumKind.Crc32,
            "adler32" => ChecksumKind.Adler32,
            "crc64" => ChecksumKind.Crc64,
            "md5" => ChecksumKind.Md5,
            "sha1" => ChecksumKind.Sha1,
            "sha256" => ChecksumKind.Sha256,
            "sha384" => ChecksumKind.Sha384,
            "sha512" => ChecksumKind.Sha512,
            _ => null,
        };

    /// <summary>How many hex digits a value of this kind has.</summary>
    public static int HexLength(ChecksumKind kind) => kind switch
    {
        ChecksumKind.Crc32 or ChecksumKind.Adler32 => 8,
        ChecksumKind.Crc64 => 16,
        ChecksumKind.Md5 => 32,
        ChecksumKind.Sha1 => 40,
        ChecksumKind.Sha256 => 64,
        ChecksumKind.Sha384 => 96,
        _ => 128,
    };

    /// <summary>Hashes a stream to its end as lowercase hex, telling <paramref name="progress"/> of each block read.
    /// CRC64 is the ECMA-182 polynomial as xz uses it.</summary>
    public static string Compute(ChecksumKind kind, Stream stream, Action<int>? progress, CancellationToken ct)
    {
        var buffer = new byte[1 << 20];
        int read;
        switch (kind)
        {
            case ChecksumKind.Crc32:
            {
                uint crc = 0;
                while ((read = stream.Read(buffer)) > 0) { ct.ThrowIfCancellationRequested(); crc = Jobs.Crc32.Append(crc, buffer.AsSpan(0, read)); progress?.Invoke(read); }
                return crc.ToString("x8", CultureInfo.InvariantCulture);
            }
            case ChecksumKind.Adler32:
            {
                uint adler = 1;
                while ((read = stream.Read(buffer)) > 0) { ct.ThrowIfCancellationRequested(); adler = AppendAdler32(adler, buffer.AsSpan(0, read)); progress?.Invoke(read); }
                return adler.ToString("x8", CultureInfo.InvariantCulture);
            }
            case ChecksumKind.Crc64:
            {
                ulong crc = ulong.MaxValue;
                while ((read = stream.Read(buffer)) > 0) { ct.ThrowIfCancellationRequested(); crc = AppendCrc64(crc, buffer.AsSpan(0, read)); progress?.Invoke(read); }
                return (~crc).ToString("x16", CultureInfo.InvariantCulture);
            }
        }
        using var hash = IncrementalHash.CreateHash(kind switch
        {
            ChecksumKind.Md5 => HashAlgorithmName.MD5,
            ChecksumKind.Sha1 => HashAlgorithmName.SHA1,
            ChecksumKind.Sha256 => HashAlgorithmName.SHA256,
            ChecksumKind.Sha384 => HashAlgorithmName.SHA384,
            _ => HashAlgorithmName.SHA512,
        });
        while ((read = stream.Read(buffer)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            hash.AppendData(buffer, 0, read);
            progress?.Invoke(read);
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>Adds bytes to an Adler-32 value; a new value starts at 1, and the value is the checksum.</summary>
    public static uint AppendAdler32(uint adler, ReadOnlySpan<byte> bytes)
    {
        uint a = adler & 0xFFFF, b = adler >> 16;
        foreach (var value in bytes) { a = (a + value) % 65521; b = (b + a) % 65521; }
        return (b << 16) | a;
    }

    /// <summary>Adds bytes to a CRC64 register; a new register starts at all ones, and the checksum is its complement.</summary>
    public static ulong AppendCrc64(ulong crc, ReadOnlySpan<byte> bytes)
    {
        foreach (var value in bytes) crc = Crc64Table[(byte)(crc ^ value)] ^ (crc >> 8);
        return crc;
    }

    private static readonly ulong[] Crc64Table = BuildCrc64Table();

    private static ulong[] BuildCrc64Table()
    {
        const ulong Polynomial = 0xC96C5795D7870F42UL;
        var table = new ulong[256];
        for (ulong i = 0; i < 256; i++)
        {
            ulong crc = i;
            for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ Polynomial : crc >> 1;
            table[i] = crc;
        }
        return table;
    }
}
