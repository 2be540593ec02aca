/*
 * Writes a cabinet (MSCF) archive from already-compressed data blocks into an empty seekable
 * stage, in a fixed call order. The constructor validates the planned folder and file tables.
 * WriteTables writes the header, folder table and file table with a zero cabinet size, zero folder
 * offsets and zero block counts. Each folder, in table order, then gets BeginFolder, one
 * WriteRawRecord per data block, and EndFolder. Complete seeks back and rewrites the header and
 * folder table in place with the final length, folder start offsets and block counts. The
 * per-folder arrays carry this state between the calls.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using LanteZo.Core.Archives;
using LanteZo.Core.Archives.Cab;

namespace LanteZo.Archives.Writing;

// Leaf CAB writer. The caller supplies the compressed bodies; the coordinator owns file selection, scanning, byte accounting, verification and publication.
internal sealed partial class CabArchiveWriter
{
    private readonly Stream stage;
    private readonly CancellationToken ct;
    private readonly CabOutputHeader header;
    private readonly IReadOnlyList<CabOutputFolderEntry> folders;
    private readonly IReadOnlyList<CabOutputEntry> files;
    /// <summary>
    /// Header reserve bytes copied from the pinned source header, or empty when CbCFHeader is zero.
    /// </summary>
    private readonly byte[] headerReserve;
    /// <summary>
    /// One reserve per output folder, copied from the mapped source folder so rewritten tables
    /// reproduce it byte for byte.
    /// </summary>
    private readonly byte[][] folderReserves;
    private readonly CabHeader? sourceHeader;
    /// <summary>
    /// starts holds each folder's stage offset, set by BeginFolder. expectedPlain holds the sum of
    /// that folder's CbFile values, computed in the constructor.
    /// </summary>
    private readonly long[] starts, expectedPlain;
    /// <summary>
    /// Number of data blocks written per folder; it becomes the block count in the rewritten folder
    /// table.
    /// </summary>
    private readonly int[] written;
    /// <summary>
    /// Uncompressed bytes accumulated per folder from each block header; EndFolder compares it with
    /// expectedPlain.
    /// </summary>
    private readonly long[] plain;
    /// <summary>
    /// Fixed sizes of the header and the folder table; their sum is written as the offset where the
    /// file table begins.
    /// </summary>
    private readonly int headerBytes, folderTableBytes;
    /// <summary>
    /// activeFolder is -1 while no folder is open; nextFolder is the only index BeginFolder accepts
    /// next.
    /// </summary>
    private int activeFolder = -1, nextFolder;
    private bool tablesWritten, completed;

    internal CabArchiveWriter(
        Stream stage, CabOutputHeader header, IReadOnlyList<CabOutputFolderEntry> folders,
        IReadOnlyList<CabOutputEntry> files, CabHeader? pinnedSourceHeader, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(stage);
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(folders);
        ArgumentNullException.ThrowIfNull(files);
        this.stage = stage;
        this.header = header;
        this.folders = folders;
        this.files = files;
        this.sourceHeader = pinnedSourceHeader;
        this.ct = ct;

        // Flags must be 0 or reserve-present, and with no flag every reserve size must be zero.
        // Files are capped at 65535 and folders at 1024.
        if (!stage.CanWrite || !stage.CanSeek || stage.Position != 0 || stage.Length != 0 ||
            folders.Count > 1024 || files.Count > 65535 ||
            header.Flags is not (0 or CabFormat.FlagReservePresent) ||
            (header.Flags == 0 && (header.CbCFHeader != 0 || header.CbCFFolder != 0 || header.CbCFData != 0)) ||
            header.CbCFHeader > 60000)
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The CAB output layout is invalid.");
        ArchiveWritePolicy.ValidateDigest(header.HeaderReserveSha256);
        // A header reserve is taken only from the pinned source header and only if both its length
        // and its SHA-256 match the plan. Convert.ToHexString yields uppercase hex, so the planned
        // digest must be uppercase to compare equal.
        if (header.CbCFHeader != 0)
        {
            if (sourceHeader is null || sourceHeader.HeaderReserve.Length != header.CbCFHeader ||
                Convert.ToHexString(SHA256.HashData(sourceHeader.HeaderReserve.Span)) != header.HeaderReserveSha256)
                throw new ArchiveWriteException(ArchiveWriteReason.StaleEvidence, "The CAB header reserve changed.");
            headerReserve = sourceHeader.HeaderReserve.ToArray();
        }
        else
        {
            // With no header reserve, the planned digest must be the SHA-256 of empty input.
            if (header.HeaderReserveSha256 !=
                Convert.ToHexString(SHA256.HashData(ReadOnlySpan<byte>.Empty)))
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The CAB header reserve digest is invalid.");
            headerReserve = [];
        }

        // 36 fixed bytes, plus 4 reserve-size bytes and the header reserve when the reserve flag
        // is set. For example, a 20-byte reserve gives 60.
        headerBytes = checked(36 + (header.Flags == CabFormat.FlagReservePresent ? 4 + header.CbCFHeader : 0));
        // 8 bytes per folder plus its reserve; for example, three folders with a 4-byte reserve
        // give 36.
        folderTableBytes = checked(folders.Count * (8 + header.CbCFFolder));
        folderReserves = new byte[folders.Count][];
        starts = new long[folders.Count];
        written = new int[folders.Count];
        plain = new long[folders.Count];
        expectedPlain = new long[folders.Count];
        for (int i = 0; i < folders.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var folder = folders[i];
            // PlannedBlocks must fit a 16-bit count. The method must be at most LZX and not
            // Quantum, reserved compression bits must be clear, and an LZX window must lie within
            // the format's bounds.
            if (folder.PlannedBlocks is < 0 or > 65535 ||
                CabFormat.Method(folder.TypeCompress) > CabFormat.MethodLzx ||
                CabFormat.Method(folder.TypeCompress) == CabFormat.MethodQuantum ||
                CabFormat.ReservedCompressionBits(folder.TypeCompress) != 0 ||
                (CabFormat.Method(folder.TypeCompress) == CabFormat.MethodLzx &&
                 CabFormat.Window(folder.TypeCompress) is < CabFormat.MinLzxWindowBits or > CabFormat.MaxLzxWindowBits))
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The CAB output folder is invalid.");
            // Without a folder reserve there is no source folder to copy from, so the mapping must
            // be -1.
            if (header.CbCFFolder == 0)
            {
                if (folder.ReserveSourceFolder != -1)
                    throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The CAB folder reserve mapping is invalid.");
                folderReserves[i] = [];
            }
            else
            {
                // The mapped source folder must exist and its reserve must be exactly CbCFFolder
                // bytes.
                if (sourceHeader is null || folder.ReserveSourceFolder is < 0 ||
                    folder.ReserveSourceFolder >= sourceHeader.Folders.Count ||
                    sourceHeader.Folders[folder.ReserveSourceFolder].Reserve.Length != header.CbCFFolder)
                    throw new ArchiveWriteException(ArchiveWriteReason.StaleEvidence, "The CAB folder reserve changed.");
                folderReserves[i] = sourceHeader.Folders[folder.ReserveSourceFolder].Reserve.ToArray();
            }
        }

        // One cursor walks the file list once, taking each folder's files in turn. The files must
        // therefore be grouped by ascending folder index.
        int cursor = 0;
        for (int i = 0; i < folders.Count; i++)
        {
            long total = 0;
            while (cursor < files.Count && files[cursor].IFolder == i)
            {
                var file = files[cursor++];
                // Names are 1 to 255 bytes with no NUL, because WriteTables appends the
                // terminator. UoffFolderStart must equal the running total, so each folder's files
                // are packed back to back from offset 0.
                if (file.NameBytes.Length is < 1 or > 255 ||
                    file.NameBytes.Span.Contains((byte)0) || file.UoffFolderStart != (ulong)total ||
                    file.CbFile > 2147450880u)
                    throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The CAB output file table is invalid.");
                total += file.CbFile;
                if (total > 2147450880L)
                    throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The CAB output folder is too large.");
            }
            // The plan must hold exactly ceiling(total / MaxBlockPlainBytes) blocks. A total of 0
            // needs 0 blocks, and one full block plus one byte needs 2.
            if (folders[i].PlannedBlocks != (total + CabFormat.MaxBlockPlainBytes - 1) / CabFormat.MaxBlockPlainBytes)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The CAB output block count is invalid.");
            expectedPlain[i] = total;
        }
        // A leftover file has an IFolder that is out of order or past the last folder.
        if (cursor != files.Count)
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The CAB output files are not grouped by folder.");
    }

    /// <summary>
    /// Callable once, before any folder. The folder table written here holds zeros for starts and
    /// block counts, because those arrays are still empty. Complete overwrites them at the same
    /// positions.
    /// </summary>
    internal void WriteTables()
    {
        if (tablesWritten || completed) throw new InvalidOperationException("The CAB tables were already written.");
        ct.ThrowIfCancellationRequested();
        WriteHeader(0);
        WriteFolderTable();
        // Each file entry is 16 little-endian bytes: size, folder offset, folder index, date,
        // time, attributes. The name and a NUL terminator follow.
        Span<byte> file = stackalloc byte[16];
        foreach (var output in files)
        {
            ct.ThrowIfCancellationRequested();
            BinaryPrimitives.WriteUInt32LittleEndian(file, output.CbFile);
            BinaryPrimitives.WriteUInt32LittleEndian(file[4..], output.UoffFolderStart);
            BinaryPrimitives.WriteUInt16LittleEndian(file[8..], output.IFolder);
            BinaryPrimitives.WriteUInt16LittleEndian(file[10..], output.Date);
            BinaryPrimitives.WriteUInt16LittleEndian(file[12..], output.Time);
            BinaryPrimitives.WriteUInt16LittleEndian(file[14..], output.Attribs);
            stage.Write(file);
            stage.Write(output.NameBytes.Span);
            stage.WriteByte(0);
        }
        tablesWritten = true;
    }

    /// <summary>
    /// Records where the folder's first data block begins; Complete later writes this offset into
    /// the folder table.
    /// </summary>
    internal void BeginFolder(int index)
    {
        if (!tablesWritten || completed || activeFolder >= 0 || index != nextFolder)
            throw new InvalidOperationException("CAB folders must be written once in table order.");
        ct.ThrowIfCancellationRequested();
        starts[index] = stage.Position;
        activeFolder = index;
    }

    /// <summary>
    /// A record is the block header, CbCFData reserve bytes and the packed payload, and its length
    /// must match exactly. The packed size must be at least 1 and within the limit for the folder's
    /// compression type. The plain size read from the header is then checked by WriteRecord.
    /// </summary>
    internal void WriteRawRecord(ReadOnlySpan<byte> record)
    {
        int folder = Active();
        int header = CabBlockHeader.Size + this.header.CbCFData;
        if (record.Length < header) throw new InvalidOperationException("The raw CAB block is incomplete.");
        var b = CabBlockHeader.Read(record);
        if (record.Length != header + b.Packed || b.Packed < 1 ||
            b.Packed > CabFormat.FdiBlockLimit(folders[folder].TypeCompress))
            throw new InvalidOperationException("The raw CAB block has an invalid length.");
        WriteRecord(record, b.Plain);
    }

    /// <summary>
    /// Closing succeeds only when the folder holds exactly its planned blocks and exactly the file
    /// bytes assigned to it.
    /// </summary>
    internal void EndFolder()
    {
        int folder = Active();
        if (written[folder] != folders[folder].PlannedBlocks || plain[folder] != expectedPlain[folder] ||
            plain[folder] > 2147450880L)
            throw new InvalidOperationException("The CAB folder block count does not match its plan.");
        activeFolder = -1;
        nextFolder++;
    }

    /// <summary>
    /// The header and folder table have the same sizes as in the first pass, so rewriting them from
    /// offset 0 leaves the file table and data untouched. The position is then restored to the end.
    /// </summary>
    internal long Complete()
    {
        if (!tablesWritten || completed || activeFolder >= 0 || nextFolder != folders.Count)
            throw new InvalidOperationException("The CAB output is incomplete.");
        ct.ThrowIfCancellationRequested();
        long length = stage.Position;
        // The total length must fit in a signed 32-bit value before it is written as the unsigned
        // cabinet size.
        if (length > int.MaxValue) throw ArchiveWriteBudget.Limit();
        stage.Position = 0;
        WriteHeader(checked((uint)length));
        WriteFolderTable();
        stage.Position = length;
        completed = true;
        return length;
    }

    private int Active()
    {
        if (!tablesWritten || completed || activeFolder < 0)
            throw new InvalidOperationException("No CAB folder is active.");
        ct.ThrowIfCancellationRequested();
        return activeFolder;
    }

    /// <summary>
    /// Every block except a folder's last must carry exactly MaxBlockPlainBytes of plain data, and
    /// the last carries 1 to that many. Together with the block-count plan, this makes the folder
    /// total come out exact.
    /// </summary>
    private void WriteRecord(ReadOnlySpan<byte> record, int plainBytes)
    {
        int active = activeFolder;
        if (written[active] >= folders[active].PlannedBlocks || plainBytes is < 1 or > CabFormat.MaxBlockPlainBytes ||
            (written[active] < folders[active].PlannedBlocks - 1 && plainBytes != CabFormat.MaxBlockPlainBytes))
            throw new InvalidOperationException("The CAB folder frame sequence is invalid.");
        plain[active] += plainBytes;
        if (plain[active] > 2147450880L)
            throw new InvalidOperationException("The CAB folder is too large.");
        stage.Write(record);
        written[active]++;
    }

    /// <summary>
    /// The cleared 36-byte header leaves the unset fields zero. Offset 16 gets the file-table
    /// offset, and bytes 24 and 25 hold the version values 3 and 1. When the reserve flag is set,
    /// the reserve sizes and the header reserve follow the header.
    /// </summary>
    private void WriteHeader(uint cabinetBytes)
    {
        Span<byte> b = stackalloc byte[36];
        b.Clear();
        "MSCF"u8.CopyTo(b);
        BinaryPrimitives.WriteUInt32LittleEndian(b[8..], cabinetBytes);
        BinaryPrimitives.WriteUInt32LittleEndian(b[16..], checked((uint)(headerBytes + folderTableBytes)));
        b[24] = 3;
        b[25] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(b[26..], (ushort)folders.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(b[28..], (ushort)files.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(b[30..], header.Flags);
        BinaryPrimitives.WriteUInt16LittleEndian(b[32..], header.SetId);
        BinaryPrimitives.WriteUInt16LittleEndian(b[34..], header.ICabinet);
        stage.Write(b);
        if (header.Flags == CabFormat.FlagReservePresent)
        {
            Span<byte> sizes = stackalloc byte[4];
            BinaryPrimitives.WriteUInt16LittleEndian(sizes, header.CbCFHeader);
            sizes[2] = header.CbCFFolder;
            sizes[3] = header.CbCFData;
            stage.Write(sizes);
            if (headerReserve.Length != 0) stage.Write(headerReserve);
        }
    }

    /// <summary>
    /// Each record holds the folder's start offset, block count and compression type, followed by
    /// its reserve. Offsets and counts that overflow their field widths throw rather than truncate.
    /// </summary>
    private void WriteFolderTable()
    {
        Span<byte> record = stackalloc byte[CabFormat.FolderSize];
        for (int i = 0; i < folders.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            record.Clear();
            BinaryPrimitives.WriteUInt32LittleEndian(record, checked((uint)starts[i]));
            BinaryPrimitives.WriteUInt16LittleEndian(record[4..], checked((ushort)written[i]));
            BinaryPrimitives.WriteUInt16LittleEndian(record[6..], folders[i].TypeCompress);
            stage.Write(record);
            if (folderReserves[i].Length != 0) stage.Write(folderReserves[i]);
        }
    }
}
