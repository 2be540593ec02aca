using LanteZo.Core.Resources;
using LanteZo.Core.Search;

namespace LanteZo.Core.FileSystem;

// How an entry is named and described, in one place for every view that
// shows files. The kind comes from the entry's tag when it carries display
// details; otherwise a Windows reparse point is named by its tag, and a
// link as a symbolic link. Search results name the location they came
// from through their Parent.
public static class EntryPresentation
{
    // Whether the item lies in a file system on Windows; an entry with no
    // known location counts as one.
    public static bool IsWindowsFileSystem(in EntryData entry, Location? location = null)
    {
        // A search result's own Parent wins over the location passed in.
        var parent = (entry.Tag as ResultTag)?.Parent ?? location;
        // This is true when the parent is null or a file system, and never off Windows.
        return OperatingSystem.IsWindows() && (parent is not { IsFileSystem: false });
    }

    public static bool IsLink(in EntryData entry, Location? location = null)
    {
        var parent = (entry.Tag as ResultTag)?.Parent ?? location;

        // In a file system the reparse attribute decides. Elsewhere than
        // on Windows it marks a symlink; on Windows compressed, placeholder
        // and cloud files carry it too, so only a tag with a link
        // presentation counts.
        if ((parent is not { IsFileSystem: false })
            && (entry.Attributes & (uint)FileAttributes.ReparsePoint) != 0)
            return !OperatingSystem.IsWindows()
                || ReparsePresentation.Describe(entry.NativeReparseTag).HasLinkPresentation;

        // Otherwise the entry's own link flag decides.
        return entry.Has(EntryFlags.Link);
    }

    /// <summary>
    /// Display details win. Otherwise a Windows reparse point shows its tag label, a link shows
    /// Symbolic link, and anything else gets an empty string.
    /// </summary>
    public static string Kind(in EntryData entry, Location? location = null)
    {
        if (entry.Tag is not IDisplayDetails d)
        {
            if (IsWindowsFileSystem(entry, location) && (entry.Attributes & (uint)FileAttributes.ReparsePoint) != 0)
                return ReparsePresentation.Describe(entry.NativeReparseTag).Label;
            return IsLink(entry, location) ? "Symbolic link" : string.Empty;
        }

        return d.KindText;
    }
}
