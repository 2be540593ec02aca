
namespace LanteZo.App.Controls;

/// <summary>A column the list can show: its key, title, alignment, widths and description.</summary>
public sealed record ColumnChoice(
    string Key,
    string Title,
    bool RightAlign,
    double DefaultWidth,
    double FillShare = 200d,
    string? Description = null);

/// <summary>The words a header's help says about a column: what it is, what its cells mean.</summary>
/// <param name="Lead">What the column is.</param>
/// <param name="Legend">The meaning of each letter or flag its cells show, when they only come as letters.</param>
/// <param name="Hints">What its cells' tooltips say when the help says where they come from too.</param>
public sealed record HeaderHelp(
    string? Lead,
    IReadOnlyList<(string Code, string Meaning)> Legend,
    IReadOnlyList<string> Hints);

/// <summary>The help texts that describe the list's columns.</summary>
public static class ColumnDescriptions
{
    /// <summary>
    /// What a field's values are, for the List's Choose columns dialog. An unknown name
    /// gets the list's own generic line rather than nothing.
    /// </summary>
    public static string For(string fieldId) => Known(fieldId) ?? "A column's value for every item";

    /// <summary>
    /// What a header says about its own column: what the column is, and the meaning of its
    /// cells' letters or flags where they come only as a code - the flags letter by letter,
    /// the reparse types point by point; null where neither is known.
    /// </summary>
    public static HeaderHelp? HeaderHelpFor(ColumnSpec column, bool windows, string? detailsGesture, bool linux = false)
    {
        switch (column.Field)
        {
            case ColumnField.Attributes:
            {
                // The platform comes from the caller's flag, not from the running OS. Windows
                // lists nine letters and other systems list four.
                IReadOnlyList<(string Code, string Meaning)> legend = windows
                    ? new (string Code, string Meaning)[]
                        {
                            ("R", "read-only"), ("H", "hidden"), ("S", "system"), ("A", "archive: marked for backup"),
                            ("C", "compressed by NTFS"), ("E", "encrypted by EFS"),
                            ("L", "link: a symbolic link, junction or WSL link"), ("P", "another reparse point; Reparse type says which"),
                            ("O", "offline: its data is not on this computer")
                        }
                    : new (string Code, string Meaning)[]
                    {
                        ("R", "read-only"), ("H", "hidden"),
                        ("L", "symbolic link"),
                        ("O", "offline: its data is not on this computer"),
                    };
                // There is no lead, so the header's help is just the letter legend.
                return new HeaderHelp(null, legend, Array.Empty<string>());
            }

            // This gets its own legend and hints, so the lead here is worded differently from
            // Known's chooser line for the same id.
            case ColumnField.Metadata when column.MetadataId == "reparse-type":
                return new HeaderHelp(
                    "What Windows does when the item is opened: follow a link, or let a filter supply the data.",
                    new (string Code, string Meaning)[]
                    {
                        ("Symbolic link", "points to another file or folder, on any drive or computer"),
                        ("Junction or volume mount", "opens another folder, or a drive, in its place"),
                        ("Cloud-managed item", "a sync app such as OneDrive supplies the data"),
                        ("Data Deduplication", "the data is kept in the volume's chunk store"),
                        ("App execution alias", "runs an app installed from a package"),
                        ("none", "not a reparse point; files WOF compresses show none too, as WOF hides its tag"),
                    },
                    new[]
                    {
                        "Point at a value for what it means, its tag number and its Windows name.",
                        "File → File-system details…" + (detailsGesture is null || detailsGesture.Length == 0 ? "" : " (" + detailsGesture + ")") + " shows an item's reparse data and WOF backing.",
                    });

            // Only Linux gets birth-time help. Every other system gets null, so the header shows
            // no help for this column there.
            case ColumnField.Created:
                return linux
                    ? new HeaderHelp("When the item was made. For an item on disk: its birth time, as its file system records it; blank where the file system keeps none.", Array.Empty<(string, string)>(), new[] { "Programs can set the modification time but not the birth time, so a copy is born when it was copied.", "File → File-system details…" + (detailsGesture is null || detailsGesture.Length == 0 ? "" : " (" + detailsGesture + ")") + " shows all four of an item's times." })
                    : null;

            // Metadata columns reach this case only when their id isn't "reparse-type", because
            // the switch takes the first case that matches. Moving it above that case would leave
            // reparse-type with just the lead line and no legend. A null or unknown MetadataId
            // falls through to default.
            case ColumnField.Metadata when column.MetadataId is { } id && Known(id) is { } lead:
                return new HeaderHelp(lead, Array.Empty<(string, string)>(), Array.Empty<string>());

            // This also covers Created on any system other than Linux, which returns null before
            // reaching here.
            default:
                return null;
        }
    }

    /// <summary>
    /// Ids must match exactly, with case. Null means unknown: For substitutes its generic line, and
    /// HeaderHelpFor gives no help. The owner and hidden texts follow the OS this runs on, not the
    /// windows or linux arguments.
    /// </summary>
    private static string? Known(string fieldId) => fieldId switch
    {
        "version" => "Program and library versions (.exe, .dll, and similar)",
        "dimensions" => "Picture sizes in pixels",
        "linkTarget" => "Where links and junctions point; on Windows also the program an app alias starts and a WSL link's path",
        "zone" => "Where files came from (downloaded from the internet, say)",
        "permissions" => "The mode bits: what owner, group, and others may read, write, and run. ACLs, where present, are not shown",
        "owner" => OperatingSystem.IsWindows() ? "The account each item belongs to (a user, group, or service; not who created or last changed it)" : "The user account each item belongs to (not who created or last changed it)",
        "group" => "The group each item belongs to",
        "hidden" => (OperatingSystem.IsWindows() ? "Alternate data streams and extended attributes" : OperatingSystem.IsMacOS() ? "Extended attributes and resource forks" : "Extended attributes (xattrs)") + " beside each item's contents; 2+ means at least two",
        "allocated" => "Reported allocation of the file or directory object; not recursive contents, exclusive ownership or deletion savings",
        "hard-links" => "Observed names for a regular file; does not measure shared extents",
        "reparse-type" => "Links, junctions and filter-managed items (cloud files, WOF compression, deduplication) by their Windows reparse type; none for ordinary items",
        "verified" => "Whether files match the checksums and signatures beside them (large ones wait for File → Verify)",
        _ => null,
    };
}
