using LanteZo.Core.Edit;
using LanteZo.Platform.Windows.Elevation;
using Microsoft.Win32.SafeHandles;
using System.Buffers;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Principal;

namespace LanteZo.Platform.Windows.Archives;

// One directory at a time: every child is reached from the directory handle
// already held, by name. A child another program holds, that is a link, or
// that is not what was re-read makes the whole folder kept and named. Probe
// opens and reads exactly the same objects and removes none.
internal static class WindowsLegacyEditRemoval
{
    /// <summary>
    /// NTSTATUS codes are compared as signed ints: warning and error codes have the top bit set, so
    /// they are negative.
    /// </summary>
    private const int SharingViolation = -1073741757; // 0xC0000043
    private const int ObjectNameNotFound = -1073741772; // 0xC0000034
    private const int ObjectPathNotFound = -1073741766; // 0xC000003A

    private const uint GenericRead = 0x80000000u;
    private const uint Synchronize = 0x00100000u;
    private const uint ReadControl = 0x00020000u;
    private const uint Delete = 0x00010000u;
    private const uint ShareRead = 0x1u;
    private const uint ShareWrite = 0x2u;
    private const uint FileOpen = 0x1u;
    private const uint DirectoryFile = 0x1u;
    private const uint NonDirectoryFile = 0x40u;
    private const uint OpenReparsePoint = 0x200000u;

    internal static string? Remove(EditLegacyRemoval request, bool probe, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only Win32Exception turns into a kept-folder message; cancellation and enumeration
        // errors still propagate, and neither path removes anything further.
        try { return RemoveCore(request, probe, ct); }
        catch (Win32Exception failure) { return Kept(Path.Combine(request.Root, request.SessionId), failure.Message); }
    }

    private static string? RemoveCore(EditLegacyRemoval request, bool probe, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var link = request.Link;
        // Used only to name the folder in messages; every open goes through held handles, never
        // this path.
        var folder = Path.Combine(request.Root, request.SessionId);
        using var root = WindowsArchiveDirectory.OpenLegacyReadOnly(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(request.Root)));
        lock (root.Gate)
        {
            var rootIdentity = root.Identity;
            // If the identity recorded at admission differs, another directory now sits at the
            // root path, and nothing beneath it is touched.
            if (rootIdentity.ToString() != link.RootIdentity)
                return Kept(folder, "the old edit root was replaced");
            var status = OpenHeld(root.Handle, request.SessionId, directory: true, out var session);
            // A session folder that no longer exists counts as already removed (null); any other
            // failure keeps it.
            if (status.HasValue)
                return status is ObjectNameNotFound or ObjectPathNotFound ? null
                    : Kept(folder, Describe(status.Value, "the old edit folder"));
            using (session)
            {
                if (Identity(session) != link.SessionIdentity)
                    return Kept(folder, "another folder now has the old edit's name");
                status = OpenHeld(session, "files", directory: true, out var filesHandle);
                // A missing working folder is allowed, but only a not-found status is; any other
                // failure keeps the whole folder.
                if (status is not (null or ObjectNameNotFound or ObjectPathNotFound))
                    return Kept(folder, Describe(status.Value, "the old working folder"));
                if (!status.HasValue)
                {
                    using (filesHandle)
                    {
                        if (Identity(filesHandle) != link.FilesIdentity)
                            return Kept(folder, "the old working folder was replaced");
                        var files = Names(filesHandle, ct);
                        // At most the one expected working leaf may be present, compared
                        // case-insensitively: "Report.TXT" passes for a WorkingLeaf of
                        // "report.txt", while any second name keeps the folder.
                        if (files.Count > 1 || (files.Count == 1 &&
                            !string.Equals(files[0], request.WorkingLeaf, StringComparison.OrdinalIgnoreCase)))
                            return Kept(folder, "the old working folder holds other files");
                        if (files.Count == 1)
                        {
                            status = OpenHeld(
                                filesHandle, request.WorkingLeaf, directory: false, out var working);
                            if (status.HasValue)
                                return Kept(folder, Describe(status.Value, "the old working copy"));
                            using (working)
                            {
                                var held = Review(working, link.WorkingIdentity,
                                    link.WorkingLength, link.WorkingSha256, ct);
                                if (held != null)
                                    return Kept(folder,
                                        "the old working copy " + held + "; it is kept so no change is lost");
                                // Probe runs every open and review above but deletes nothing, so
                                // it reports the same keep reasons a removal would.
                                if (!probe)
                                {
                                    var deleted = DeleteHeld(working);
                                    if (deleted != null)
                                        return Kept(folder, "the old working copy could not be removed: " + deleted);
                                }
                            }
                        }
                        // Children go before parents: a directory can only be deleted once empty,
                        // so the working copy goes first, then its folder, the record, and the
                        // session folder last.
                        if (!probe)
                        {
                            ct.ThrowIfCancellationRequested();
                            // Re-read from the held directory immediately before
                            // it is deleted: the first listing fed the review, and
                            // a name appearing between them must be seen, not
                            // swept away unexamined.
                            if (Names(filesHandle, ct).Count != 0)
                                return Kept(folder, "the old working folder holds other files");
                            var deleted = DeleteHeld(filesHandle);
                            if (deleted != null)
                            {
                                return Kept(
                                    folder, "the old working folder could not be removed: " + deleted);
                            }
                        }
                    }
                }

                status = OpenHeld(session, "session.json", directory: false, out var record);
                if (status is not (null or ObjectNameNotFound or ObjectPathNotFound))
                    return Kept(folder, Describe(status.Value, "the old edit record"));
                if (!status.HasValue)
                {
                    using (record)
                    {
                        // No length was recorded for the record, so only its identity, link state
                        // and SHA-256 are compared.
                        var held = Review(record, link.RecordIdentity, null, link.RecordSha256, ct);
                        if (held != null)
                            return Kept(folder, "the old edit record " + held);
                        if (!probe)
                        {
                            var deleted = DeleteHeld(record);
                            if (deleted != null)
                                return Kept(folder, "the old edit record could not be removed: " + deleted);
                        }
                    }
                }

                // In probe mode nothing was deleted, so "files" and "session.json" are expected to
                // remain and only other names keep the folder.
                var remaining = Names(session, ct);
                if (probe
                    ? remaining.Any(name => !name.Equals("files", StringComparison.OrdinalIgnoreCase)
                        && !name.Equals("session.json", StringComparison.OrdinalIgnoreCase))
                    : remaining.Count != 0)
                    return Kept(folder, "the old edit folder holds other files");
                if (probe) return null;
                ct.ThrowIfCancellationRequested();
                var removed = DeleteHeld(session);
                return removed == null ? null
                    : Kept(folder, "the empty old edit folder could not be removed: " + removed);
            }
        }
    }

    // Every open here is relative to a held handle, by one path component,
    // shares no delete with anyone and no write with a file, and opens a link
    // itself rather than its target: another program's claim, a missing object
    // and any other status are all seen as what they are.
    private static int? OpenHeld(
        SafeFileHandle parent, string name, bool directory, out SafeFileHandle handle)
    {
        // Delete access is requested even during a probe, so a probe meets the same sharing
        // conflicts a real removal would; FileOpen opens only existing objects, and the
        // directory/non-directory flag makes an object of the wrong kind fail to open.
        var status = NtFile.TryOpen(parent, name,
            GenericRead | Synchronize | ReadControl | Delete,
            directory ? ShareRead | ShareWrite : ShareRead,
            FileOpen,
            (directory ? DirectoryFile : NonDirectoryFile) | OpenReparsePoint,
            out handle);
        // Any negative status, warning or error, is treated as not opened, and the status code is
        // returned for the message.
        return status < 0 ? status : null;
    }

    private static string Describe(int status, string what) => status == SharingViolation
        ? "another program has " + what + " open; close it, then retire the folder again"
        : what + " could not be opened (NTSTATUS 0x"
            + status.ToString("X8", CultureInfo.InvariantCulture) + ")";
    // Only the identity of the handle actually held, never a path re-resolved
    // from whatever the name points at.
    private static string Identity(SafeFileHandle handle) => ProtectedHexFile.Identity(handle).ToString();

    // Enumeration errors propagate rather than being mistaken for an empty
    // folder, so a cleanup or probe keeps the folder instead of removing it.
    private static List<string> Names(SafeFileHandle directory, CancellationToken ct) =>
        NtFile.List(
            directory, 64, ct).Select(entry => entry.Item1).ToList();

    private static string? Review(
        SafeFileHandle file, string identity, long? length, string sha256, CancellationToken ct)
    {
        if (Identity(file) != identity) return "was replaced";
        // A file with another link or one that is no longer regular is
        // reported before any byte is hashed.
        try { WindowsArchiveNative.Regular(file, 1024L * 1024 * 1024, requireSingleLink: true, mayRename: false); }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        { return "has another link or is no longer a regular file"; }
        var first = RandomAccess.GetLength(file);
        // && binds tighter than ||: the length is compared only when one was recorded, while the 1
        // GiB cap always applies.
        if (length != null && first != length || first > 1024L * 1024 * 1024)
            return "changed after it was copied";
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Reads go in chunks of at most 1 MiB: a 2.5 MiB file takes reads of 1, 1 and 0.5 MiB. The
        // buffer is zeroed afterwards so the file's bytes do not linger.
        var buffer = new byte[1024 * 1024];
        try
        {
            for (var offset = 0L; offset < first;)
            {
                ct.ThrowIfCancellationRequested();
                var read = RandomAccess.Read(file,
                    buffer.AsSpan(0, (int)Math.Min(buffer.Length, first - offset)), offset);
                // A file that ends before its length was read has changed.
                if (read <= 0) return "changed after it was copied";
                hash.AppendData(buffer, 0, read);
                offset += read;
            }
            // The length is read again after hashing, so a file that grew while it was read is
            // reported even when its first bytes still hash correctly.
            return RandomAccess.GetLength(file) == first
                && Convert.ToHexString(hash.GetHashAndReset()) == sha256 ? null : "changed after it was copied";
        }
        finally { CryptographicOperations.ZeroMemory(buffer); }
    }

    private static string? DeleteHeld(SafeFileHandle handle)
    {
        try { WindowsArchiveNative.DeleteExact(handle); return null; }
        catch (Win32Exception failure) { return failure.Message; }
    }

    /// <summary>
    /// WithoutFinalPeriod keeps the message from ending in "..": a reason ending with "removed."
    /// gives "...: removed."
    /// </summary>
    internal static string Kept(string folder, string why) =>
        "The old edit folder was kept at " + folder + ": "
        + Core.Jobs.ErrorText.WithoutFinalPeriod(why) + ".";
}
