using System.Runtime.InteropServices;
using LanteZo.Platform.Windows.Elevation;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows.Shell;

/// <summary>How a held path treats links (reparse points) on its way.</summary>
public enum LeaseLinks
{
    /// <summary>No component may be a link, from the volume root down.</summary>
    Refuse,
    /// <summary>The given root is opened as the system resolves it; below it no component may be a link.</summary>
    BelowRoot,
}

/// <summary>
/// A local path held component by component: each folder is opened relative to the handle of the
/// one above it, never following a link, and every handle stays open until disposal. What is done
/// through <see cref="LastHandle"/> therefore reaches the object that was walked to, even if names
/// change meanwhile.
/// </summary>
public sealed class LocalIconFileLease : IDisposable
{
    private const uint ListDirectory = 0x1, Traverse = 0x20, ReadAttributes = 0x80, ReadControl = 0x20000,
        Synchronize = 0x00100000;
    private const uint DirectoryFile = 0x1, NonDirectoryFile = 0x40, OpenReparsePoint = 0x00200000;
    private const uint DirectoryAccess = ListDirectory | Traverse | ReadAttributes | Synchronize;
    private readonly List<SafeFileHandle> _chain;
    private bool _disposed;

    private LocalIconFileLease(List<SafeFileHandle> chain) => _chain = chain;

    /// <summary>The policy transfers use: the chosen root may itself be reached through a link.</summary>
    public static LeaseLinks ForTransfers => LeaseLinks.BelowRoot;

    /// <summary>The handle of the last component held.</summary>
    public SafeFileHandle LastHandle
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _chain[^1];
        }
    }

    /// <summary>
    /// Whether the held folder, or any folder above it on the held chain, has one of the given
    /// identities (as <see cref="ProtectedHexFile.Identity"/> spells them).
    /// </summary>
    public bool ContainsAnyIdentity(IReadOnlySet<string> identities, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        foreach (var handle in _chain)
        {
            ct.ThrowIfCancellationRequested();
            if (identities.Contains(ProtectedHexFile.Identity(handle).ToString())) return true;
        }
        return false;
    }

    /// <summary>Holds a regular file and every folder above it; null when a component is a link or cannot be held.</summary>
    public static LocalIconFileLease? TryOpen(string path, LeaseLinks links, string? root = null) =>
        Walk(path, links, root, directory: false, inheritable: false, ReadAttributes | Synchronize | ReadControl);

    /// <summary>Holds a folder and every folder above it; null when a component is a link or cannot be held.</summary>
    public static LocalIconFileLease? TryOpenDirectory(string path, LeaseLinks links, bool inheritable, string? root = null) =>
        Walk(path, links, root, directory: true, inheritable, DirectoryAccess);

    /// <summary>A folder held with no link anywhere on its path.</summary>
    public static LocalIconFileLease? TryOpenPlainDirectory(string? path) =>
        path is null ? null : TryOpenDirectory(path, LeaseLinks.Refuse, false);

    /// <summary>A folder held with no link on its path, its own handle also allowed to read its security.</summary>
    public static LocalIconFileLease? TryOpenDirectoryWithSecurity(string path) =>
        Walk(path, LeaseLinks.Refuse, null, directory: true, inheritable: false, DirectoryAccess | ReadControl);

    /// <summary>
    /// Holds folders below an already held one, one leaf at a time. <paramref name="verify"/> sees
    /// each hop while the folder above it is still held; a hop that is a link or fails the check
    /// throws.
    /// </summary>
    public static LocalIconFileLease Below(SafeFileHandle parent, IReadOnlyList<string> leaves,
        Action<int, SafeFileHandle> verify)
    {
        ArgumentNullException.ThrowIfNull(parent);
        ArgumentNullException.ThrowIfNull(leaves);
        ArgumentNullException.ThrowIfNull(verify);
        var chain = new List<SafeFileHandle>(leaves.Count);
        try
        {
            var current = parent;
            for (var i = 0; i < leaves.Count; i++)
            {
                var next = NtFile.OpenOrThrow(current, leaves[i], DirectoryAccess, NtFile.FILE_SHARE_ALL, NtFile.FILE_OPEN,
                    DirectoryFile | OpenReparsePoint, "Hold a folder below the held folder");
                chain.Add(next);
                if (NtFile.IsReparsePoint(NtFile.GetBasic(next).FileAttributes))
                    throw new IOException("A folder below the held folder is a link; it is not followed.");
                verify(i, next);
                current = next;
            }
            if (chain.Count == 0) throw new ArgumentException("At least one folder is required.", nameof(leaves));
            return new LocalIconFileLease(chain);
        }
        catch
        {
            foreach (var handle in chain) handle.Dispose();
            throw;
        }
    }

    private static LocalIconFileLease? Walk(string path, LeaseLinks links, string? root, bool directory,
        bool inheritable, uint lastAccess)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path)) return null;
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // The walk starts at the volume root, or at the given root when links above it are allowed.
        var start = Path.GetPathRoot(full)!;
        if (links == LeaseLinks.BelowRoot && root is { Length: > 0 })
        {
            var trusted = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            if (string.Equals(full, trusted, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(trusted + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                start = trusted;
        }
        var names = full.Length > start.Length
            ? full[start.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
            : [];
        if (!directory && names.Length == 0) return null;
        var chain = new List<SafeFileHandle>(names.Length + 1);
        try
        {
            var status = NtFile.TryOpen(null, start, names.Length == 0 ? lastAccess : DirectoryAccess,
                NtFile.FILE_SHARE_ALL, NtFile.FILE_OPEN, DirectoryFile, out var first);
            if (status < 0) { first.Dispose(); return Fail(chain); }
            chain.Add(first);
            // The start itself is refused as a link only when it is not a root chosen by the caller.
            if (start.Length > Path.GetPathRoot(full)!.Length && links == LeaseLinks.Refuse
                && NtFile.IsReparsePoint(NtFile.GetBasic(first).FileAttributes))
                return Fail(chain);
            for (var i = 0; i < names.Length; i++)
            {
                var last = i == names.Length - 1;
                var access = last ? lastAccess : DirectoryAccess;
                var options = OpenReparsePoint | (last && !directory ? NonDirectoryFile : DirectoryFile);
                status = NtFile.TryOpen(chain[^1], names[i], access, NtFile.FILE_SHARE_ALL, NtFile.FILE_OPEN, options,
                    out var next, singleComponent: true);
                if (status < 0) { next.Dispose(); return Fail(chain); }
                chain.Add(next);
                if (NtFile.IsReparsePoint(NtFile.GetBasic(next).FileAttributes)) return Fail(chain);
            }
            if (inheritable && !SetHandleInformation(chain[^1], 1 /* HANDLE_FLAG_INHERIT */, 1))
                return Fail(chain);
            return new LocalIconFileLease(chain);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Fail(chain);
        }
    }

    private static LocalIconFileLease? Fail(List<SafeFileHandle> chain)
    {
        foreach (var handle in chain) handle.Dispose();
        return null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The deepest handle goes first, the volume root last.
        for (var i = _chain.Count - 1; i >= 0; i--) _chain[i].Dispose();
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetHandleInformation(SafeFileHandle handle, uint mask, uint flags);
}
