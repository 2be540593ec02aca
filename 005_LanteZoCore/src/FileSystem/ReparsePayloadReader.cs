/*
 * Decodes a raw reparse buffer into a ReparsePayload record. Parse splits off the header and
 * passes the data to ParseData, which recognizes a few tags and otherwise keeps the raw bytes.
 * Each outcome is marked Known, Unsupported or Malformed instead of throwing, and invalid UTF-16
 * or UTF-8 text also ends as Malformed.
 */
using System.Buffers.Binary;
using System.Text;

namespace LanteZo.Core.FileSystem;

public static class ReparsePayloadReader
{
    /// <summary>Parses one complete reparse buffer: ReparseTag(4), ReparseDataLength(2), Reserved(2), 16 vendor GUID bytes for tags without the 0x80000000 bit, then reparse data.</summary>
    public static ReparsePayload Parse(ReadOnlySpan<byte> buffer)
    {
        // A buffer shorter than four bytes reads as tag 0, which lacks the high bit, so it needs a
        // 24-byte header and is reported Malformed below.
        uint tag = buffer.Length >= 4 ? BinaryPrimitives.ReadUInt32LittleEndian(buffer) : 0;
        int headerSize = (tag & 0x80000000u) != 0 ? 8 : 24;
        if (buffer.Length < headerSize || buffer.Length > 16 * 1024)
            return new ReparsePayload(tag, null, ReparsePayloadState.Malformed, []);
        Guid? vendor = headerSize == 24 ? new Guid(buffer.Slice(8, 16)) : null;
        int payloadLength = BinaryPrimitives.ReadUInt16LittleEndian(buffer[4..]);
        // Example: a 20-byte buffer with an 8-byte header leaves 12 bytes, so a declared length of
        // 14 is Malformed. Bytes past the declared length are ignored.
        if (payloadLength > buffer.Length - headerSize)
            return new ReparsePayload(tag, vendor, ReparsePayloadState.Malformed, []);
        // ParseData always leaves Vendor null, so the GUID read above is put back here.
        return ParseData(tag, buffer.Slice(headerSize, payloadLength)) with { Vendor = vendor };
    }

    /// <summary>Interprets already-separated reparse data.</summary>
    public static ReparsePayload ParseData(uint tag, ReadOnlySpan<byte> data)
    {
        // 16376 bytes is the largest data that fits the 16 KiB cap behind the smallest, 8-byte
        // header.
        if (data.Length > 16 * 1024 - 8)
            return new ReparsePayload(tag, null, ReparsePayloadState.Malformed, []);
        // Every later return derives from this record, so the raw bytes are kept and an
        // unrecognized tag or version stays Unsupported.
        ReparsePayload result = new(tag, null, ReparsePayloadState.Unsupported, [.. data.ToArray()]);
        try
        {
            // mount point or symbolic link
            if (tag is 0xA0000003u or 0xA000000Cu)
            {
                StoredLinkTarget? target = ReparsePresentation.ParseLink(tag, data);
                return result with { State = target is null ? ReparsePayloadState.Unsupported : ReparsePayloadState.Known, Link = target };
            }

            // WOF
            if (tag == 0x80000017u)
            {
                if (data.Length < 8) return result with { State = ReparsePayloadState.Malformed };
                uint version = BinaryPrimitives.ReadUInt32LittleEndian(data);
                if (version != 1) return result; // retain blob for forward compatibility
                uint provider = BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);
                if (provider == 1) return result with { State = ReparsePayloadState.Known, Wof = new WofBacking(provider, null) };
                if (provider != 2) return result;
                // Provider 2 carries a second version at offset 8 and a value at offset 12.
                if (data.Length < 16) return result with { State = ReparsePayloadState.Malformed };
                if (BinaryPrimitives.ReadUInt32LittleEndian(data[8..]) != 1) return result;
                return result with { State = ReparsePayloadState.Known, Wof = new WofBacking(provider, BinaryPrimitives.ReadUInt32LittleEndian(data[12..])) };
            }

            // app execution alias
            if (tag == 0x8000001Bu)
            {
                if (data.Length < 4 || (data.Length & 1) != 0) return result with { State = ReparsePayloadState.Malformed };
                if (BinaryPrimitives.ReadUInt32LittleEndian(data) != 3) return result;
                // Strict little-endian UTF-16 without a BOM; invalid sequences throw and are
                // caught as Malformed.
                string[] strings = new UnicodeEncoding(false, false, true).GetString(data[4..]).Split('\0');
                // Four NUL-terminated strings split into five parts with an empty last one, e.g.
                // "a\0b\0c\0d\0" gives a, b, c, d and "".
                if (strings.Length != 5 || strings[^1].Length != 0) return result with { State = ReparsePayloadState.Malformed };
                return result with { State = ReparsePayloadState.Known, Alias = new AppExecutionAlias(strings[0], strings[1], strings[2], strings[3]) };
            }

            // WSL symbolic link
            if (tag == 0xA000001Du)
            {
                if (data.Length <= 4) return result with { State = ReparsePayloadState.Malformed };
                if (BinaryPrimitives.ReadUInt32LittleEndian(data) != 2) return result;
                // The bytes after the 4-byte version must be valid UTF-8 and contain no NUL.
                string target = new UTF8Encoding(false, true).GetString(data[4..]);
                return target.Contains('\0') ? result with { State = ReparsePayloadState.Malformed } : result with { State = ReparsePayloadState.Known, WslTarget = target };
            }
        }
        catch (DecoderFallbackException)
        {
            return result with { State = ReparsePayloadState.Malformed };
        }
        return result;
    }
}
