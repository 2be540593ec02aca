/*
 * Verifies a 7z archive by decoding every member that belongs to a folder and recording a SHA-256
 * digest and packed-stream witnesses for each. Read first parses the framing, then runs one
 * decoder per member while checking exact length, stream end and any stored CRC. Heap use is
 * charged to a write budget before each decoder is built. A whole-source hash taken at the end
 * must match the framing's revision, so changes made during decoding are caught.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using LanteZo.Core.Archives;
using SharpCompress.Common;
using SharpCompress.Compressors;
using SharpCompress.Compressors.LZMA;
using SharpCompress.IO;

namespace LanteZo.Archives.Writing;

/// <summary>
/// Holds the physical catalog together with one verified entry per member, the metadata heap
/// charged to the budget, and the largest heap any single decoder reserved.
/// </summary>
internal sealed record SevenZipLogicalCatalog(
    SevenZipPhysicalCatalog Physical,
    IReadOnlyList<SevenZipLogicalMember> Members,
    long RetainedHeapBytes,
    long PeakDecoderHeapBytes);

internal static class StrictSevenZipCatalog
{
    private const string EmptySha256 =
        "E3B0C44298FC1C149AFBF4C8996FB92427AE41E4649B934CA495991B7852B855";

    internal static SevenZipLogicalCatalog Read(
        Stream source,
        CancellationToken ct,
        SevenZipReadPasswordSession? password = null)
    {
        var physical = StrictSevenZipFraming.Read(source, ct, password);
        if (!physical.EncodedHeaderEndVerified) throw Invalid();
        // With an encrypted folder in the encoded header, a CRC on either the first folder or the
        // first member is needed to confirm the password, so the archive is rejected if neither
        // exists.
        if (physical.EncodedHeader is { } core
            && core.Folders.Any(static folder => folder.Encrypted)
            && core.Folders[0].Crc32 is null
            && core.MemberCrc32[0] is null)
            throw Unsupported();
        var budget = new ArchiveWriteBudget();
        // The final 65,524 bytes equal the scratch buffer size (64 * 1024 - 12), so that buffer is
        // charged before it is allocated.
        budget.AddMetadata(0, checked(physical.RetainedHeapBytes
            + physical.Files.Members.Count * 8L + 65_524L), 0);
        var packedTotal = 0L;
        foreach (var folder in physical.Streams.Folders)
            foreach (var length in folder.UnpackedSizes)
            {
                // Reserve is checked against the running total before adding, so the sum of all
                // unpacked sizes across folders stays within the cap.
                ArchiveWriteBudget.Reserve(packedTotal, length, 274_877_906_944L);
                packedTotal += length;
            }
        var members = new List<SevenZipLogicalMember>(physical.Files.Members.Count);
        var peak = 0L;
        var scratch = new byte[64 * 1024 - 12];
        try
        {
            foreach (var member in physical.Files.Members)
            {
                ct.ThrowIfCancellationRequested();
                // Reserve space for every descriptor before any shared decoder can retain
                // output, then account witnesses before allocating the retaining object.
                budget.AddMetadata(0, 256, 0);
                // A member with no folder is not decoded and takes the fixed digest with no
                // witnesses.
                if (member.Folder is not { } folderIndex)
                {
                    members.Add(new SevenZipLogicalMember(
                        member, EmptySha256, Array.Empty<SevenZipPackedWitness>()));
                    continue;
                }
                var folder = physical.Streams.Folders[folderIndex];
                if (folder.Encrypted && password is null)
                    throw ArchiveWriteException.PasswordRequired();
                if (folder.Encrypted && folder.Crc32 is null && member.Crc32 is null)
                    throw Unsupported();
                budget.AddMetadata(0, checked(folder.PackedInputs.Count * 256L), 0);
                var decoderBudget = new ArchiveWriteBudget();
                // The decoder's own budget starts at what is already retained, so its limits
                // include metadata charged so far.
                decoderBudget.AddMetadata(0, budget.RetainedHeapBytes, 0);
                using var decoder = new StrictSevenZipFolderDecoder(
                    source, folder, physical.Streams.Packed, password, decoderBudget, ct);
                peak = Math.Max(peak, decoder.ReservedDecoderHeapBytes);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var crc = default(ArchiveCrc32);
                long remaining = member.Length;
                while (remaining > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    var read = decoder.Read(scratch.AsSpan(
                        0, (int)Math.Min(scratch.Length, remaining)));
                    // Each request is at most remaining, so a zero or negative read means the
                    // stream ended early. A larger read is also treated as invalid.
                    if (read <= 0 || read > remaining) throw Invalid();
                    hash.AppendData(scratch, 0, read);
                    crc.Append(scratch.AsSpan(0, read));
                    remaining -= read;
                }
                // Once the declared length has been read, the decoder must give no further byte
                // and report completion, so trailing or unfinished data fails.
                if (decoder.ReadByte() != -1 || !decoder.Complete) throw Invalid();
                if (member.Crc32 is { } memberCrc && crc.Value != memberCrc) throw Invalid();
                // The member's CRC is also checked against the folder CRC when one is present.
                if (folder.Crc32 is { } folderCrc && crc.Value != folderCrc) throw Invalid();
                members.Add(new SevenZipLogicalMember(
                    member, Convert.ToHexString(hash.GetHashAndReset()), decoder.Witnesses));
            }
            // Runs after every member has been decoded, so a source modified during verification
            // is reported as changed rather than returned.
            if (StrictSevenZipFraming.WholeHash(source, physical.Length, ct)
                != physical.Revision) throw Changed();
            return new SevenZipLogicalCatalog(
                physical, members.AsReadOnly(), budget.RetainedHeapBytes, peak);
        }
        catch (ArchiveWriteException)
        {
            throw;
        }
        catch (InvalidDataException ex) when (ex.InnerException is ArchiveWriteException typed)
        {
            throw typed;
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException
            or SharpCompressException or ArgumentException)
        {
            throw new ArchiveWriteException(
                ArchiveWriteReason.MemberVerificationFailed,
                "The 7z member graph, checksum, password or complete stream ending is invalid.", ex);
        }
        finally
        {
            // The scratch buffer held decoded, possibly decrypted, bytes and is cleared on every
            // exit path.
            CryptographicOperations.ZeroMemory(scratch);
        }
    }

    private static ArchiveWriteException Invalid() =>
        new(ArchiveWriteReason.MemberVerificationFailed,
            "The complete 7z member size, checksum or stream graph does not match.");

    private static ArchiveWriteException Changed() =>
        new(ArchiveWriteReason.SourceChanged,
            "The complete 7z source changed during payload verification.");

    private static ArchiveWriteException Unsupported() =>
        new(ArchiveWriteReason.FormatUnsupported,
            "Encrypted 7z data needs its job password and a plaintext checksum to establish the password.");
}

/// <summary>
/// Links a raw packed stream to the SHA-256 hex string recorded for it.
/// </summary>
internal sealed record SevenZipPackedWitness(SevenZipRawPack Physical, string Sha256);
