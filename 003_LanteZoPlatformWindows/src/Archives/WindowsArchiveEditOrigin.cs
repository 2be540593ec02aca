/*
 * Writes an archive's recorded download mark into the Zone.Identifier alternate stream of a
 * private edit copy and proves the mark landed on that same file. The path overload pins the
 * copy's parent folder and hands the folder handle and leaf name to the handle overload, which
 * does the work. Each stage requires the working file to be free of EFS encryption. Only a
 * ZoneIdentifierByte origin that is not CorruptUnsafe is accepted, and an absent origin leaves the
 * copy unmarked. The file's last-write time is restored after the mark is written.
 */
using LanteZo.Core.Archives;
using LanteZo.Platform.Windows.Elevation;
using LanteZo.Platform.Windows.Shell;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows.Archives;

internal static class WindowsArchiveEditOrigin
{
    private const uint FileReadAttributes = 0x0000_0080;
    private const uint Synchronize = 0x0010_0000;
    private const uint GenericWrite = 0x4000_0000;
    private const uint GenericRead = 0x8000_0000;
    private const uint FileNonDirectoryFile = 0x0000_0040;
    private const uint FileOpenReparsePoint = 0x0020_0000;

    internal static void Copy(FileStream working, string workingPath, ArchiveOriginSnapshot origin, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ArchiveOuterEfs.RequireClear(working.SafeFileHandle,
            "The temporary edit output is EFS-encrypted. LanteZo stopped before it could use that output.");
        // Any other format, or a corrupt origin, throws instead of silently dropping the mark.
        if (origin.Format != ArchiveOriginFormat.ZoneIdentifierByte ||
                origin.State == ArchiveOriginState.CorruptUnsafe)
            throw new IOException("The archive download mark cannot be preserved on the private edit copy.");
        if (origin.State == ArchiveOriginState.Absent) return;
        // The directory lease refuses links, and the pinned handle keeps the name lookups below
        // tied to this folder.
        using var parent = LocalIconFileLease.TryOpenDirectory(Path.GetDirectoryName(workingPath)!, LeaseLinks.Refuse, true, null) ??
            throw new IOException("The private edit directory cannot be pinned safely.");
        Copy(working, parent.LastHandle, Path.GetFileName(workingPath), origin, ct);
    }

    internal static void Copy(FileStream working, SafeFileHandle parent, string leaf, ArchiveOriginSnapshot origin,
        CancellationToken ct)
    {
        // These checks are repeated because this overload can also be called directly with a
        // caller's folder handle.
        ct.ThrowIfCancellationRequested();
        ArchiveOuterEfs.RequireClear(working.SafeFileHandle,
            "The temporary edit output is EFS-encrypted. LanteZo stopped before it could use that output.");
        if (origin.Format != ArchiveOriginFormat.ZoneIdentifierByte ||
                origin.State == ArchiveOriginState.CorruptUnsafe)
            throw new IOException("The archive download mark cannot be preserved on the private edit copy.");
        if (origin.State == ArchiveOriginState.Absent) return;
        var stream = working.SafeFileHandle;
        // Checks both the working file and the given handle; it is run before and after each
        // readback step.
        void CheckProtection(SafeFileHandle handle)
        {
            ArchiveOuterEfs.RequireClear(stream,
                "The temporary edit output is EFS-encrypted. LanteZo stopped before it could use that output.");
            ArchiveOuterEfs.RequireClear(handle,
                "The temporary edit output is EFS-encrypted. LanteZo stopped before it could use that output.");
        }
        // The identity of the open working file is the reference that every handle opened by name
        // below must match.
        var identity = ProtectedHexFile.Identity(stream);
        WindowsArchiveNative.Regular(stream, 1073741824, true, false);
        // Opens the name without following a reparse point and only as a non-directory. The next
        // line then requires the same identity and no reparse attribute, so the name still refers
        // to the held file.
        using var held = NtFile.OpenOrThrow(parent, leaf,
            FileReadAttributes | Synchronize,
            7, 1,
            FileOpenReparsePoint | FileNonDirectoryFile, "Check private edit origin owner", 0, default);
        if (ProtectedHexFile.Identity(held) != identity || NtFile.IsReparsePoint(NtFile.GetBasic(held).FileAttributes))
            throw new IOException("The private edit name no longer identifies its held file.");
        // Captures the timestamps before the stream write so the write time can be put back
        // afterwards.
        var before = NtFile.GetBasic(stream);
        using (var alternateStream = NtFile.OpenOrThrow(parent, leaf + ":Zone.Identifier",
            GenericRead | GenericWrite | Synchronize,
            5, 2, FileOpenReparsePoint | FileNonDirectoryFile, "Create private edit origin", 0, default))
        {
            // A stream opened through the leaf reports the identity of the file it belongs to. A
            // different value means the leaf now names another file.
            if (ProtectedHexFile.Identity(alternateStream) != identity)
                throw new IOException("The private edit origin belongs to a different file.");
            CheckProtection(alternateStream);
            // Written at offset 0 and flushed before readback, so the readback sees what reached
            // the file.
            RandomAccess.Write(alternateStream, origin.Bytes, 0);
            WindowsArchiveNative.Flush(alternateStream);
            var encoded = origin.Bytes;
            var actual = new byte[encoded.Length];
            var offset = 0;
            while (offset < actual.Length)
            {
                ct.ThrowIfCancellationRequested();
                CheckProtection(alternateStream);
                // Reads until the buffer is full. A short read advances the offset, while a zero
                // read throws.
                var read = RandomAccess.Read(alternateStream, actual.AsSpan(offset), offset);
                CheckProtection(alternateStream);
                if (read <= 0) throw new IOException("The private edit origin ended before complete readback.");
                offset += read;
            }
            // The length check catches old bytes left past the mark. For example, a 26-byte mark
            // written into a 40-byte existing stream reads back matching content, but the length
            // 40 differs from 26, so it throws.
            if (RandomAccess.GetLength(alternateStream) != actual.Length || !actual.AsSpan().SequenceEqual(origin.Bytes))
                throw new IOException("The private edit origin changed during exact readback.");
        }
        // Only LastWriteTime is supplied, restoring the value read before the stream was written.
        NtFile.SetBasic(stream, new NtFile.BasicInfo { LastWriteTime = before.LastWriteTime });
        WindowsArchiveNative.Flush(stream);
        ct.ThrowIfCancellationRequested();
        // A final check catches encryption applied to the file while the mark was being written.
        ArchiveOuterEfs.RequireClear(stream,
            "The temporary edit output is EFS-encrypted. LanteZo stopped before it could use that output.");
    }
}
