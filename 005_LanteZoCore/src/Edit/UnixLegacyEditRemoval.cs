/*
 * Removes an old edit folder on Unix only while each part still matches the identities, length and
 * SHA-256 recorded when it was adopted. Remove goes from the pinned root to the session folder,
 * its "files" folder, the working copy and session.json, opening each child through its parent's
 * handle, and ends with the session folder itself. RemoveFile holds a lease while Review hashes
 * the file through that handle, then hands the leaf to UnixExactRemoval.Unlink. In probe mode the
 * same checks run but nothing is removed. Any non-null result is a message naming where the folder
 * was kept and why.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using LanteZo.Core.Archives;
using LanteZo.Core.Archives.Unix;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Edit;

// The folder is removed under the name it was adopted under only when nothing else under it
// was seen at that moment.
internal sealed record EditLegacyRemoval(
    string Root,
    string SessionId,
    string WorkingLeaf,
    EditLegacyAdoption Link);

internal static class UnixLegacyEditRemoval
{
    /// <summary>
    /// A null result means the folder was already absent, was removed, or (in probe mode) passed
    /// every check for removal.
    /// </summary>
    internal static string? Remove(EditLegacyRemoval request, bool probe, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        ct.ThrowIfCancellationRequested();
        if (OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Unix legacy retirement needs a Unix system.");
        }
        var link = request.Link;
        // This user id is the owner every folder and file below must have.
        var user = UnixArchiveNative.RequireOrdinaryIdentity();
        var kept = Path.Combine(request.Root, request.SessionId);
        // Later opens go through this handle, so a swap of the path above the root cannot redirect
        // them.
        using var root = UnixArchiveNative.PinDirectory(Path.TrimEndingDirectorySeparator(Path.GetFullPath(request.Root)));
        if (Identity(root) != link.RootIdentity)
        {
            return Kept(kept, "the old edit root was replaced");
        }
        using var session = UnixExactRemoval.TryOpen(root, request.SessionId, true);
        if (session is null)
        {
            // A missing session folder counts as already removed.
            return null;
        }
        if (Identity(session) != link.SessionIdentity)
        {
            return Kept(kept, "another folder now has the old edit's name");
        }
        try
        {
            UnixArchiveNative.RequireEditDirectory(session, user);
        }
        catch (ArchiveWriteException)
        {
            return Kept(kept, "the old edit folder is not private to you");
        }
        using var files = UnixExactRemoval.TryOpen(session, "files", true);
        if (files is not null)
        {
            if (Identity(files) != link.FilesIdentity || UnixFiles.Stat(files) is not { IsDirectory: true } filesFacts || filesFacts.Owner != user)
            {
                return Kept(kept, "the old working folder was replaced");
            }
            var leaves = Names(files, ct);
            // The working folder may hold only the expected working leaf; if it is empty, there is
            // nothing to remove and the steps go on.
            if (leaves.Count > 1 || (leaves.Count == 1 && leaves[0] != request.WorkingLeaf))
            {
                return Kept(kept, "the old working folder holds other files");
            }
            if (leaves.Count == 1 &&
                RemoveFile(files, request.WorkingLeaf, user, link.WorkingIdentity, link.WorkingLength, link.WorkingSha256,
                    "the old working copy", probe, ct) is { } check)
            {
                return Kept(kept, check);
            }
            // In probe mode the working file is still present, so the folder is not removed here;
            // the check at the end allows for this.
            if (!probe)
            {
                ct.ThrowIfCancellationRequested();
                // The folder is listed again after the unlink, because entries may have been added
                // since the first listing.
                if (Names(files, ct).Count != 0)
                {
                    return Kept(kept, "the old working folder holds other files");
                }
                if (UnixExactRemoval.RemoveFolder(session, "files", link.FilesIdentity, "the old working folder") is { } clear)
                {
                    return Kept(kept, clear);
                }
            }
        }
        if (RemoveFile(session, "session.json", user, link.RecordIdentity, null, link.RecordSha256,
            "the old edit record", probe, ct) is { } removal)
        {
            return Kept(kept, removal);
        }
        var rest = Names(session, ct);
        // Example: in probe mode, a listing of "files" and "session.json" passes; a real run needs
        // an empty listing, because both were removed above.
        if (probe ? rest.Any(name => name != "files" && name != "session.json") : rest.Count != 0)
        {
            return Kept(kept, "the old edit folder holds other files");
        }
        try
        {
            UnixArchiveNative.RequireCreationDirectory(root, user);
        }
        catch (ArchiveWriteException)
        {
            return Kept(kept, "the folder that holds it can be changed by other users, so its name cannot be bound for removal");
        }
        if (probe)
        {
            return null;
        }
        // Probe mode returned just above, so only a real run reaches the removal of the empty
        // session folder.
        ct.ThrowIfCancellationRequested();
        return UnixExactRemoval.RemoveFolder(root, request.SessionId, link.SessionIdentity, "the empty old edit folder") is { } folder
            ? Kept(kept, folder)
            : null;
    }

    /// <summary>
    /// The lease is taken before Review reads the file and is given back in the finally block,
    /// whether the file is reviewed, unlinked or kept.
    /// </summary>
    private static string? RemoveFile(SafeFileHandle directory, string name, uint user, string identity, long? length, string? sha256, string what,
        bool probe, CancellationToken ct)
    {
        using var file = UnixExactRemoval.TryOpen(directory, name, false);
        if (file is null)
        {
            return null;
        }
        if (UnixExactRemoval.TakeLease(file, what) is { } lease)
        {
            return lease;
        }
        try
        {
            var check = Review(file, user, identity, length, sha256, ct);
            if (check is not null)
            {
                // Only the working copy has an expected length, so only its message adds the note
                // about lost changes.
                return $"{what} {check}" + (length.HasValue ? "; it is kept so no change is lost" : "");
            }
            return probe ? null : UnixExactRemoval.Unlink(directory, name, file, identity, what, ct);
        }
        finally
        {
            UnixExactRemoval.ReleaseLease(file);
        }
    }

    /// <summary>
    /// Checks run in order: type, owner and identity, then link count, then length, then content
    /// hash; the first failure gives the message.
    /// </summary>
    private static string? Review(SafeFileHandle file, uint user, string identity, long? length, string? sha256, CancellationToken ct)
    {
        var facts = ArchiveUnixOuterMetadata.Capture(file, ct).Native;
        if (UnixFiles.Stat(file) is not { IsRegular: true } now || now.Owner != user || now.Identity.ToString() != identity)
        {
            return "was replaced";
        }
        if (facts.LinkCount != 1)
        {
            return "has another link";
        }
        var actual = RandomAccess.GetLength(file);
        // Files over 1 GiB are refused whatever length was expected.
        if ((length is { } expected && actual != expected) || actual > 1024L * 1024 * 1024)
        {
            return "changed after it was copied";
        }
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        try
        {
            long offset = 0;
            while (offset < actual)
            {
                ct.ThrowIfCancellationRequested();
                // Each read takes at most the buffer or the remaining bytes; for 2.5 MiB that is 1
                // MiB, 1 MiB, then 0.5 MiB.
                var read = RandomAccess.Read(file, buffer.AsSpan(0, (int)Math.Min(buffer.Length, actual - offset)), offset);
                // A file cut short while being read gives a read of zero and is treated as
                // changed.
                if (read <= 0)
                {
                    return "changed after it was copied";
                }
                hash.AppendData(buffer, 0, read);
                offset += read;
            }
            // The length is read again to catch growth during hashing; a null sha256 never
            // matches, and the comparison is ordinal against uppercase hex.
            return RandomAccess.GetLength(file) == actual && Convert.ToHexString(hash.GetHashAndReset()) == sha256 ? null : "changed after it was copied";
        }
        finally
        {
            // The buffer held file contents, so it is cleared before it is dropped.
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    private static List<string> Names(SafeFileHandle directory, CancellationToken ct)
    {
        var names = new List<string>();
        UnixArchiveNative.EnumerateSelection(directory, entry =>
        {
            // Up to 64 names are collected; a 65th entry throws instead of returning a longer
            // list.
            if (names.Count >= 64)
            {
                throw new IOException("The old edit folder holds too many entries.");
            }
            names.Add(entry.Leaf);
        }, ct);
        return names;
    }

    /// <summary>
    /// A handle whose stat gives nothing throws rather than yielding an identity that could compare
    /// as different.
    /// </summary>
    private static string Identity(SafeFileHandle handle) => (UnixFiles.Stat(handle)?.Identity ?? throw new IOException("An old edit object is unavailable.")).ToString();

    private static string Kept(string folder, string why) => $"The old edit folder was kept at {folder}: {why}.";
}
