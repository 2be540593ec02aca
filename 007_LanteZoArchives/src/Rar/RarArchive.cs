/*
 * Builds the member list of a RAR archive by walking the block headers of each volume, without
 * decompressing any data. Read checks each volume's marker to choose between the RAR 5 and RAR 4
 * header walkers. Both walkers parse file headers into RarMember parts and pass them to AddPart.
 * Read feeds the volumes in order to one instance, whose split-tracking fields carry a member
 * across volume boundaries. Volume gaps, headless continuations and unclosed members set
 * _missingParts, which Read turns into a warning. Damage found once a member or an earlier volume
 * has been read ends the walk with a warning instead of an exception.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using LanteZo.Core.Archives;
using LanteZo.Core.Jobs;

namespace LanteZo.Archives.Rar;

/// <summary>The member list of a RAR archive, read directly from its headers.
/// RAR 5 and RAR 4 are both handled; multi-volume archives are read volume by
/// volume and continuation records are joined into whole members.</summary>
internal sealed class RarArchive
{
    #region Constants

    /// <summary>Shown when the archive method prevents listing its members.</summary>
    public const string EncryptedListMessage =
        "The archive's file list is encrypted. Refresh or reopen the archive to enter "
        + "its password.";

    // RAR 5
    private const int Rar5Main = 1;
    /// <summary>
    /// RAR 5 header type values, read from the first field of each header body. ReadRar5Volume acts
    /// on the Main, File, Encryption and End types. Service headers reach no case and are skipped
    /// together with their data.
    /// </summary>
    private const int Rar5File = 2;
    private const int Rar5Service = 3;
    private const int Rar5Encryption = 4;
    private const int Rar5End = 5;

    // RAR 4 header types
    private const byte Rar4Main = 0x73;
    /// <summary>
    /// File and Service headers are both parsed as members, but only File headers are added to the
    /// list. Av and Sign blocks are passed over without a checksum check, while unknown types have
    /// their whole header checksummed.
    /// </summary>
    private const byte Rar4File = 0x74;
    private const byte Rar4Comment = 0x75;
    private const byte Rar4Av = 0x76;
    private const byte Rar4OldService = 0x77;
    private const byte Rar4Sign = 0x79;
    private const byte Rar4Service = 0x7A;
    private const byte Rar4End = 0x7B;

    #endregion

    #region State

    /// <summary>
    /// The member whose latest header carried the split-after flag and is still waiting for its
    /// continuation in a later volume; null when no member is open. AddPart matches the next
    /// split-before header to it by name.
    /// </summary>
    private RarMember? _split;
    /// <summary>
    /// The volume number reported for the volume holding the latest part of _split, or -1 when
    /// unknown. A continuation whose own number is not one more than this marks a gap.
    /// </summary>
    private int _splitVolumeNumber = -1;

    // Set when a volume or a part of a member is known to be missing.
    private bool _missingParts;
    /// <summary>
    /// The solid flag of the most recent RAR 4 main header. It is consulted only for members whose
    /// decoder version is below 20.
    /// </summary>
    private bool _rar4SolidArchive;

    // Members of the oldest decoders take their solidity from the main header:
    // every member after the first continues the stream.
    private bool _rar4FileHeaderSeen;

    /// <summary>
    /// The RAR 5 marker is eight bytes and the RAR 4 marker seven. Read therefore tests RAR 5 first
    /// and compares only seven bytes for RAR 4.
    /// </summary>
    private static ReadOnlySpan<byte> Rar5Signature => "Rar!\x1A\x07\x01\x00"u8;
    private static ReadOnlySpan<byte> Rar4Signature => "Rar!\x1A\x07\x00"u8;

    /// <summary>The members in the order the archive stores them.</summary>
    public List<RarMember> Members { get; } = new();

    /// <summary>Problems met while reading the listing.</summary>
    public List<string> Warnings { get; } = new();

    /// <summary>True when the archive is in the RAR 5 format, false for RAR 4.</summary>
    public bool IsRar5 { get; private set; }

    /// <summary>True when members form one continuous stream against the
    /// dictionary and must be extracted in the order the list shows them.</summary>
    public bool Solid => Members.Exists(m => m.SolidContinuation);

    #endregion

    #region Reading

    /// <summary>Reads the listing of an archive given its volumes in order, with the
    /// given password available for an archive whose member list is encrypted;
    /// throws <see cref="InvalidDataException"/> when the stream is not a RAR
    /// archive.</summary>
    public static RarArchive Read(IReadOnlyList<Stream> volumes, CancellationToken ct,
        Rar5ReadPasswordSession? password = null)
    {
        var result = new RarArchive();
        // Eight bytes cover the longer RAR 5 marker; a RAR 4 volume is checked against the first
        // seven of them.
        Span<byte> signature = stackalloc byte[8];

        for (int v = 0; v < volumes.Count; v++)
        {
            ct.ThrowIfCancellationRequested();
            Stream stream = volumes[v];
            // Reading starts from offset 0 regardless of where the stream was left; each walker
            // then seeks on its own past the marker.
            stream.Position = 0;
            // Reading without throwing on end of stream lets a volume shorter than the marker fall
            // through to the not-RAR case.
            int signatureLength = stream.ReadAtLeast(signature, 8, throwOnEndOfStream: false);
            bool rar5 = signatureLength >= 8 && signature.SequenceEqual(Rar5Signature);
            bool rar4 = !rar5 && signatureLength >= 7 && signature[..7].SequenceEqual(Rar4Signature);
            if (!rar5 && !rar4)
            {
                // Only the first volume decides whether the input is a RAR archive at all. A later
                // foreign volume is dropped with a warning and counted as missing, so members
                // continuing through it lose parts.
                if (v == 0)
                {
                    throw new InvalidDataException("This is not a RAR archive.");
                }

                result.Warnings.Add($"Volume {v + 1} is not part of a RAR archive; it is ignored.");
                result._missingParts = true;
                continue;
            }

            // The first volume fixes the format, and any later volume of the other format aborts
            // the whole read.
            if (v == 0)
            {
                result.IsRar5 = rar5;
            }
            else if (rar5 != result.IsRar5)
            {
                throw new InvalidDataException("The volumes of this archive mix RAR formats.");
            }

            // Damage is tolerated only once something has been read, either a member or an earlier
            // volume. In that case the listing so far is kept, an open split member counts as
            // missing parts, and no further volume is read. Damage in the first volume before any
            // member is found still throws.
            try
            {
                if (rar5)
                {
                    result.ReadRar5Volume(stream, v, ct, password);
                }
                else
                {
                    result.ReadRar4Volume(stream, v, ct);
                }
            }
            catch (InvalidDataException error) when (RarData.IsDamage(error)
                && (result.Members.Count > 0 || v > 0))
            {
                result.Warnings.Add("The archive is damaged after its first members: "
                    + error.Message);
                // The |= keeps any earlier missing-parts finding; here only an open split member
                // adds one.
                result._missingParts |= result._split is not null;
                break;
            }

            // This member cap, which both walkers also check before each addition, bounds memory
            // on archives that declare huge numbers of headers.
            if (result.Members.Count > 1000000)
            {
                throw new InvalidDataException("The archive has too many members to list.");
            }
        }

        // A member still open at the end has no record after it: its remaining
        // volumes are absent.
        if (result._split is not null)
        {
            result._missingParts = true;
        }

        // A member reported as incomplete also triggers the warning, even when no volume-level
        // loss was recorded.
        if (result._missingParts || result.Members.Exists(m => !m.Complete))
        {
            result.Warnings.Add("Some volumes of this archive are missing; members that "
                + "continue in them cannot be extracted.");
        }

        return result;
    }

    /// <summary>
    /// Records the data range of one header and then either starts a new member or appends the
    /// range to the open split member. splitBefore means this header continues data from a previous
    /// volume, and splitAfter means the data goes on in the next volume.
    /// </summary>
    private void AddPart(RarMember part, int volume, int volumeNumber,
        long offset, bool splitBefore, bool splitAfter)
    {
        // The segment points at the packed data right after the header in this volume. volume is
        // the index in the input list, not the number the archive records.
        var segment = new RarSegment(volume, offset, part.PackedSize);
        if (splitBefore)
        {
            // A continuation joins the open member only when the names match exactly; otherwise it
            // is listed as a separate member without its head.
            if (_split is not null && _split.Name == part.Name)
            {
                // Known volume numbers that skip, for example an open part in volume number 2
                // followed by this part in volume 4, mark the joined member as having a gap. A -1
                // on either side disables this check.
                if (volumeNumber >= 0 && _splitVolumeNumber >= 0
                    && volumeNumber != _splitVolumeNumber + 1)
                {
                    _split.HasGap = true;
                    _missingParts = true;
                }

                RarMember whole = _split;
                whole.Segments.Add(segment);
                // The packed size is summed over all parts, and checked arithmetic throws
                // OverflowException rather than wrapping.
                whole.PackedSize = checked(whole.PackedSize + part.PackedSize);
                // The checksum fields are overwritten by each later part, so the member ends up
                // with the values from the last part read.
                whole.Crc32 = part.Crc32;
                whole.Blake2sp = part.Blake2sp;
                whole.HasLastPart = !splitAfter;
                // The member stays open for as long as its parts keep carrying the split-after
                // flag.
                _split = splitAfter ? whole : null;
                _splitVolumeNumber = volumeNumber;
            }
            else
            {
                // A continuation without its head (its volumes are missing).
                _missingParts = true;
                // The member has no head part here, so it is marked as lacking its first part even
                // when later parts do arrive.
                part.HasFirstPart = false;
                part.HasLastPart = !splitAfter;
                part.Segments.Add(segment);
                Members.Add(part);
                _split = splitAfter ? part : null;
                _splitVolumeNumber = volumeNumber;
            }

            return;
        }

        // A fresh head arriving while a member is still open means that member's remaining parts
        // never came. The member stays in Members unchanged, and only the flag records the loss.
        if (_split is not null)
        {
            _missingParts = true; // the previous member was never closed
            _split = null;
        }

        part.HasFirstPart = true;
        part.HasLastPart = !splitAfter;
        part.Segments.Add(segment);
        Members.Add(part);
        if (splitAfter)
        {
            _split = part;
            _splitVolumeNumber = volumeNumber;
        }
    }

    /// <summary>
    /// Reads count bytes at position and turns a short read into a corruption error instead of
    /// returning partial data.
    /// </summary>
    private static byte[] ReadExactly(Stream stream, long position, int count)
    {
        var bytes = new byte[count];
        stream.Position = position;
        if (stream.ReadAtLeast(bytes, count, throwOnEndOfStream: false) != count)
        {
            throw RarData.Corrupt("header past the end of the volume");
        }

        return bytes;
    }

    #endregion

    #region RAR 5

    /// <summary>
    /// Walks the RAR 5 headers of one volume, starting just past the 8-byte marker, until an end
    /// header or the end of the stream. Each header is a CRC32, a size field of one to three bytes,
    /// and a body. Plain headers are read and checksummed here; after an encryption header, every
    /// later header goes through the password session instead.
    /// </summary>
    private void ReadRar5Volume(Stream stream, int volume, CancellationToken ct,
        Rar5ReadPasswordSession? password)
    {
        long length = stream.Length;
        long position = 8;
        // The first volume counts as number 0 unless its main header says otherwise; other volumes
        // stay unknown (-1) until their main header gives a number.
        int volumeNumber = volume == 0 ? 0 : -1;
        // Once an encryption header sets this, every following header in this volume is read
        // through the decrypting path.
        Rar5CryptoParameters? wholeHeaderCrypto = null;
        // Seven bytes hold the 4-byte CRC plus the longest accepted size field of three bytes.
        Span<byte> probe = stackalloc byte[7];
        while (position < length)
        {
            ct.ThrowIfCancellationRequested();
            // Holds the decrypted header bytes so the finally block can wipe them however the
            // iteration ends.
            byte[]? decrypted = null;
            try
            {
                ReadOnlySpan<byte> body;
                int sizeLength;
                long headerSize;
                long endPosition;
                if (wholeHeaderCrypto is not null)
                {
                    decrypted = password!.ReadHeader(stream, position, wholeHeaderCrypto,
                        out sizeLength, out int encryptedHeaderSize, out endPosition, ct);
                    headerSize = encryptedHeaderSize;
                    // The body span skips the first four bytes of the decrypted buffer, giving the
                    // same size-field-plus-body layout as the plain branch.
                    body = decrypted.AsSpan(4, sizeLength + (int)headerSize);
                }
                else
                {
                    stream.Position = position;
                    int probed = stream.ReadAtLeast(probe, probe.Length, false);
                    // At least six bytes are required: the four CRC bytes and two more.
                    if (probed < 6) throw RarData.Corrupt("header past the end of the volume");
                    uint stored = BinaryPrimitives.ReadUInt32LittleEndian(probe);
                    headerSize = 0; sizeLength = 0;
                    // The size is a base-128 number, seven bits per byte with the low group first,
                    // where a set high bit means another byte follows. For example, bytes 0x85
                    // 0x01 give 5 | 1<<7 = 133, with sizeLength ending at 2.
                    for (; sizeLength < 3; sizeLength++)
                    {
                        // This stops the loop before it reads past the probed bytes when the
                        // volume ends inside the size field.
                        if (4 + sizeLength >= probed) throw RarData.Corrupt("header past the end of the volume");
                        byte sizeByte = probe[4 + sizeLength];
                        headerSize |= (long)(sizeByte & 0x7F) << (7 * sizeLength);
                        if ((sizeByte & 0x80) == 0) break;
                    }
                    // Reaching three without a terminating byte means the size field is longer
                    // than three bytes, which is rejected. The increment that follows turns the
                    // last index into a byte count.
                    if (sizeLength == 3) throw RarData.Corrupt("RAR 5 header size");
                    sizeLength++;
                    // Bodies from 2 bytes up to 2097152 bytes are accepted; the lower bound leaves
                    // room for the type and flags fields.
                    if (headerSize < 2 || headerSize > 2097152)
                        throw RarData.Corrupt("RAR 5 header size");
                    long bodyStart = position + 4 + sizeLength;
                    if (bodyStart + headerSize > length)
                        throw RarData.Corrupt("header past the end of the volume");
                    // The CRC covers the size field and the body together, so both are read
                    // starting at position + 4.
                    body = ReadExactly(stream, position + 4, sizeLength + (int)headerSize);
                    if (Crc32.HashToUInt32(body) != stored) throw RarData.Corrupt("header checksum");
                    endPosition = bodyStart + headerSize;
                }

                // Skipping the size field leaves the common fields: type, flags, and the optional
                // extra and data sizes.
                var reader = new RarHeaderReader(body[sizeLength..]);
                int type = reader.Int();
                ulong flags = reader.VarInt();
                // Flag bit 1 announces an extra area at the tail of the body, and bit 2 a data
                // area after the header. For example, flags 3 reads both sizes.
                long extraSize = (flags & 1) != 0 ? reader.Size() : 0;
                long dataSize = (flags & 2) != 0 ? reader.Size() : 0;
                if (extraSize > reader.Remaining) throw RarData.Corrupt("RAR 5 extra area");
                // The type-specific fields are everything between the common fields and the extra
                // area, which fills the rest of the body.
                ReadOnlySpan<byte> typeSpecific = reader.Bytes(reader.Remaining - extraSize);
                ReadOnlySpan<byte> extra = reader.Rest();
                // endPosition is where the data area begins; the data must fit in the volume
                // before position moves past it.
                if (dataSize > length - endPosition) throw RarData.Corrupt("member data past the end of the volume");

                switch (type)
                {
                    case Rar5File:
                        {
                            if (Members.Count >= 1000000)
                                throw new InvalidDataException("The archive has too many members to list.");
                            RarMember part = ParseRar5File(typeSpecific, extra, dataSize);
                            // Flag bit 8 marks data continued from the previous volume, and bit 16
                            // marks data that continues into the next one.
                            AddPart(part, volume, volumeNumber, endPosition,
                                (flags & 8) != 0, (flags & 16) != 0);
                            break;
                        }
                    case Rar5Main:
                        {
                            var main = new RarHeaderReader(typeSpecific);
                            // Main header flag bit 2 means a volume number field follows.
                            if ((main.VarInt() & 2) != 0) volumeNumber = main.Int();
                            break;
                        }
                    case Rar5Encryption:
                        // Without a password the walk cannot go on, so the read fails with the
                        // message the caller shows. With a password, the session is given these
                        // parameters before the next header is decrypted.
                        if (password is null) throw new InvalidDataException(EncryptedListMessage);
                        if (wholeHeaderCrypto is not null) throw RarData.Unsupported("nested RAR encryption headers");
                        wholeHeaderCrypto = Rar5CryptoParameters.Parse(typeSpecific, header: true);
                        password.Keys(wholeHeaderCrypto);
                        break;
                    case Rar5End:
                        // The walk stops here, and nothing after the end header in this volume is
                        // read.
                        return;
                }

                // Service headers and unknown types reach this point as well, so they are skipped
                // together with their data.
                position = endPosition + dataSize;
            }
            finally
            {
                // The decrypted header bytes are zeroed once the iteration is done with them.
                if (decrypted != null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(decrypted);
            }
        }
    }

    /// <summary>
    /// Decodes the type-specific fields of a RAR 5 file header into a RarMember and then applies
    /// the records in its extra area. dataSize is the packed size of this part only, not of the
    /// whole member.
    /// </summary>
    private static RarMember ParseRar5File(ReadOnlySpan<byte> body,
        ReadOnlySpan<byte> extraArea, long dataSize)
    {
        var reader = new RarHeaderReader(body);
        ulong fileFlags = reader.VarInt();
        long unpackedSize = reader.Size();
        ulong attributes = reader.VarInt();
        DateTime? modified = null;
        // File flag 0x2 means a 32-bit Unix modification time is present, and 0x4 means a CRC32 is
        // present.
        if ((fileFlags & 0x2) != 0)
        {
            modified = RarHeaderReader.UnixTime(reader.UInt32());
        }
        uint? crc32 = (fileFlags & 0x4) != 0 ? reader.UInt32() : null;
        ulong compressionInfo = reader.VarInt();
        reader.VarInt(); // host OS
        // Names are capped at 64 KiB before being decoded as UTF-8.
        int nameLength = reader.Int(64 * 1024);
        string name = RarHeaderReader.Utf8(reader.Bytes(nameLength));

        // Compression info packs the format in bits 0-5, the solid flag in bit 6, the method in
        // bits 7-9, the dictionary exponent in bits 10-14, a fraction in bits 15-19, and the
        // older-decoder flag in bit 20. For example, 0x2880 gives format 0, method 1 and exponent
        // 10.
        int format = (int)(compressionInfo & 0x3F);
        int method = (int)(compressionInfo >> 7 & 7);
        int bits = (int)(compressionInfo >> 10 & 31);
        int fraction = (int)(compressionInfo >> 15 & 31);
        bool oldDecoder = (compressionInfo & 0x100000) != 0;
        // Format 0 maps to version 50, and format 1 maps to 70 unless the older-decoder bit forces
        // 50. Any other format gives 0, which leaves the dictionary at 0.
        int version = format switch
        {
            0 => 50,
            1 => oldDecoder ? 50 : 70,
            _ => 0,
        };
        long dictionary = 0;
        if (method != 0 && version != 0)
        {
            // Format 0 allows exponents up to 15, and format 1 allows exponents up to 23.
            if (bits > (format == 0 ? 15 : 23))
                throw RarData.Corrupt("dictionary size");
            // The dictionary is 128 KiB shifted left by the exponent, and format 1 adds fraction
            // thirty-seconds of that. For example, exponent 3 with fraction 4 gives 1048576 +
            // 32768 * 4 = 1179648.
            dictionary = 131072L << bits;
            if (format == 1)
            {
                dictionary += dictionary / 32 * fraction;
            }
        }

        // Flag 0x8 marks an unknown unpacked size, which is stored as -1. Stored members (method
        // 0) get version 0 and are not treated as solid continuations.
        var member = new RarMember
        {
            Name = name,
            Kind = (fileFlags & 0x1) != 0 ? MemberKind.Directory : MemberKind.File,
            UnpackedSize = (fileFlags & 0x8) != 0 ? -1 : unpackedSize,
            PackedSize = dataSize,
            ModifiedUtc = modified,
            Method = method,
            Version = method == 0 ? 0 : version,
            Dictionary = dictionary,
            SolidContinuation = (compressionInfo & 0x40) != 0 && method != 0,
            Crc32 = crc32,
        };

        // Extra records: encryption, hash, times and redirection.
        var records = new RarHeaderReader(extraArea);
        // Each record is a size followed by that many bytes, so slicing by the size skips a record
        // of any unhandled type.
        while (records.Remaining > 0)
        {
            long recordSize = records.Size();
            var record = new RarHeaderReader(records.Bytes(recordSize));
            int type = record.Int();
            switch (type)
            {
                case 0x01: // file encryption
                    // A malformed encryption record is kept as an error message on the member
                    // instead of failing the whole listing.
                    member.Encrypted = true;
                    try
                    {
                        member.Encryption = Rar5CryptoParameters.Parse(record.Rest(), false);
                    }
                    catch (InvalidDataException error)
                    {
                        member.EncryptionError = error.Message;
                    }

                    break;

                case 0x02: // BLAKE2sp hash (unencrypted data only)
                    // Only hash type 0 is read, and its 32-byte digest is copied out of the header
                    // buffer.
                    if (record.Int() == 0)
                    {
                        member.Blake2sp = record.Bytes(32).ToArray();
                    }

                    break;

                case 0x03: // file time
                    {
                        // Only the modification time is used. Bit 1 selects Unix seconds over a
                        // 64-bit file time, and bit 2 means a modification time is present. With
                        // Unix times and flag 0x10, the 4-byte fields selected by 0x4 and 0x8 are
                        // skipped to reach the nanosecond value for the modification time.
                        ulong timeFlags = record.VarInt();
                        bool unixTime = (timeFlags & 1) != 0;
                        if ((timeFlags & 0x2) != 0)
                        {
                            if (unixTime)
                            {
                                long seconds = record.UInt32();
                                long nanoseconds = 0;
                                int fields = (((timeFlags & 0x4) != 0) ? 4 : 0)
                                    + (((timeFlags & 0x8) != 0) ? 4 : 0);
                                if ((timeFlags & 0x10) != 0)
                                {
                                    record.Bytes(fields);
                                    // The top two bits are masked off before the range check; a
                                    // value of one billion or more is rejected.
                                    nanoseconds = record.UInt32() & 0x3FFFFFFF;
                                    if (nanoseconds >= 1_000_000_000) throw RarData.Corrupt("time record");
                                }

                                member.ModifiedUtc = RarHeaderReader.UnixTime(seconds, nanoseconds);
                            }
                            else
                            {
                                member.ModifiedUtc = RarHeaderReader.FileTime(record.UInt64());
                            }
                        }

                        break;
                    }

                case 0x05: // redirection
                    {
                        // Redirection types 1 to 3 become symbolic links and 4 or 5 hard links,
                        // while any other type is listed as special; the target replaces nothing
                        // else on the member.
                        int redirectionType = record.Int();
                        record.VarInt(); // flags
                        int targetLength = record.Int(64 * 1024);
                        string target = RarHeaderReader.Utf8(record.Bytes(targetLength));
                        member.LinkTarget = target;
                        member.Kind = redirectionType switch
                        {
                            1 or 2 or 3 => MemberKind.SymbolicLink,
                            4 or 5 => MemberKind.HardLink,
                            _ => MemberKind.Special,
                        };
                        break;
                    }
            }
        }

        return member;
    }

    #endregion

    #region RAR 4

    // The volume number each volume's end record gives (-1 when unknown).
    private readonly List<int> _rar4VolumeNumbers = new();

    /// <summary>
    /// Walks the RAR 4 blocks of one volume, starting just past the 7-byte marker. Each block
    /// starts with a 7-byte head: a 16-bit CRC, a type byte, 16-bit flags and a 16-bit header size,
    /// and flag 0x8000 adds a 32-bit data size after it. The walk stops at an end block or when
    /// fewer than seven bytes remain.
    /// </summary>
    private void ReadRar4Volume(Stream stream, int volume, CancellationToken ct)
    {
        long length = stream.Length;
        long position = 7;
        // This stays -1 unless an end block supplies a number; the finally block records it
        // however the walk ends.
        int volumeNumber = -1;
        try
        {
            while (position + 7 <= length)
            {
                ct.ThrowIfCancellationRequested();

                byte[] head = ReadExactly(stream, position, 7);
                ushort headerCrc = BinaryPrimitives.ReadUInt16LittleEndian(head);
                byte headerType = head[2];
                ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(3));
                int headerSize = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(5));
                // A main header with flag 0x0002 is handled as exactly 13 bytes. Any larger stated
                // size is cut to 13, so the walk resumes right after those bytes.
                if (headerType == Rar4Main && (flags & 0x0002) != 0)
                {
                    if (headerSize < 13)
                    {
                        throw RarData.Corrupt("RAR archive header size");
                    }

                    headerSize = 13;
                }
                else if (headerSize < 7)
                {
                    throw RarData.Corrupt("RAR header size");
                }

                if (position + headerSize > length)
                {
                    throw RarData.Corrupt("header past the end of the volume");
                }

                byte[] header = ReadExactly(stream, position, headerSize);
                Span<byte> body = header.AsSpan(7);
                long addData = 0;
                if ((flags & 0x8000) != 0)
                {
                    if (body.Length < 4)
                    {
                        throw RarData.Corrupt("RAR header size");
                    }

                    addData = BinaryPrimitives.ReadUInt32LittleEndian(body);
                }

                long next = position + headerSize;
                switch (headerType)
                {
                    case Rar4Main:
                        // Main flag 0x0080 means the headers themselves are encrypted, so the
                        // listing fails with the password message; flag 0x0008 marks a solid
                        // archive.
                        CheckRar4Crc(header, headerCrc, header.Length);
                        if ((flags & 0x0080) != 0)
                        {
                            throw new InvalidDataException(EncryptedListMessage);
                        }

                        _rar4SolidArchive = (flags & 0x0008) != 0;
                        break;

                    case Rar4File:
                    case Rar4Service:
                        {
                            (RarMember part, bool fullSize, int crcLength) =
                                ParseRar4File(header, flags);
                            CheckRar4Crc(header, headerCrc, crcLength);
                            if (fullSize)
                            {
                                addData = part.PackedSize;
                            }

                            if (addData > length - next)
                            {
                                throw RarData.Corrupt("member data past the end of the volume");
                            }

                            part.PackedSize = addData;
                            // Service headers are checked and skipped but are not listed as
                            // members.
                            if (headerType == Rar4File)
                            {
                                // Decoders before 2.0 take solidity from the main
                                // header: every member after the first continues.
                                int version = part.Version;
                                // For decoder versions 1 to 19, the per-member solid flag is
                                // replaced: the member continues only if the archive is solid, a
                                // file header came before it in this read, and it is compressed.
                                if (version > 0 && version < 20)
                                {
                                    part.SolidContinuation = _rar4SolidArchive
                                        && _rar4FileHeaderSeen && part.Method != 0;
                                }

                                _rar4FileHeaderSeen = true;
                                if (Members.Count >= 1000000)
                                {
                                    throw new InvalidDataException(
                                        "The archive has too many members to list.");
                                }

                                // Flag 0x0001 marks data continued from the previous volume, and
                                // 0x0002 marks data that continues into the next one.
                                AddPart(part, volume, volumeNumber, next,
                                    (flags & 0x0001) != 0, (flags & 0x0002) != 0);
                            }
                            break;
                        }
                    case Rar4Comment:
                        // The comment block's checksum covers at most its first 13 bytes.
                        CheckRar4Crc(header, headerCrc, Math.Min(header.Length, 13));
                        break;
                    case Rar4OldService:
                        {
                            // A body that starts with the 16-bit value 0x0101 skips the checksum;
                            // any other body is checked over the whole header.
                            Span<byte> serviceBody = (flags & 0x8000) == 0
                                ? body : body[4..];
                            if (serviceBody.Length < 2
                                || BinaryPrimitives.ReadUInt16LittleEndian(serviceBody) != 0x0101)
                            {
                                CheckRar4Crc(header, headerCrc, header.Length);
                            }

                            break;
                        }
                    case Rar4End:
                        CheckRar4Crc(header, headerCrc, header.Length);
                        Span<byte> end = body;
                        // With flag 0x0002, a 4-byte field comes before the volume number, which
                        // is present only when flag 0x0008 is set.
                        if ((flags & 0x0002) != 0 && end.Length >= 4)
                        {
                            end = end[4..];
                        }

                        if ((flags & 0x0008) != 0 && end.Length >= 2)
                        {
                            volumeNumber = BinaryPrimitives.ReadUInt16LittleEndian(end);
                        }

                        return;

                    case Rar4Av:
                    case Rar4Sign:
                        // These block types are passed over without a checksum check, and their
                        // data is skipped like any other block's.
                        break;

                    default:
                        CheckRar4Crc(header, headerCrc, header.Length);
                        break;
                }

                if (addData > length - next)
                {
                    throw RarData.Corrupt("block data past the end of the volume");
                }

                position = next + addData;
            }
        }
        finally
        {
            // Pads the list with -1 for volume indexes that never reached this method, such as
            // volumes rejected as not RAR, so that the list index matches the volume index.
            while (_rar4VolumeNumbers.Count < volume)
            {
                _rar4VolumeNumbers.Add(-1);
            }

            _rar4VolumeNumbers.Add(volumeNumber);
            CheckRar4VolumeOrder(volume);
        }
    }

    /// <summary>A volume that jumps between two known volume numbers means the
    /// volume in between is missing: the members that continue there are broken.</summary>
    private void CheckRar4VolumeOrder(int volume)
    {
        if (volume == 0)
        {
            return;
        }

        // For example, volumes numbered 2 and then 4 mark a gap, while 2 and then 3, or a number
        // that is unknown, pass.
        int previous = _rar4VolumeNumbers[volume - 1];
        int current = _rar4VolumeNumbers[volume];
        if (previous < 0 || current < 0 || current == previous + 1)
        {
            return;
        }

        _missingParts = true;
        // Only members with a part in the previous volume directly followed by a part in this one
        // are marked.
        foreach (RarMember member in Members)
        {
            for (int i = 1; i < member.Segments.Count; i++)
            {
                if (member.Segments[i].Volume == volume
                    && member.Segments[i - 1].Volume == volume - 1)
                {
                    member.HasGap = true;
                }
            }
        }
    }

    /// <summary>
    /// RAR 4 stores the low 16 bits of a CRC32 taken from byte 2, just after the stored CRC, up to
    /// length.
    /// </summary>
    private static void CheckRar4Crc(byte[] header, ushort expected, int length)
    {
        if ((ushort)Crc32.HashToUInt32(header.AsSpan(2, length - 2)) != expected)
        {
            throw RarData.Corrupt("header checksum");
        }
    }

    /// <summary>
    /// Reads a RAR 4 file or service header. Returns the member, whether the header used 64-bit
    /// sizes, and how many header bytes the checksum covers.
    /// </summary>
    private static (RarMember part, bool fullSize, int crcLength) ParseRar4File(
        byte[] header, ushort flags)
    {
        var reader = new RarHeaderReader(header.AsSpan(7));
        long packed = (flags & 0x8000) != 0 ? reader.UInt32() : 0;
        long unpacked = reader.UInt32();
        reader.Byte(); // host OS
        uint crc = reader.UInt32();
        uint timeDos = reader.UInt32();
        int decoderVersion = reader.Byte();
        // The method byte is offset by 0x30, so valid values come out as 0 to 5; anything else is
        // rejected further down.
        int method = reader.Byte() - 0x30;
        int nameLength = reader.UInt16();
        uint attributes = reader.UInt32();

        // Flag 0x0100 adds high 32-bit halves for both sizes. An all-ones high half marks an
        // unknown size; without this flag, an all-ones 32-bit size does the same.
        bool large = (flags & 0x0100) != 0;
        bool unknownSize = false;
        if (large)
        {
            packed |= (long)reader.UInt32() << 32;
            long high = reader.UInt32();
            unpacked |= high << 32;
            if (high == 0xFFFFFFFFL)
            {
                unknownSize = true;
            }

            // A negative value here means the high bit of the 64-bit packed size was set.
            if (packed < 0)
            {
                throw RarData.Corrupt("member size");
            }
        }
        else if (unpacked == 0xFFFFFFFFL)
        {
            unknownSize = true;
        }

        string name = DecodeRar4Name(reader.Bytes(nameLength), (flags & 0x0200) != 0);

        // Flag 0x0800 strips a numeric suffix: "a.txt;3" becomes "a.txt". A suffix that is not all
        // digits, or a semicolon at index 0, leaves the name unchanged.
        if ((flags & 0x0800) != 0)
        {
            // Versioned members carry their number as a ";n" suffix.
            int semicolon = name.LastIndexOf(';');
            if (semicolon > 0 && int.TryParse(name.AsSpan(semicolon + 1),
                NumberStyles.None, null, out _))
            {
                name = name.Substring(0, semicolon);
            }
        }

        // Flag 0x0400 means an 8-byte field follows, which is skipped.
        if ((flags & 0x0400) != 0)
        {
            reader.Bytes(8);
        }

        DateTime? modified = DosTime(timeDos);
        if ((flags & 0x1000) != 0)
        {
            modified = ReadExtendedTime(ref reader, modified);
        }

        int crcLength = header.Length;
        // With flag 0x0008 the checksum covers only the bytes consumed so far, not any that follow
        // the parsed fields.
        if ((flags & 0x0008) != 0)
        {
            crcLength = header.Length - reader.Remaining;
        }

        // Dictionary bits 5-7 all set mark a directory. Otherwise they select 64 KiB shifted by
        // their value, so 0x40 gives 65536 << 2 = 262144. Decoder version 36 is reported as 29.
        bool directory = (flags & 0x00E0) == 0x00E0;
        if (method < 0 || method > 5) throw RarData.Corrupt("compression method");

        var member = new RarMember
        {
            Name = name,
            Kind = directory ? MemberKind.Directory : MemberKind.File,
            UnpackedSize = unknownSize ? -1 : unpacked,
            PackedSize = packed,
            ModifiedUtc = modified,
            Encrypted = (flags & 0x0004) != 0,
            Method = method,
            Version = method == 0 ? 0 : decoderVersion == 36 ? 29 : decoderVersion,
            Dictionary = directory ? 0 : 65536L << ((flags & 0xE0) >> 5),
            SolidContinuation = (flags & 0x0010) != 0 && method != 0,
            Crc32 = crc,
        };

        // Unix mode bits mark a small member as a symbolic link.
        if (!directory && ((attributes & 0xF000) == 0xA000) && member.UnpackedSize is >= 0 and < 4096)
        {
            // The 4096-byte limit keeps larger members listed as files even when they carry link
            // mode bits.
            member.Kind = MemberKind.SymbolicLink;
        }

        return (member, large, crcLength);
    }

    /// <summary>
    /// Unpacks an MS-DOS date-time: 2-second units in bits 0-4, minute in 5-10, hour in 11-15, day
    /// in 16-20, month in 21-24, and years since 1980 in 25-31. Seconds are capped at 59, and
    /// fields that form no valid date, such as month 0, give null.
    /// </summary>
    private static DateTime? DosTime(uint value)
    {
        int second = (int)(value & 0x1F) * 2;
        int minute = (int)(value >> 5 & 0x3F);
        int hour = (int)(value >> 11 & 0x1F);
        int day = (int)(value >> 16 & 0x1F);
        int month = (int)(value >> 21 & 0x0F);
        int year = (int)(value >> 25) + 1980;
        try
        {
            return new DateTime(year, month, day, hour, minute,
                Math.Min(second, 59), DateTimeKind.Unspecified);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the extended time block, a 16-bit word of four 4-bit groups, highest group first, one
    /// per time. In each group, bit 8 means present, bit 4 adds one second, and bits 0-1 give the
    /// number of extra tick bytes that follow. Only the first group changes the result, and short
    /// data returns what has been decoded so far.
    /// </summary>
    private static DateTime? ReadExtendedTime(ref RarHeaderReader reader, DateTime? modified)
    {
        if (reader.Remaining < 2)
        {
            return modified;
        }

        int timeFlags = reader.UInt16();
        for (int i = 0; i < 4; i++)
        {
            int controls = timeFlags >> ((3 - i) * 4);
            if ((controls & 8) == 0)
            {
                continue;
            }

            DateTime? time = modified;
            // Groups after the first carry their own DOS time, which is read only to advance past
            // it.
            if (i != 0)
            {
                if (reader.Remaining < 4)
                {
                    return modified;
                }

                time = DosTime(reader.UInt32());
            }

            if ((controls & 4) != 0 && time is not null)
            {
                time = time.Value.AddSeconds(1);
            }

            int rest = controls & 3;
            long ticks = 0;
            if (rest > reader.Remaining) return modified;
            // The extra bytes fill the top of a 24-bit tick value. For example, one byte 0x10
            // lands in bits 16-23, giving 1048576 ticks, about 0.1 seconds.
            for (int b = 3 - rest; b < 3; b++)
            {
                ticks |= (long)reader.Byte() << (b * 8);
            }

            if (i == 0 && time is not null)
            {
                modified = time.Value.AddTicks(ticks);
            }
        }

        return modified;
    }

    /// <summary>Decodes a RAR 3.x member name. Names are stored in a legacy code
    /// page; a Unicode name may follow a zero byte, coded against that spelling.
    /// A Unicode-flagged name without a zero byte is UTF-8.</summary>
    internal static string DecodeRar4Name(ReadOnlySpan<byte> bytes, bool unicode)
    {
        if (bytes.Length > 64 * 1024) throw RarData.Corrupt("name too long");
        // The zero byte separates the legacy spelling from the coded Unicode stream that follows
        // it.
        int zero = bytes.IndexOf((byte)0);
        if (!unicode || zero < 0)
        {
            // A Unicode-flagged name without a zero byte is decoded as UTF-8, and a name without
            // the flag is decoded as legacy text up to any zero byte.
            return unicode ? Encoding.UTF8.GetString(bytes) : ArchiveLegacyNames.Decode(zero >= 0 ? bytes[..zero] : bytes);
        }

        ReadOnlySpan<byte> ascii = bytes[..zero];
        ReadOnlySpan<byte> coding = bytes[(zero + 1)..];
        if (coding.Length < 2)
        {
            return ArchiveLegacyNames.Decode(ascii);
        }

        // The coding stream begins with a high byte shared by later characters and then the first
        // flag byte. Each flag byte gives four 2-bit operations, read from its top bits down.
        int position = 0;
        int high = coding[position++] << 8;
        int flags = coding[position++];
        int bits = 8;
        var result = new StringBuilder(ascii.Length);
        // Decoding stops once the result reaches the length of the legacy spelling or the coding
        // bytes run out.
        while (result.Length < ascii.Length && position < coding.Length)
        {
            if (bits == 0)
            {
                flags = coding[position++];
                bits = 8;
                if (position >= coding.Length) break;
            }

            // Operation 0 takes one byte as a character, 1 takes one byte with the high byte
            // added, 2 takes a full little-endian 16-bit character, and 3 copies a run from the
            // legacy spelling.
            switch (flags >> 6)
            {
                case 0:
                    result.Append((char)coding[position++]);
                    break;
                case 1:
                    result.Append((char)(coding[position++] | high));
                    break;
                case 2:
                    // A truncated 16-bit character ends the loop by exhausting the position.
                    if (coding.Length - position < 2)
                    {
                        position = coding.Length;
                    }
                    else
                    {
                        result.Append((char)BinaryPrimitives.ReadUInt16LittleEndian(
                            coding[position..]));
                        position += 2;
                    }
                    break;
                default:
                    {
                        // Copy a run of characters from the ASCII spelling,
                        // corrected when the command's high bit is set.
                        byte command = coding[position++];
                        // The run length is the command's low seven bits plus two, cut to the
                        // characters still missing. For example, command 0x03 copies 5 characters.
                        int run = Math.Min((command & 0x7F) + 2, ascii.Length - result.Length);
                        if ((command & 0x80) != 0)
                        {
                            if (position >= coding.Length)
                            {
                                position = coding.Length;
                            }
                            else
                            {
                                byte correction = coding[position++];
                                for (int k = 0; k < run; k++)
                                {
                                    // Each copied byte gets the correction added modulo 256 and
                                    // the high byte ORed in. For example, 0x41 with correction
                                    // 0x02 and high byte 0x0400 gives 0x0443.
                                    result.Append((char)(((ascii[result.Length] + correction) & 0xFF) | high));
                                }
                            }
                        }
                        else
                        {
                            for (int k = 0; k < run; k++)
                            {
                                result.Append((char)ascii[result.Length]);
                            }
                        }
                        break;
                    }
            }

            // This moves to the next 2-bit operation; after four operations, bits reaches 0 and a
            // new flag byte is read.
            flags = (flags << 2) & 0xFF;
            bits -= 2;
        }

        return result.ToString();
    }

    #endregion
}
