using System.Buffers.Binary;
using System.Security.Cryptography;
using LanteZo.Archives.Cab;
using LanteZo.Core.Archives;
using LanteZo.Core.Archives.Cab;

namespace LanteZo.Archives.Writing;

/// <summary>
/// One file of a strictly read cabinet: its decoded name and raw name bytes, attributes, DOS date
/// and time, its folder and offset there, its length and the SHA-256 of its content.
/// </summary>
internal sealed record CabCatalogFile(
    string Name,
    byte[] NameBytes,
    ushort Attribs,
    ushort Date,
    ushort Time,
    int Folder,
    long Offset,
    long Length,
    string Sha256);

/// <summary>
/// A cabinet read for rewriting: its header, one witness per folder (the digest and length of the
/// folder's raw data run and its checksum counts), its files in stored order, the decoded size of
/// each folder, whether it carries a signature, its SHA-256 and length, and the heap the catalog keeps.
/// </summary>
internal sealed record CabWriteCatalog(
    CabHeader Header,
    IReadOnlyList<ArchiveCabFolderWitness> Witnesses,
    IReadOnlyList<CabCatalogFile> Files,
    IReadOnlyList<long> FolderBytes,
    bool CarriesSignature,
    string Revision,
    long Length,
    long RetainedHeapBytes);

/// <summary>
/// Reads a single cabinet strictly: the header must classify cleanly and its file table read in
/// full; the files of each folder must follow one another in stored order and cover exactly what
/// the folder decodes to; every stored block checksum must match. Each folder's raw run is
/// witnessed as the raw copy of a rewrite checks it.
/// </summary>
internal static class StrictCabCatalog
{
    internal static CabWriteCatalog Read(Stream source, string expectedRevision, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(expectedRevision);
        ct.ThrowIfCancellationRequested();
        if (!source.CanRead || !source.CanSeek) throw Invalid("The cabinet source must be readable from its start.");
        long length = source.Length;
        var cabinet = new CabStreamSource(source);
        CabHeader header;
        try { header = CabHeader.Read(cabinet, 0, length, ct); }
        catch (Exception e) when (e is InvalidDataException or EndOfStreamException)
        {
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidArchive, "The cabinet's header cannot be read: " + e.Message, e);
        }
        if (CabRules.ClassifyHeader(header, length) is { } finding)
            throw new ArchiveWriteException(CabRules.WireReason(finding.Rule), "The cabinet cannot be rewritten exactly: " + finding);
        if (header.FileTableDamage is { } damage) throw Invalid("The cabinet's file table is damaged: " + damage);
        bool carriesSignature = CabSignatureLocator.Find(header, length, out bool unreadable) is not null;
        if (unreadable) throw Invalid("The cabinet's signature area does not lie where its header says.");

        var files = new List<CabCatalogFile>(header.Files.Count);
        var witnesses = new ArchiveCabFolderWitness[header.Folders.Count];
        var folderBytes = new long[header.Folders.Count];
        long retained = header.TableBytes + header.HeaderReserve.Length + 64L * header.Folders.Count;
        int next = 0;
        var decoders = new CabDecoderSet();
        var frame = new byte[CabFormat.MaximumFrameBytes];
        for (int index = 0; index < header.Folders.Count; index++)
        {
            ct.ThrowIfCancellationRequested();
            var folder = header.Folders[index];
            witnesses[index] = Witness(cabinet, header, folder, ct);
            // The folder's files follow one another in stored order, each starting where the one
            // before it ends.
            int first = next;
            long offset = 0;
            while (next < header.Files.Count && header.Files[next].IFolder == index)
            {
                var entry = header.Files[next];
                if (entry.UoffFolderStart != offset)
                    throw Unsupported("The cabinet's files overlap or leave gaps in their folder.");
                offset += entry.CbFile;
                next++;
            }
            var blocks = new CabPhysicalBlockSource(cabinet, folder, header.CbCFData, folder.CoffCabStart + witnesses[index].RunBytes);
            using var decoder = new CabFolderDecoder(folder.TypeCompress, blocks, index + 1, false, decoders);
            int at = 0, available = 0;
            for (int file = first; file < next; file++)
            {
                var entry = header.Files[file];
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long remaining = entry.CbFile;
                while (remaining > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    if (at == available)
                    {
                        available = Decode(decoder, frame);
                        at = 0;
                        if (available == 0) throw Invalid("The cabinet's folder decodes to fewer bytes than its files claim.");
                    }
                    int take = (int)Math.Min(remaining, available - at);
                    hash.AppendData(frame, at, take);
                    at += take;
                    remaining -= take;
                }
                var raw = entry.NameBytes.ToArray();
                var name = CabNames.Decode(raw, entry.Attribs, out bool invalidName, out _);
                if (invalidName) throw Unsupported("A cabinet file name is not valid UTF-8 although it is marked so.");
                files.Add(new CabCatalogFile(name, raw, entry.Attribs, entry.Date, entry.Time, index, entry.UoffFolderStart,
                    entry.CbFile, Convert.ToHexString(hash.GetHashAndReset())));
                retained = checked(retained + 512 + 2L * name.Length + raw.Length + 2 * 64);
            }
            if (at != available || Decode(decoder, frame) != 0 || !blocks.AtEnd)
                throw Invalid("The cabinet's folder decodes to more bytes than its files claim.");
            folderBytes[index] = offset;
        }
        if (next != header.Files.Count)
            throw Unsupported("The cabinet's files are not stored folder by folder.");
        if (StrictSevenZipFraming.WholeHash(source, length, ct) != expectedRevision)
            throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged, "The cabinet changed while it was read.");
        return new CabWriteCatalog(header, witnesses, files, folderBytes, carriesSignature, expectedRevision, length, retained);
    }

    /// <summary>
    /// The manifest of a cataloged cabinet: one file member per stored file (numbered by occurrence
    /// among equal names) with its exact CAB metadata, and the cabinet's header and folder features.
    /// </summary>
    internal static ArchiveWriteManifest Manifest(ArchiveWriteProfile profile, CabWriteCatalog catalog, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(catalog);
        if (profile.Format != ArchiveWriteFormat.Cab) throw Invalid("The profile does not write cabinets.");
        var header = catalog.Header;
        var members = new List<ArchiveManifestMember>(catalog.Files.Count);
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var file in catalog.Files)
        {
            ct.ThrowIfCancellationRequested();
            int occurrence = seen.GetValueOrDefault(file.Name);
            seen[file.Name] = occurrence + 1;
            members.Add(new ArchiveManifestMember(file.Name, ArchiveMemberType.File, occurrence, file.Length, file.Sha256,
                ArchiveCabMetadata.Encode(file.Attribs, file.Date, file.Time, file.NameBytes)));
        }
        var folders = new (ushort TypeCompress, ushort NumBlocks, uint CbFolder, ushort ReserveSourceFolder)[header.Folders.Count];
        for (int i = 0; i < folders.Length; i++)
            folders[i] = (header.Folders[i].TypeCompress, header.Folders[i].CCFData, checked((uint)catalog.FolderBytes[i]),
                checked((ushort)catalog.Files.Count(file => file.Folder == i)));
        var features = ArchiveCabFeatures.Encode(catalog.CarriesSignature, header.Flags, header.SetId, header.ICabinet,
            header.CbCFHeader, header.CbCFFolder, header.CbCFData, header.HeaderReserve.Span, folders);
        return new ArchiveWriteManifest(profile, members, features);
    }

    /// <summary>
    /// The witness of a folder's raw run: SHA-256 over "FCCABW1", the method and block count, the
    /// folder reserve and every raw data record; the run's length; the blocks stored without a
    /// checksum and, of those, the ones whose true checksum is not zero. A stored checksum that does
    /// not match refuses the cabinet.
    /// </summary>
    private static ArchiveCabFolderWitness Witness(ICabSource cabinet, CabHeader header, CabFolderEntry folder, CancellationToken ct)
    {
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        digest.AppendData("FCCABW1"u8);
        Span<byte> encodedFolder = stackalloc byte[4];
        BinaryPrimitives.WriteUInt16LittleEndian(encodedFolder, folder.TypeCompress);
        BinaryPrimitives.WriteUInt16LittleEndian(encodedFolder[2..], folder.CCFData);
        digest.AppendData(encodedFolder);
        digest.AppendData(folder.Reserve.Span);
        var record = new byte[8 + byte.MaxValue + ushort.MaxValue];
        int head = 8 + header.CbCFData;
        long offset = folder.CoffCabStart;
        int withoutChecksum = 0, incorrectZero = 0;
        for (int block = 0; block < folder.CCFData; block++)
        {
            ct.ThrowIfCancellationRequested();
            if (offset + head > cabinet.Length) throw Invalid("A data block of the cabinet runs past its end.");
            cabinet.ReadExactly(offset, record.AsSpan(0, head));
            int packed = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(4));
            if (packed == 0 || offset + head + packed > cabinet.Length) throw Invalid("A data block of the cabinet runs past its end.");
            cabinet.ReadExactly(offset + head, record.AsSpan(head, packed));
            uint stored = BinaryPrimitives.ReadUInt32LittleEndian(record);
            uint computed = CabBlockChecksum.Compute(record.AsSpan(4, 4), CabBlockChecksum.Compute(record.AsSpan(head, packed), 0));
            if (stored == 0)
            {
                withoutChecksum++;
                if (computed != 0) incorrectZero++;
            }
            else if (stored != computed)
                throw Invalid($"Data block {block + 1} of the cabinet fails its checksum.");
            digest.AppendData(record, 0, head + packed);
            offset += head + packed;
        }
        return new ArchiveCabFolderWitness(Convert.ToHexString(digest.GetHashAndReset()), offset - folder.CoffCabStart,
            withoutChecksum, incorrectZero);
    }

    private static int Decode(CabFolderDecoder decoder, byte[] frame)
    {
        try { return decoder.ReadBlock(frame); }
        catch (Exception e) when (e is InvalidDataException or EndOfStreamException)
        {
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidArchive, "The cabinet's data cannot be decoded: " + e.Message, e);
        }
    }

    private static ArchiveWriteException Invalid(string message) => new(ArchiveWriteReason.InvalidArchive, message);

    private static ArchiveWriteException Unsupported(string message) => new(ArchiveWriteReason.UnsupportedFeature, message);
}
