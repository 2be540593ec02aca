using System;
using System.IO;
using System.Threading;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.Transfers;

/// <summary>
/// How the single-source destination text contributes to the local copies.
/// </summary>
public enum LocalCopyDestinationMode
{
    /// <summary>Decided from the entered path and the existing file system.</summary>
    Automatic,

    /// <summary>The entered path is the final path of the one source.</summary>
    ExactName,

    /// <summary>The entered path is a destination folder; source names are appended.</summary>
    IntoFolder,

    /// <summary>The name the review gives <see cref="ExactName"/>: the entered path's parent and its name.</summary>
    ParentAndName = ExactName,

    /// <summary>The name the review gives <see cref="IntoFolder"/>.</summary>
    FolderIntoDestination = IntoFolder
}

/// <summary>Validated, already-resolved destination intent handed to a copy start.</summary>
internal sealed record LocalCopyDestination(Location Location, string? NewName,
                                            DestinationPathReview Evidence)
{
    internal string PathFor(ItemRef item, bool flatten)
    {
        // With flatten or no relative folder, every item lands directly in Location.Path. NewName
        // overrides the item's own name.
        string folder = flatten || string.IsNullOrEmpty(item.RelativeFolder)
            ? Location.Path
            : RelativeFolders.Resolve(Location.Path, item.RelativeFolder);
        return Path.Join(folder, NewName ?? item.Name);
    }

    internal static (string Path, bool EndsInSeparator) Parse(Location source, LocalCopyInput input,
                                                              Location? suggestion)
    {
        // Suggestions remain file-system destinations.
        if (input.UsePanelSuggestion && suggestion is not { IsFileSystem: true }) throw new IOException(
            "The target panel no longer supplies a local folder.");
        // The panel suggestion wins over typed text. The check above guarantees a file-system
        // suggestion here.
        string fullPath = input.UsePanelSuggestion ? suggestion!.Path
            : input.ExpandPath ? PathUtil.ExpandUserInput(input.DestinationText)
            : input.DestinationText;
        if (fullPath.Length == 0) throw new IOException("Enter a destination path.");
        // Only a file-system destination is meaningful for a virtual source without a base path.
        if (!source.IsFileSystem && !Path.IsPathFullyQualified(fullPath))
            throw new IOException("A collection has no filesystem base folder. Enter an absolute destination path.");
        // Relative text resolves against a file-system source folder. With source /home/a,
        // "backup/" becomes /home/a/backup. The trailing separator is trimmed here, so the
        // returned flag is read from fullPath instead.
        string path = Path.TrimEndingDirectorySeparator(source.IsFileSystem
            ? Path.GetFullPath(fullPath, source.Path) : Path.GetFullPath(fullPath));
        if (OperatingSystem.IsWindows())
        {
            // Reject a UNC server root and Windows device prefixes.
            if (PathUtil.IsUncServerRoot(path)
                || path.StartsWith(@"\\?\", StringComparison.Ordinal)
                || path.StartsWith(@"\\.\", StringComparison.Ordinal))
                throw new IOException("Choose a local folder or a share path without a Windows device prefix.");
        }
        // Names below root are validated here.  The root itself is not a name and may contain
        // a drive colon, while an intentional colon in a file-name component remains invalid.
        string root = Path.GetPathRoot(path)!;
        // Empty entries are dropped, so doubled separators do not fail name validation.
        foreach (string component in path[root.Length..].Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries))
        {
            string? invalid = PathUtil.ValidateNewName(component);
            if (invalid is not null) throw new IOException(invalid);
        }
        // No file-system probes happen here; Resolve classifies the path.
        return (path, input.UsePanelSuggestion || Path.EndsInDirectorySeparator(fullPath));
    }

    /// <summary>
    /// Resolves the exact-name/folder-placement axis from fresh file-system evidence and
    /// captures the destination's path evidence.
    /// </summary>
    internal static LocalCopyDestination Resolve(string path, bool endsInSeparator,
                                                 LocalCopyDestinationMode mode, int count,
                                                 IFileSystemOperations files, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        FileSystemItemInfo? destination = files.TryGetInfo(path);
        // For a root path there is no parent, so parentIsDirectory is false.
        string? parentPath = Path.GetDirectoryName(path);
        bool parentIsDirectory = parentPath is not null && files.TryGetInfo(parentPath) is { IsDirectory: true };
        if (mode == LocalCopyDestinationMode.Automatic)
        {
            // Multiple sources, a trailing separator, an existing folder or a missing parent mean
            // IntoFolder. An existing non-folder means ExactName. A new path under an existing
            // folder is ambiguous.
            if (endsInSeparator || destination?.IsDirectory == true || count != 1 || !parentIsDirectory)
                mode = LocalCopyDestinationMode.IntoFolder;
            else if (destination is not null) mode = LocalCopyDestinationMode.ExactName;
            else throw new IOException("Choose Into folder or Use exact name for this new path.");
        }
        if (mode == LocalCopyDestinationMode.ExactName)
        {
            if (count != 1 || endsInSeparator || !parentIsDirectory)
                throw new IOException("Use exact name needs one source, a name without a " +
                                      "trailing separator and an existing parent folder.");
            // The parent folder becomes the location and the last component becomes the new name.
            return new(Location.FileSystem(parentPath!), Path.GetFileName(path),
                       DestinationPathReview.Capture(parentPath!, files, cancellation.ThrowIfCancellationRequested));
        }
        if (destination is { IsDirectory: false }) throw new IOException("An existing file blocks the destination folder.");
        // A missing folder is approved user intent.
        return new(Location.FileSystem(path), null,
                   DestinationPathReview.Capture(path, files, cancellation.ThrowIfCancellationRequested));
    }

    /// <summary>Rejects a folder's destination-inside-source mapping using opened path identities.</summary>
    internal static void CheckMapping(string source, string destination,
                                      SourcePathReview evidence,
                                      DestinationPathReview target, IFileSystemOperations files)
    {
        string? sourceFinalPath = evidence.FinalPath;
        // The destination is re-expressed under the final path of its existing ancestor, so it is
        // compared against the source's final path. With ancestor /a, final path /real/a and
        // destination /a/x, the mapped path is /real/a/x.
        string? mapped = target.FinalPath is { } finalTarget
            ? Path.GetFullPath(Path.Join(finalTarget, Path.GetRelativePath(
                target.ExistingAncestor, destination))) : null;
        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // The appended separator keeps /data/foobar from counting as inside /data/foo.
        string sourceBoundary = Path.EndsInDirectorySeparator(sourceFinalPath ?? source)
            ? sourceFinalPath ?? source : $"{sourceFinalPath ?? source}{Path.DirectorySeparatorChar}";
        // The destination is refused when it is the same path, inside a source folder, or shares
        // the source's file identity.
        if (string.Equals(sourceFinalPath ?? source, mapped ?? destination, comparison)
            || (evidence.Info.IsDirectory && (mapped ?? destination).StartsWith(sourceBoundary, comparison))
            || (evidence.Identity is not null && evidence.Identity == files.GetFileIdentity(destination)))
            throw new IOException("The destination is the source itself or inside it. Choose a different destination.");
    }
}
