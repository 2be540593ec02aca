using System;
using System.Collections.Generic;

namespace LanteZo.Core.Records;

/// <summary>
/// The Cloud Files API's standard information on a cloud file placeholder: its four
/// data sizes, the pin and sync state the managing sync provider has set, its file ids,
/// and the identity the provider attached.
/// </summary>
/// <remarks>
/// Offsets per cfapi.h's CF_PLACEHOLDER_STANDARD_INFO, all little-endian: OnDiskDataSize,
/// ValidatedDataSize, ModifiedDataSize, PropertiesSize (64-bit, at 0/8/16/24), PinState,
/// InSyncState (32-bit, at 32/36), FileId, SyncRootFileId (64-bit, at 40/48), then
/// VariableSize 32-bit (at 56), which ends the fixed 60 bytes, and VariableData (the
/// provider's identity bytes) to the end.
/// </remarks>
public sealed record CloudPlaceholderInfo(
    long OnDiskDataSize, long ValidatedDataSize, long ModifiedDataSize, long PropertiesSize,
    int PinState, int InSyncState, long FileId, long SyncRootFileId, byte[] Identity)
{
    public const int FixedSize = 60;

    public const int MaxIdentity = 4096; // the API's own limit on a placeholder's identity

    /// <summary>
    /// Parses the API's standard information: the 60 fixed bytes and, after them, the
    /// identity the variable size counts. Fewer than the fixed bytes is said in the problems
    /// and gives null. An identity larger than a placeholder can have is said in the
    /// problems and not shown; a shortfall the sizes imply is too.
    /// </summary>
    public static CloudPlaceholderInfo Parse(ReadOnlySpan<byte> info, List<string> problems)
    {
        if (info.Length < FixedSize)
        {
            problems.Add(
                $"The Cloud Files API returned {info.Length:N0} bytes, fewer than the {FixedSize} of a placeholder's standard information.");
            // Callers must handle null; the problem text says why.
            return null;
        }
        // VariableSize is the last fixed field; 56 plus its 4 bytes ends the 60.
        var variableSize = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(info[56..]);
        // Never negative, since fewer than 60 bytes has already returned.
        var available = info.Length - FixedSize;
        // Stays empty when the identity is oversized or the size is zero.
        var identity = Array.Empty<byte>();
        // The size is read unsigned and checked against the limit before any cast, so the later
        // (int) cast always fits and a huge value cannot wrap negative. An oversized identity
        // still yields a record, with an empty identity.
        if (variableSize > MaxIdentity)
        {
            problems.Add(
                $"Its identity is said to be {variableSize:N0} bytes, more than the {MaxIdentity:N0} a placeholder can have; it is not shown.");
        }
        else
        {
            if (variableSize > available)
            {
                problems.Add(
                    $"Its identity is said to be {variableSize:N0} bytes, but only {available:N0} came with it; those are shown.");
            }
            // Takes at most the bytes that arrived: a claimed 100 with 40 after the fixed part
            // copies 40. Bytes past the claimed size are ignored.
            identity = info.Slice(FixedSize, (int)Math.Min(variableSize, available)).ToArray();
        }
        return new CloudPlaceholderInfo(
            System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(info),
            System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(info[8..]),
            System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(info[16..]),
            System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(info[24..]),
            System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(info[32..]),
            System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(info[36..]),
            System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(info[40..]),
            System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(info[48..]),
            identity);
    }

    /// <summary>The five pin states the header defines, in words.</summary>
    public static string PinStateText(int state) => state switch
    {
        0 => "unspecified (its provider decides)",
        1 => "keep locally (pin policy; residency is separate)",
        2 => "allow removal (pin policy; residency is separate)",
        3 => "excluded (not synced)",
        4 => "inherited from its folder",
        _ => $"unknown ({state})",
    };

    /// <summary>The two in-sync states the header defines, in words.</summary>
    public static string InSyncText(int state) => state switch
    {
        0 => "not in sync (provider-reported)",
        1 => "in sync (provider-reported)",
        _ => $"unknown ({state})",
    };
}
