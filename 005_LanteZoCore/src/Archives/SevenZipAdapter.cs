/*
 * Defines the value types of a 7z folder graph: a coder with its method ID, input count and
 * properties, and a binding that links one coder input to a coder output. The coder constructor
 * accepts only method and property combinations the writer emits, so malformed metadata fails at
 * construction.
 */
#nullable enable

using System.Runtime.CompilerServices;
using static System.Buffers.Binary.BinaryPrimitives;

namespace LanteZo.Core.Archives;

/// <summary>One coder in a 7z folder graph. Method IDs keep the canonical reverse byte order used by 7z.</summary>
public sealed class ArchiveSevenZipCoder
{
    private readonly byte[] properties;
    public ulong Method { get; }
    public int Inputs { get; }
    public ReadOnlySpan<byte> Properties => properties;

    public ArchiveSevenZipCoder(
        ulong method,
        ReadOnlySpan<byte> publicProperties,
        int inputs = 1)
    {
        // Only the BCJ2 method 0x0303011B takes four inputs, every other method must take one, and
        // properties are capped at 64 bytes.
        if (inputs != (method == 0x0303011B ? 4 : 1) || publicProperties.Length > 64)
            throw ArchiveSevenZipMetadata.Invalid();
        ReadOnlySpan<byte> additional = publicProperties;
        // The decimal cases are the hex IDs written elsewhere: 33 is 0x21 for LZMA2, 196865 is
        // 0x030101 for LZMA, 197633 is 0x030401 for PPMd, 83300609 is 0x4F71101 for Zstandard and
        // 116459265 is 0x06F10701 for AES. The cases 3, 10 and 11 are Delta, ARM64 and RISC-V,
        // whose optional 4-byte value must be a multiple of 4 for ARM64 and of 2 for RISC-V.
        bool valid = method switch
        {
            0 or 0x020302 or 0x020304 or 0x040108 or 0x040202 or 0x03030103 or 0x0303011B or 0x03030205 or 0x03030401 or 0x03030501 or 0x03030701 or 0x03030805 => additional.IsEmpty,
            3 => additional.Length == 1,
            10 or 11 => additional.IsEmpty || (additional.Length == 4
                && (ReadUInt32LittleEndian(additional) & (method == 10 ? 3U : 1U)) == 0),
            33 => additional.Length == 1 && additional[0] <= 28,
            196865 => additional.Length == 5 && additional[0] < 225
                && ReadUInt32LittleEndian(additional[1..]) <= 1U << 26,
            197633 => additional.Length == 5 && additional[0] is >= 2 and <= 64
                && ReadUInt32LittleEndian(additional[1..]) is >= 2048 and <= 1U << 25,
            83300609 => additional.Length == 5 && additional[0] == 1 && additional[1] == 5
                && additional[3] == 0 && additional[4] == 0,
            116459265 => additional.Length == 3 && additional[0] is <= 24 or 63
                && additional[1] <= 16 && additional[2] <= 16,
            _ => false,
        };
        if (!valid)
            throw ArchiveSevenZipMetadata.Invalid();
        Method = method;
        Inputs = inputs;
        // The properties are copied into an array, so the caller's span is not kept.
        properties = additional.ToArray();
    }
}

public sealed record ArchiveSevenZipBinding(int Input, int Output);
