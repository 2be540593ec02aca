using LanteZo.App.ViewModels;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;

namespace LanteZo.App.Views;

/// <summary>
/// Single-picture browse set of the panel it opened from: the sibling picture-file entries of the
/// open listing, with arrow key-style stepping that follows the panel's own name order, filter and
/// sorting. It never re-reads the directory; if the panel has navigated away or its listing has been
/// replaced, stepping stops rather than guessing at a folder it no longer shows.
/// </summary>
internal sealed class PictureBrowseContext
{
    // Extensions the native picture viewer renders itself.
    private static readonly HashSet<string> PictureExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "png", "jpg", "jpeg", "jpe", "jfif", "gif", "webp", "bmp", "dib", "ico", "cur",
    };

    /// <summary>
    /// Weak, so an open viewer does not keep a closed tab alive. Once the tab is collected, Step
    /// reports that the panel left the folder.
    /// </summary>
    private readonly WeakReference<TabViewModel> _tab;
    private readonly Location _folder;
    private ItemRef _cursor;

    public PictureBrowseContext(TabViewModel tab, ItemRef opened)
    {
        _tab = new WeakReference<TabViewModel>(tab);
        // Fixed at open. Each step compares it to the tab's current location.
        _folder = opened.Parent;
        _cursor = opened;
    }

    /// <summary>
    /// The image set, judged by file name alone: the extension decides, so video, ebook and PDF
    /// siblings never count as pictures.
    /// </summary>
    public static bool IsPictureName(string name)
    {
        return PictureExtensions.Contains(NameParts.GetExtension(name));
    }

    /// <summary>
    /// The next (direction +1) or previous (-1) picture-file entry in the panel's current order,
    /// skipping subfolders and non-picture files; the reason is then empty. A null result comes with
    /// a reason: the cursor is already at that end of the set, the panel navigated away or its
    /// listing was replaced, or the current picture is no longer shown (hidden by the panel filter,
    /// or replaced by a same-name entry at a new identity). Any other direction throws.
    /// </summary>
    public ItemRef? Step(int direction, out string reason)
    {
        if (direction != -1 && direction != 1)
        {
            throw new ArgumentOutOfRangeException(nameof(direction));
        }

        // Short-circuiting guarantees that tab is non-null before its members are read.
        if (!_tab.TryGetTarget(out TabViewModel? tab) || !Equals(tab.Location, _folder) || tab.Listing.IsDisposed)
        {
            reason = "The source panel left this folder. Open a picture from the folder again to browse it.";
            return null;
        }

        ListingModel listing = tab.Listing;

        // Find the current picture by identity against listing order. A same-name replacement with
        // new identity must not be followed: fall back to name only if that name row's identity also
        // still matches the cursor, otherwise treat the current picture as no longer shown.
        int current = listing.FindStoreIndex(_cursor.Name);
        // Fast path: a name lookup that counts only if that row's identity still equals the
        // cursor. The fallback scans visible rows only, so a picture found neither way gets the
        // "no longer in view" reason rather than the filter reason.
        if (current < 0 || !listing.GetItemRef(current).Equals(_cursor))
        {
            current = -1;
            for (int g = 0; g < listing.VisibleCount; g++)
            {
                int storeIndex = listing.GetStoreIndex(g);
                if (string.Equals(listing.GetVisible(g).Name, _cursor.Name, StringComparison.Ordinal)
                    && listing.GetItemRef(storeIndex).Equals(_cursor))
                {
                    current = storeIndex;
                    break;
                }
            }
        }

        if (current < 0)
        {
            reason = "The current picture is no longer in the folder view. Open it from the panel again to browse.";
            return null;
        }

        int visible = listing.GetVisibleIndex(current);
        if (visible < 0)
        {
            // Still in the listing but not shown by the panel: browsing does not start from a row
            // the panel hides.
            reason = "The current picture is hidden by the panel filter. Clear the filter or open a visible picture.";
            return null;
        }

        int count = listing.VisibleCount;
        // Starts one row past the cursor and stops at either end. There is no wraparound.
        for (int i = visible + direction; i >= 0 && i < count; i += direction)
        {
            EntryData data = listing.GetVisible(i);
            if (data.Kind != EntryKind.File || !IsPictureName(data.Name))
            {
                continue;
            }

            ItemRef reference = listing.GetItemRef(listing.GetStoreIndex(i));
            // A row whose identity equals the cursor is skipped, so a step never returns the
            // picture already shown.
            if (reference.Equals(_cursor))
            {
                continue;
            }

            // The cursor moves only on success. Every null return leaves it where it was, so a
            // later retry starts from the same picture.
            _cursor = reference;
            reason = string.Empty;
            return reference;
        }

        reason = direction > 0
            ? "Last supported picture in this folder."
            : "First supported picture in this folder.";
        return null;
    }
}
