using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Records;

/// <summary>
/// The navigable-target policy for details snapshots, and the resolution of explicit Unix navigation paths.
/// </summary>
/// <remarks>
/// A <b>Windows</b> cloud placeholder, the one reparse point recalled normally by an ordinary open, remains an ordinary
/// navigation target. Symbolic links, junctions, mount points and other reparse points are not, nor is a directory
/// whose reparse state could not be read.
/// </remarks>
public static class FileDetailsTargets
{
    /// <summary>
    /// Whether the item <paramref name="snapshot"/> describes is a navigable target — a directory or the cwd itself —
    /// as opposed to a file or a non-navigable entry. On Windows the entry must also be an ordinary one
    /// (<see cref="IsOrdinaryWindowsEntry"/>).
    /// </summary>
    public static bool IsOrdinaryNavigationTarget(FileDetailsSnapshot snapshot, bool windows) =>
        snapshot.Kind is FileObjectKind.Directory or FileObjectKind.Cwd &&
        (!windows || IsOrdinaryWindowsEntry(snapshot));

    /// <summary>An entry on Windows is an ordinary navigation target unless it is a reparse object whose open
    /// behavior LanteZo does not promise. Entries without a reparse point and cloud placeholders are ordinary;
    /// symbolic links, junctions, mount points, other reparse points and unknown reparse state are not.</summary>
    public static bool IsOrdinaryWindowsEntry(FileDetailsSnapshot snapshot) =>
        snapshot.ReparseTag.State == FactState.NotApplicable ||
        snapshot.ReparseTag is { State: FactState.Known, Value: var tag } &&
        LanteZo.Core.FileSystem.ReparsePresentation.IsCloudTag(tag);

    /// <summary>
    /// Calculates where the stored target of a link points, from the link's own path, without touching the
    /// file system. A relative target is taken from the link's folder; on Windows the NT prefix "\??\" of an
    /// absolute substitute name is dropped. False, with the reason, when the target is not known or does not
    /// make a path.
    /// </summary>
    public static bool TryResolve(FileDetailsSnapshot snapshot, bool windows, out string resolved, out string? problem)
    {
        resolved = string.Empty;
        if (snapshot.Target is not { State: FactState.Known, Value: { } target })
        {
            problem = "The stored target is not known.";
            return false;
        }
        var stored = target.SubstituteName.Length > 0 ? target.SubstituteName : target.PrintName;
        if (windows && stored.StartsWith(@"\??\", StringComparison.Ordinal))
            stored = stored.StartsWith(@"\??\UNC\", StringComparison.OrdinalIgnoreCase) ? @"\\" + stored[8..] : stored[4..];
        try
        {
            var folder = System.IO.Path.GetDirectoryName(snapshot.Path);
            var combined = target.Relative || !System.IO.Path.IsPathRooted(stored)
                ? System.IO.Path.Combine(folder ?? string.Empty, stored)
                : stored;
            if (!System.IO.Path.IsPathFullyQualified(combined))
            {
                problem = "The stored target does not make a full path.";
                return false;
            }
            resolved = System.IO.Path.GetFullPath(combined);
            problem = null;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            problem = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Resolves an absolute Unix navigation path. Trailing separators are dropped; for a final "." or "..", the
    /// whole path is canonicalized with <c>UnixFiles.RealPath</c>, otherwise only its containing directory is, and
    /// the final name is appended unresolved. Returns the resolved path and whether it names a directory target —
    /// a final "." or "..", or a path spelled with a trailing separator.
    /// <para>
    /// Throws <see cref="NotSupportedException"/> on Windows or for a relative path, and
    /// <see cref="DirectoryNotFoundException"/>, <see cref="UnauthorizedAccessException"/> or
    /// <see cref="IOException"/> when the container cannot be resolved — the caller turns that into an ordinary
    /// status message.</para>
    /// </summary>
    public static (string Path, bool IsDirectory) ResolveUnixNavigationPath(string path, CancellationToken ct)
    {
        // Windows paths and relative paths are both refused before any file-system call.
        if (OperatingSystem.IsWindows() || !path.StartsWith('/'))
            throw new NotSupportedException("This action needs an absolute Unix path.");
        ct.ThrowIfCancellationRequested();

        // Only the container is resolved, with the final name appended afterward, so a terminal symbolic link is
        // never resolved through to its target.
        var trimmed = path.TrimEnd('/');
        // An empty result means the path was only separators, which always names the root
        // directory.
        if (trimmed.Length == 0) return ("/", true); // "/" and "//" alike

        var slash = trimmed.LastIndexOf('/');
        var lastComponent = trimmed[(slash + 1)..];
        var isUp = lastComponent is "." or "..";
        // For "." or "..", the whole path is canonicalised. Otherwise only the parent is. For
        // example, "/a/link/" gives container "/a" and name "link", so the result is
        // RealPath("/a") + "/link", with IsDirectory true from the trailing separator. With slash
        // at 0, as in "/etc", the container is "/".
        var container = isUp ? trimmed : slash == 0 ? "/" : trimmed[..slash];
        var resolvedContainer = LanteZo.Core.FileSystem.UnixFiles.RealPath(container, out var error);
        ct.ThrowIfCancellationRequested();
        if (resolvedContainer is null)
        {
            // The codes are mapped to the exception types the messages describe. Every other code,
            // including an unreported one, becomes an IOException.
            Exception ex = error is 2 or 20
                ? new DirectoryNotFoundException("A component of the target folder does not exist or is not a directory.")
                : error is 1 or 13
                    ? new UnauthorizedAccessException("The target folder could not be reached with this access.")
                    : new IOException("The target folder could not be resolved.");
            throw ex;
        }
        // Only a final "." or "..", or a trailing separator in the original spelling, marks a
        // directory target. A plain final name is returned as not being one.
        return (isUp ? resolvedContainer : Path.Join(resolvedContainer, lastComponent), isUp || path.EndsWith('/'));
    }
}
