namespace LanteZo.Core.HiddenData;

/// <summary>
/// The marks a browser or downloader leaves on a downloaded file: the Zone.Identifier stream on
/// Windows, com.apple.quarantine and the where-from list on macOS, the XDG origin attributes on
/// Linux.
/// </summary>
public static class DownloadMarks
{
    public static bool IsDownloadMark(HiddenItem item, bool windows, bool mac)
    {
        if (windows)
        {
            if (item.Kind != HiddenKind.Stream) return false;
            // A stream may be listed as "Zone.Identifier" or ":Zone.Identifier:$DATA".
            var name = item.Name.TrimStart(':');
            if (name.EndsWith(":$DATA", StringComparison.OrdinalIgnoreCase)) name = name[..^6];
            return name.Equals("Zone.Identifier", StringComparison.OrdinalIgnoreCase);
        }
        if (item.Kind != HiddenKind.Attribute) return false;
        return mac
            ? item.Name is "com.apple.quarantine" or "com.apple.metadata:kMDItemWhereFroms"
            : item.Name is "user.xdg.origin.url" or "user.xdg.referrer.url";
    }
}
