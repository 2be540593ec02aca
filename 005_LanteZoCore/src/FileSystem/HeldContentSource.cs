using LanteZo.Core.Resources;

namespace LanteZo.Core.FileSystem;

/// <summary>Opens a local ordinary file for reading, held so that a later rename or swap is not read in its place.</summary>
public static class HeldContentSource
{
    /// <summary>
    /// Opens <paramref name="path"/> without following a final link. On Linux the file and its
    /// parent are pinned (<see cref="LinuxHeldContentSource"/>); elsewhere the opened handle is read
    /// (<see cref="FileContentSource"/>). A link is refused with <see cref="IOException"/>, never
    /// opened through.
    /// </summary>
    public static IHeldContentSource Open(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        if (OperatingSystem.IsLinux()) return LinuxHeldContentSource.Open(path);
        if (ReparseLinks.IsLink(path))
            throw new IOException("The selected file cannot be opened without following links.");
        var source = new FileContentSource(path);
        // The name is checked again once the handle is open, so a link put in its place between
        // the check and the open is not read through.
        if (ReparseLinks.IsLink(path) || !source.IsStillNamed())
        {
            source.Dispose();
            throw new IOException("The selected path changed while its content was opened.");
        }
        return source;
    }
}
