/*
 * Shared helpers for the session: deleting the scratch archive spool, deciding whether a location
 * may be browsed, and rendering locations and names as display text. LocationRefusal returns null
 * to admit a location and a user-facing reason otherwise, using OuterPath and InArchiveLocation.
 * ShownLocationPath chooses a rendering by scheme and leaves escaping to TerminalText.
 */
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Recovery;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>Everything archive-shaped this cat unpacked.</summary>
    private string ArchiveSpool => Path.Join(_paths.Scratch, "archives");

    private void RemoveArchiveSpool()
    {
        // A failing or locked tree simply survives.
        try
        {
            // The tree is deleted only when TerminalLocalFacts reports an ordinary directory; IO
            // and access errors are swallowed.
            if (TerminalLocalFacts.IsOrdinaryDirectory(ArchiveSpool))
            {
                Directory.Delete(ArchiveSpool, recursive: true);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Returns the path of the first file-system level walking outward, so a member of an archive
    /// stored in a folder yields that archive file's path; null when no level is in the file
    /// system.
    /// </summary>
    private static string? OuterPath(Location location)
    {
        for (var current = location; current is not null; current = current.Container)
        {
            if (current.IsFileSystem)
            {
                return current.Path;
            }
        }
        return null;
    }

    private string? LocationRefusal(Location location) => LocationRefusal(location, shown: false);

    private string? LocationRefusalShown(Location location) => LocationRefusal(location, shown: true);

    /// <summary>
    /// Null means the location may be browsed. Remote-owned locations and result panels always pass. Registry needs
    /// Windows, and "mtp" needs a registered provider.
    /// </summary>
    private string? LocationRefusal(Location location, bool shown)
    {
        if (_remote?.Owns(location) == true || LanteZo.Core.Search.ResultSetProvider.IsResultSet(location)) return null;
        if (location.Scheme != "reg")
        {
            if (location.Scheme != "mtp")
            {
                if (location.Scheme != "recovery")
                {
                    if (location.IsFileSystem || InArchiveLocation(location))
                    {
                        var outer = OuterPath(location);
                        return outer is null
                            ? "This location has no registered provider."
                            : "This terminal build is local-only · this copy stays on this machine";
                    }
                    return "This location has no registered provider.";
                }
                if (RecoveryProvider.IsDevice(location))
                {
                    return AdmittedDeviceLocation(location) ? null
                        : "A live disk is scanned only after R on its device in /dev and its review; open a disk image here.";
                }
                // A non-device recovery location is refused with the no-image message unless it
                // sits directly in a file-system container.
                var container = location.Container;
                if (container is null || !container.IsFileSystem)
                {
                    return "This deleted-item location has no image file.";
                }
                var outerPath = OuterPath(location);
                return outerPath is null
                    ? "This deleted-item location has no image file."
                    : "This terminal build is local-only · this copy stays on this machine";
            }
            return _providers.IsRegistered("mtp")
                ? null
                : "Phones and cameras require Windows.";
        }
        return System.OperatingSystem.IsWindows() ? null : "Registry browsing requires Windows.";
    }

    private static bool InArchiveLocation(Location location) => location.Scheme is "zip" or "arc";

    /// <summary>A place backed by a mounted file system: a folder, an archive or a disk image in one.</summary>
    private static bool Mounted(Location location) => location.IsFileSystem || InArchiveLocation(location)
        || location.Scheme == "recovery" && location.Container is { IsFileSystem: true }
        && !LanteZo.Recovery.RecoveryProvider.IsDevice(location);

    private static bool InArchive(ListingModel listing) => listing.Location is { } shown && InArchiveLocation(shown);
    /// <summary>
    /// A file-system location shows its raw path; other locations use the provider's display path,
    /// falling back to the raw path, and a listing with no location gives "".
    /// </summary>
    private static string DisplayPath(ListingModel listing) => listing.Location switch
    {
        { } location when location.IsFileSystem => location.Path,
        { } location => listing.Provider?.GetDisplayPath(location) ?? location.Path,
        _ => "",
    };

    private string ShownLocationPath(Location location, ResourceProvider? provider = null)
    {
        if (location.IsFileSystem)
        {
            return TerminalText.BarePathEvidence(location.Path);
        }
        var separator = System.IO.Path.DirectorySeparatorChar;
        // An archive root (empty path) shows just the container's file; a member appends the
        // separator and its member path.
        if (location.Scheme == "arc" || location.Scheme == "zip")
        {
            // A member or a parent archive: the outer container's own path, plus the member's path.
            var outer = location.Container;
            if (outer is not null)
            {
                var inside = ShownArchiveFile(outer);
                return location.Path.Length == 0
                    ? inside
                    : $"{inside}{separator}{TerminalText.MemberPathEvidence(location.Path, separator)}";
            }
        }
        // An explicit provider overrides the lookup by location.
        var prefix = (provider ?? _providers.For(location)).GetDisplayPath(location);
        // A result set's title and description are words, not a path: a space before a slash stays a space.
        if (location.Scheme == LanteZo.Core.Search.ResultSetProvider.ResultScheme)
            return TerminalText.Evidence(prefix);
        if (location.Scheme is "sftp" or "ftp")
        {
            return TerminalText.BarePathEvidence(prefix, TerminalText.PathStyle.Unix, twin: false);
        }
        var relative = location.Path.Replace('/', '\\');
        // For "mtp", when the display path ends with a backslash plus the member path (slashes
        // turned into backslashes), the leading part is rendered as a name and the member path
        // separately. For example, with path "DCIM/a", the seven characters "\DCIM\a" are cut from
        // the end of the prefix.
        if (location.Scheme == "mtp" && location.Path.Length > 0 && prefix.Length > relative.Length && prefix.EndsWith("\\" + relative, StringComparison.Ordinal))
        {
            return TerminalText.BareNameEvidence(prefix[..^(relative.Length + 1)], TerminalText.PathStyle.Windows, twin: false) + "\\" + TerminalText.MemberPathEvidence(location.Path, '\\');
        }
        return TerminalText.BarePathEvidence(prefix);
    }

    /// <summary>A name in the manner of the launching host's own paths.</summary>
    private string ShownDevicePath(Location folder, ResourceProvider provider, string? name = null) =>
        ShownLocationPath(folder, provider) + (name is null ? "" : "\\" + TerminalText.BareNameEvidence(name, TerminalText.PathStyle.Windows, twin: false));

    /// <summary>A name inside a shown container, in the manner of <em>its</em> paths: the same separator.</summary>
    private static string ShownRelativeName(string relativeFolder, string name, bool twin = false)
    {
        var style = TerminalText.LocalPathStyle;
        // Slashes become the local separator and trailing separators are trimmed, so with "\" as
        // separator, "a/b/" and "c" render as "a\b" and "c" joined by one separator; an empty
        // folder leaves the bare name.
        var folder = relativeFolder.Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
        var prefix = folder.Length == 0 ? "" : TerminalText.BarePathEvidence(folder, style, twin) + Path.DirectorySeparatorChar;
        return prefix + TerminalText.BareNameEvidence(name, style, twin);
    }
}
