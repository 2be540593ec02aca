/*
 * Writes UTF-8 report text, or publishes an already staged report file, to a Windows path. It
 * refuses any path that is neither an ordinary local path nor a fully qualified UNC path, any
 * destination carrying the attribute flags RequireClearFile rejects, and any destination whose
 * file identity changes between checks. Network destinations only ever receive a new file, either
 * created directly or moved in from a staging file. For an existing local file, Save and
 * PublishStaged capture its identity first. They then rewrite it inside a WindowsFileTransaction
 * when CanEncrypt allows, move a sibling or staged file over it, or overwrite it in place,
 * rechecking identity before each write.
 */
using System.ComponentModel;
using System.IO;
using System.Text;
using LanteZo.Core.FileSystem;
using LanteZo.Platform.Windows.Elevation;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

internal static class WindowsMetadataReportOutput
{
    /// <summary>
    /// Access masks passed to NtFile: InspectAccess is used for probes and rechecks, WriteAccess
    /// wherever contents are written through an NT or transaction handle.
    /// </summary>
    private const uint WriteAccess = 0x4010_0080;
    private const uint InspectAccess = 0x0010_0080;
    /// <summary>
    /// Open options given to every NtFile and transaction open in this class.
    /// </summary>
    private const uint NoFollowFile = 0x0020_0040;
    /// <summary>
    /// Chunk size for Write's loop and CopyStaged's buffer; a 150 KiB text is written as 64 KiB, 64
    /// KiB and 22 KiB slices.
    /// </summary>
    private const int WriteChunkSize = 64 * 1024;
    private const uint ShareRead = 1;
    private const uint ShareAll = 7;
    private const uint OpenExisting = 1;
    private const uint CreateNew = 2;

    /// <summary>
    /// Returns null on success, or a warning string when a transactional replacement committed but
    /// its follow-up identity check failed; every other failure throws. directOutputStarted runs
    /// just before bytes go straight into the final destination, which happens only on the
    /// non-atomic paths, while beforeCommit and afterCommit run only around the transaction commit.
    /// </summary>
    internal static string? Save(
        string path,
        string text,
        Action directOutputStarted,
        CancellationToken ct,
        Action? afterCommit = null,
        Action? beforeCommit = null,
        bool includeBom = true,
        bool atomicOutput = false,
        bool allowReplace = true)
    {
        ct.ThrowIfCancellationRequested();
        // A caller that forbids replacement must also ask for atomic output, and this is checked
        // before any path work or file access.
        if (!allowReplace && !atomicOutput)
            throw new ArgumentException("A no-replace report must use atomic output.", nameof(atomicOutput));
        var contents = Encoding.UTF8.GetBytes(text);
        // Paths that are not ordinary local paths are accepted only as fully qualified UNC paths
        // containing no colon anywhere.
        var ordinaryPath = StoragePaths.IsOrdinaryLocalPath(path);
        var unc = PathUtil.IsUncPath(path) || path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase);
        if (!ordinaryPath && (!unc || !Path.IsPathFullyQualified(path) || path.Contains(':')))
            throw new IOException("Choose a normal file path for this report.");
        // Network destinations skip the NT-level inspection: atomic output stages a sibling and
        // moves it without overwrite, and the rest creates the file with FileMode.CreateNew, so an
        // existing file always fails here.
        if (unc || PathUtil.IsOnNetwork(path))
        {
            ct.ThrowIfCancellationRequested();
            if (atomicOutput)
            {
                if (File.Exists(path))
                    throw new IOException("Choose a new file name for this network report destination.");
                WriteNewAtomic(path, contents, ct, includeBom);
                return null;
            }
            using var creating = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            directOutputStarted();
            Write(creating.SafeFileHandle, contents, ct, includeBom);
            return null;
        }

        // Builds both path forms: for C:\r\a.txt, native becomes \\?\C:\r\a.txt and nativePath
        // \??\C:\r\a.txt. nativePath goes to NtFile, native to the transaction open.
        var native = path.StartsWith(@"\\?\", StringComparison.Ordinal)
            ? path : @"\\?\" + path;
        var nativePath = @"\??\" + native[4..];
        ct.ThrowIfCancellationRequested();
        // Non-atomic output tries an exclusive create with write access; atomic output only probes
        // for an existing file with inspect access and never writes through this handle.
        int status = NtFile.TryOpen(
            null,
            nativePath,
            atomicOutput ? InspectAccess : WriteAccess,
            atomicOutput ? ShareAll : 0,
            atomicOutput ? OpenExisting : CreateNew,
            NoFollowFile,
            out var created);
        // created is disposed on every path out of this block; only a successful exclusive create
        // is written straight away.
        using (created)
        {
            if (status >= 0 && !atomicOutput)
            {
                directOutputStarted();
                Write(created, contents, ct, includeBom);
                return null;
            }
        }
        // With atomic output this status leads to WriteNewAtomic, whose no-overwrite move fails if
        // a file has appeared at the name in the meantime.
        if (atomicOutput && status == unchecked((int)0xC000_0034))
        {
            WriteNewAtomic(path, contents, ct, includeBom);
            return null;
        }
        // An atomic probe that opened an existing file is mapped to the same status as a create
        // collision, so both modes continue below as a replacement of an existing file; any other
        // status throws.
        if (atomicOutput && status >= 0)
            status = unchecked((int)0xC000_0035);
        if (status != unchecked((int)0xC000_0035))
            throw NtFile.Error(status, "Create the report file");
        if (!allowReplace)
            throw new IOException("A file already occupies the selected report name. Choose a new name.");
        ct.ThrowIfCancellationRequested();
        // From here the destination exists. Its identity is captured once and compared against
        // every later handle, so a file swapped in between opens throws Changed.
        using var existing = NtFile.OpenOrThrow(null, nativePath, InspectAccess, ShareAll, OpenExisting,
            NoFollowFile, "Inspect the existing report destination");
        RequireClearFile(existing);
        var identity = ProtectedHexFile.Identity(existing);
        ct.ThrowIfCancellationRequested();
        // When CanEncrypt is true the method always returns or throws inside this block, so the
        // branches below run only when it is false.
        if (WindowsFileTransaction.CanEncrypt(existing))
        {
            using (var transaction = new WindowsFileTransaction("LanteZo metadata report replacement"))
            {
                // The destination is reopened through the transaction and rechecked before
                // writing; VerifyDestination afterwards confirms through a separate NtFile handle
                // that the name still resolves to the same file.
                using (var protectedOutput = transaction.OpenExisting(
                    native, WriteAccess, ShareRead, "Hold the existing report destination"))
                {
                    RequireClearFile(protectedOutput);
                    if (ProtectedHexFile.Identity(protectedOutput) != identity)
                        throw Changed();
                    Write(protectedOutput, contents, ct, includeBom);
                    ct.ThrowIfCancellationRequested();
                    VerifyDestination(nativePath, identity);
                }
                // beforeCommit is the last caller hook before the replacement is committed;
                // cancellation is honored up to Commit but not after it.
                beforeCommit?.Invoke();
                ct.ThrowIfCancellationRequested();
                transaction.Commit(
                    "Could not confirm the report replacement. Check the destination before retrying.");
                afterCommit?.Invoke();
                // After Commit the new contents are already in place, so a failed recheck of these
                // three exception types returns a warning instead of throwing; other exception
                // types still propagate.
                try
                {
                    VerifyDestination(nativePath, identity);
                    return null;
                }
                catch (Exception exception)
                    when (exception is IOException or UnauthorizedAccessException or Win32Exception)
                {
                    return "Windows committed the report replacement. LanteZo could not verify the destination. " +
                        "Check it before retrying.";
                }
            }
        }
        if (atomicOutput)
        {
            // Atomic replacement writes a dot-prefixed, GUID-named sibling in the same folder,
            // rechecks the destination, then moves the sibling over it with overwrite.
            var sibling = Path.Combine(Path.GetDirectoryName(path)!, $".lantezo-text-{Guid.NewGuid():N}.tmp");
            // siblingStarted is true only while a staging file exists that this method owns; it
            // turns false once the move succeeds, so the finally block deletes the sibling after
            // any failure in between.
            var siblingStarted = false;
            try
            {
                using (var staging = new FileStream(sibling, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    siblingStarted = true;
                    Write(staging.SafeFileHandle, contents, ct, includeBom);
                }
                ct.ThrowIfCancellationRequested();
                using (var protectedOutput = NtFile.OpenOrThrow(null, nativePath,
                    InspectAccess, ShareAll, OpenExisting, NoFollowFile,
                    "Recheck the report destination"))
                {
                    RequireClearFile(protectedOutput);
                    // The move is refused if the file was swapped or now reports CanEncrypt, since
                    // the latter case was meant for the transactional branch above.
                    if (ProtectedHexFile.Identity(protectedOutput) != identity ||
                        WindowsFileTransaction.CanEncrypt(protectedOutput))
                        throw Changed();
                }
                File.Move(sibling, path, true);
                siblingStarted = false;
            }
            finally
            {
                if (siblingStarted && File.Exists(sibling))
                    File.Delete(sibling);
            }
            return null;
        }
        // Non-atomic replacement overwrites in place after the same identity and CanEncrypt
        // recheck; Write sets the final length, so a longer old file is cut to the new size.
        using var output = NtFile.OpenOrThrow(null, nativePath, WriteAccess, ShareRead, OpenExisting,
            NoFollowFile, "Open the existing report destination for writing");
        RequireClearFile(output);
        if (ProtectedHexFile.Identity(output) != identity || WindowsFileTransaction.CanEncrypt(output))
            throw Changed();
        ct.ThrowIfCancellationRequested();
        directOutputStarted();
        Write(output, contents, ct, includeBom);
        return null;
    }

    /// <summary>
    /// Stages contents in a GUID-named sibling and moves it to path without overwrite; the sibling
    /// is deleted if writing, cancellation or the move fails.
    /// </summary>
    private static void WriteNewAtomic(string path, ReadOnlySpan<byte> contents, CancellationToken ct,
        bool includeBom)
    {
        var sibling = Path.Combine(Path.GetDirectoryName(path)!, $".lantezo-text-{Guid.NewGuid():N}.tmp");
        var siblingStarted = false;
        try
        {
            using (var staging = new FileStream(sibling, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                siblingStarted = true;
                Write(staging.SafeFileHandle, contents, ct, includeBom);
            }
            ct.ThrowIfCancellationRequested();
            File.Move(sibling, path, false);
            siblingStarted = false;
        }
        finally
        {
            if (siblingStarted && File.Exists(sibling))
                File.Delete(sibling);
        }
    }

    /// <summary>
    /// Publishes a fully written staged file at path. Absent local or network destinations get a
    /// no-overwrite move; existing local files are copied into inside a transaction when CanEncrypt
    /// allows, or otherwise replaced by an overwriting move after an identity recheck. Returns
    /// null, or a warning when a committed transaction cannot be verified.
    /// </summary>
    internal static string? PublishStaged(string path, string staged, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        path = Path.GetFullPath(path);
        staged = Path.GetFullPath(staged);
        // Both checks ignore case, so C:\R\a.txt and c:\r\A.TXT count as the same path and are
        // refused.
        if (!StringComparer.OrdinalIgnoreCase.Equals(Path.GetDirectoryName(path), Path.GetDirectoryName(staged)) ||
            StringComparer.OrdinalIgnoreCase.Equals(path, staged))
            throw new IOException("The report stage must be a separate file in the destination folder.");

        var ordinaryPath = StoragePaths.IsOrdinaryLocalPath(path);
        var unc = PathUtil.IsUncPath(path) || path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase);
        if (!ordinaryPath && (!unc || !Path.IsPathFullyQualified(path) || path.Contains(':')))
            throw new IOException("Choose a normal file path for this report.");
        if (unc || PathUtil.IsOnNetwork(path))
        {
            if (File.Exists(path))
                throw new IOException("Choose a new file name for this network report destination.");
            ct.ThrowIfCancellationRequested();
            File.Move(staged, path, false);
            return null;
        }

        var native = path.StartsWith(@"\\?\", StringComparison.Ordinal)
            ? path : @"\\?\" + path;
        var nativePath = @"\??\" + native[4..];
        // The probe separates an absent destination, which gets a direct move, from an existing
        // one; any other failing status throws.
        int status = NtFile.TryOpen(null, nativePath, InspectAccess, ShareAll,
            OpenExisting, NoFollowFile, out var probe);
        using (probe)
        {
            if (status == unchecked((int)0xC000_0034))
            {
                ct.ThrowIfCancellationRequested();
                File.Move(staged, path, false);
                return null;
            }
            if (status < 0)
                throw NtFile.Error(status, "Inspect the report destination");
        }
        using var existing = NtFile.OpenOrThrow(null, nativePath, InspectAccess, ShareAll,
            OpenExisting, NoFollowFile, "Inspect the existing report destination");
        RequireClearFile(existing);
        var identity = ProtectedHexFile.Identity(existing);
        ct.ThrowIfCancellationRequested();
        if (WindowsFileTransaction.CanEncrypt(existing))
        {
            using (var transaction = new WindowsFileTransaction("LanteZo operation report replacement"))
            {
                using (var protectedOutput = transaction.OpenExisting(
                    native, WriteAccess, ShareRead, "Hold the existing report destination"))
                {
                    RequireClearFile(protectedOutput);
                    if (ProtectedHexFile.Identity(protectedOutput) != identity)
                        throw Changed();
                    // In this branch the staged file is copied into the existing destination
                    // rather than moved, and this method leaves the staged file where it is.
                    CopyStaged(staged, protectedOutput, ct);
                    ct.ThrowIfCancellationRequested();
                    VerifyDestination(nativePath, identity);
                }
                ct.ThrowIfCancellationRequested();
                transaction.Commit(
                    "Could not confirm the report replacement. Check the destination before retrying.");
                try
                {
                    VerifyDestination(nativePath, identity);
                    return null;
                }
                catch (Exception exception)
                    when (exception is IOException or UnauthorizedAccessException or Win32Exception)
                {
                    return "Windows committed the report replacement. LanteZo could not verify the destination. " +
                        "Check it before retrying.";
                }
            }
        }
        using (var protectedOutput = NtFile.OpenOrThrow(null, nativePath, InspectAccess, ShareAll,
            OpenExisting, NoFollowFile, "Recheck the report destination"))
        {
            RequireClearFile(protectedOutput);
            if (ProtectedHexFile.Identity(protectedOutput) != identity ||
                WindowsFileTransaction.CanEncrypt(protectedOutput))
                throw Changed();
        }
        ct.ThrowIfCancellationRequested();
        File.Move(staged, path, true);
        return null;
    }

    /// <summary>
    /// Copies staged into output from offset 0 in WriteChunkSize reads, with the source opened
    /// FileShare.None so no other handle can open it during the copy. It then sets output's length
    /// to the bytes copied and flushes; a 0-byte stage leaves output empty.
    /// </summary>
    private static void CopyStaged(string staged, SafeFileHandle output, CancellationToken ct)
    {
        using var source = new FileStream(staged, FileMode.Open, FileAccess.Read, FileShare.None,
            WriteChunkSize, FileOptions.SequentialScan);
        var buffer = new byte[WriteChunkSize];
        long position = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var transferred = source.Read(buffer);
            if (transferred == 0)
                break;
            RandomAccess.Write(output, buffer.AsSpan(0, transferred), position);
            // checked turns a position overflow into an OverflowException instead of a wrapped
            // negative offset.
            position = checked(position + transferred);
        }
        ct.ThrowIfCancellationRequested();
        RandomAccess.SetLength(output, position);
        RandomAccess.FlushToDisk(output);
    }

    /// <summary>
    /// Reopens the name with inspect access; throws from RequireClearFile, or Changed when the name
    /// no longer resolves to the file with the captured identity.
    /// </summary>
    private static void VerifyDestination(string native, FileIdentity identity)
    {
        using var file = NtFile.OpenOrThrow(null, native, InspectAccess, ShareAll,
            OpenExisting, NoFollowFile, "Recheck the report destination");
        RequireClearFile(file);
        if (ProtectedHexFile.Identity(file) != identity)
            throw Changed();
    }

    /// <summary>
    /// Reads the basic attributes through the open handle: the first test gives the EFS message,
    /// the second rejects the flags the code treats as not ordinary.
    /// </summary>
    private static void RequireClearFile(SafeFileHandle file)
    {
        var attributes = NtFile.GetBasic(file).FileAttributes;
        if ((attributes & 0x4000) != 0)
            throw new IOException("Choose a different name. The existing file uses EFS protection.");
        if ((attributes & 0x410) != 0)
            throw new IOException("Choose an ordinary file for the report.");
    }

    private static IOException Changed() =>
        new("The report destination changed while it was being opened. Choose the file again.");

    /// <summary>
    /// Writes the optional UTF-8 preamble at offset 0 and the contents right after it with
    /// positioned writes, then sets the length to exactly preamble plus contents and flushes. For
    /// 10 content bytes with includeBom, the contents land at offsets 3 to 12 and the length
    /// becomes 13, dropping any longer old data.
    /// </summary>
    private static void Write(SafeFileHandle file, ReadOnlySpan<byte> contents,
        CancellationToken ct, bool includeBom)
    {
        ct.ThrowIfCancellationRequested();
        var preamble = includeBom ? Encoding.UTF8.Preamble : ReadOnlySpan<byte>.Empty;
        if (!preamble.IsEmpty)
            RandomAccess.Write(file, preamble, 0);
        for (int offset = 0; offset < contents.Length; offset += WriteChunkSize)
        {
            ct.ThrowIfCancellationRequested();
            var count = Math.Min(WriteChunkSize, contents.Length - offset);
            RandomAccess.Write(file, contents.Slice(offset, count), preamble.Length + offset);
        }
        ct.ThrowIfCancellationRequested();
        RandomAccess.SetLength(file, preamble.Length + contents.Length);
        RandomAccess.FlushToDisk(file);
    }
}
