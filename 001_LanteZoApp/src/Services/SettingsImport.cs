/*
 * Reads configuration exports from four other dual-panel file managers and gathers what maps onto
 * this app into an ImportReview: workspaces of panels and tabs, bookmarks with optional numbered
 * slots, boolean preferences, and notes about anything dropped or approximated. Read dispatches on
 * ImportSource to one reader per format: an INI profile or tab export, an XML profile that may
 * span several sibling files, a .reg registry export, and a .farconfig XML export. Each reader
 * gets its bytes through ReadFile, which caps the size, and sibling files go through ReadCompanion
 * so a missing or broken companion becomes a note instead of a failure. Tab data from every format
 * passes through FolderTab and Panel, which drop tabs without a usable folder and pick the nearest
 * surviving active tab.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.State;

namespace LanteZo.App.Services;

/// <summary>Imports established dual-panel command-manager files into LanteZo settings.</summary>
internal static partial class SettingsImport
{
    /// <summary>
    /// Cap that Panel applies while collecting one panel's tabs; it stops reading rows as soon as
    /// the collected count goes past this value.
    /// </summary>
    internal const int MaxWorkspaceTabs = 512;
    /// <summary>
    /// Byte limit checked by ReadFile before anything is read, and also passed to XmlReaderSettings
    /// as the maximum character count of a parsed document.
    /// </summary>
    internal const int MaxFileBytes = 8 * 1024 * 1024;
    private const int MaxPathLength = 4096;
    /// <summary>
    /// Nesting depth past which HotlistGroup still counts group openers but stops adding their
    /// names, so bookmarks in deeper groups are filed under the first 16 levels only.
    /// </summary>
    private const int MaxGroupDepth = 16;
    /// <summary>
    /// Registry key prefix, trailing backslash included, that ReadSalamander strips from section
    /// headers; headers outside it are ignored, and the remainder (for example "Left Panel")
    /// becomes the dictionary key.
    /// </summary>
    private const string SalamanderRoot = "HKEY_CURRENT_USER\\Software\\Altap\\Altap Salamander 4.0\\";
    /// <summary>
    /// UTF-8 decoder that emits no BOM and throws DecoderFallbackException on invalid byte
    /// sequences instead of inserting replacement characters; ReadCompanion turns that exception
    /// into a note.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// PreferenceLabel, CurrentPreference and SetPreference switch over the same six
    /// ImportedPreference values; a value added to the enum needs a case in all three, or each of
    /// them throws ArgumentOutOfRangeException for it.
    /// </summary>
    internal static string PreferenceLabel(ImportedPreference key) => key switch
    {
        ImportedPreference.Toolbar => "Show toolbar",
        ImportedPreference.CommandLine => "Show command line",
        ImportedPreference.FunctionKeys => "Show function key bar",
        ImportedPreference.ShowHidden => "Show hidden and system files",
        ImportedPreference.NaturalSort => "Natural number sorting",
        ImportedPreference.DirectoriesFirst => "Directories first",
        _ => throw new ArgumentOutOfRangeException(nameof(key)),
    };

    /// <summary>
    /// Returns the AppSettings property that SetPreference writes for the same key.
    /// </summary>
    internal static bool CurrentPreference(AppSettings settings, ImportedPreference key) => key switch
    {
        ImportedPreference.Toolbar => settings.ShowToolbar,
        ImportedPreference.CommandLine => settings.ShowCommandLine,
        ImportedPreference.FunctionKeys => settings.ShowFunctionKeyBar,
        ImportedPreference.ShowHidden => settings.ShowHidden,
        ImportedPreference.NaturalSort => settings.NaturalSort,
        ImportedPreference.DirectoriesFirst => settings.DirectoriesFirst,
        _ => throw new ArgumentOutOfRangeException(nameof(key)),
    };

    internal static void SetPreference(AppSettings settings, ImportedPreference key, bool value)
    {
        switch (key)
        {
            case ImportedPreference.Toolbar: settings.ShowToolbar = value; break;
            case ImportedPreference.CommandLine: settings.ShowCommandLine = value; break;
            case ImportedPreference.FunctionKeys: settings.ShowFunctionKeyBar = value; break;
            case ImportedPreference.ShowHidden: settings.ShowHidden = value; break;
            case ImportedPreference.NaturalSort: settings.NaturalSort = value; break;
            case ImportedPreference.DirectoriesFirst: settings.DirectoriesFirst = value; break;
            default: throw new ArgumentOutOfRangeException(nameof(key));
        }
    }

    /// <summary>
    /// Creates a fresh ImportReview and lets the reader for the chosen format fill it. codePage
    /// matters only to the INI and registry readers, and profileFolder only to ReadDoubleCommander,
    /// where it means path names a folder rather than a file. Format errors are thrown by the
    /// readers, and the review is local, so a caller receives either a finished review or an
    /// exception, not a partly filled review.
    /// </summary>
    internal static ImportReview Read(ImportSource source, string path, bool profileFolder = false, int? codePage = null)
    {
        var review = new ImportReview();
        switch (source)
        {
            case ImportSource.TotalCommander: ReadTotalCommander(path, codePage, review); break;
            case ImportSource.DoubleCommander: ReadDoubleCommander(path, profileFolder, review); break;
            case ImportSource.Salamander: ReadSalamander(path, codePage, review); break;
            case ImportSource.FarManager: ReadFarManager(path, review); break;
            default: throw new ArgumentOutOfRangeException(nameof(source));
        }
        return review;
    }

    /// <summary>
    /// Loads a whole file into memory after checking its length against MaxFileBytes. On Windows
    /// the file is opened with read sharing; elsewhere the handle comes from
    /// UnixFiles.OpenRegularFileForRead and is wrapped in a FileStream.
    /// </summary>
    private static byte[] ReadFile(string path)
    {
        using FileStream file = OperatingSystem.IsWindows()
            ? new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)
            : new FileStream(LanteZo.Core.FileSystem.UnixFiles.OpenRegularFileForRead(path), FileAccess.Read);
        long length = file.Length;
        if (length > MaxFileBytes) throw new InvalidDataException("The selected file exceeds the 8 MiB import limit.");
        // The int cast cannot overflow because length was already checked against the 8 MiB limit.
        byte[] bytes = new byte[(int)length];
        // ReadExactly throws EndOfStreamException if the file shrank after Length was taken; the
        // following ReadByte check catches a file that grew, so neither case yields silently
        // truncated data.
        file.ReadExactly(bytes);
        if (file.ReadByte() != -1) throw new IOException("The source file changed while it was being read.");
        return bytes;
    }

    /// <summary>
    /// Parses an XML file from the bytes ReadFile returned, letting XmlReader detect the encoding
    /// from a BOM or the XML declaration, and hands back only the root element; every caller checks
    /// the root name itself.
    /// </summary>
    private static XElement ReadXml(string path)
    {
        using MemoryStream bytes = new(ReadFile(path));
        // A DTD makes the parse fail with an XmlException instead of being processed, and with no
        // resolver no external resource is ever fetched.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaxFileBytes,
        };
        using var reader = XmlReader.Create(bytes, settings);
        return XDocument.Load(reader).Root ?? throw new InvalidDataException("The XML export has no root element.");
    }

    /// <summary>
    /// Reads a file next to the selected one through the given reader. A missing file or folder
    /// returns null without a note, since companions are optional; read, access, encoding and parse
    /// failures return null with a note; any other exception propagates to the caller of Read.
    /// </summary>
    private static T? ReadCompanion<T>(string directory, string fileName, Func<string, T?> read, ImportReview review)
        where T : class
    {
        try { return read(Path.Combine(directory, fileName)); }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { return null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or
            XmlException or DecoderFallbackException)
        {
            review.Note("Could not read " + fileName + ". Check the profile folder or select the file separately.");
            return null;
        }
    }

    /// <summary>
    /// Picks the encoding for files without a BOM: 65001 maps to StrictUtf8 so bad UTF-8 fails
    /// loudly, any other number goes to CodePagesEncodingProvider with null passed as 0, and when
    /// the provider returns null the code falls back to code page 1252.
    /// </summary>
    private static Encoding LegacyEncoding(int? codePage) =>
        (codePage == 65001 ? StrictUtf8 : CodePagesEncodingProvider.Instance.GetEncoding(codePage ?? 0))
        ?? CodePagesEncodingProvider.Instance.GetEncoding(1252)!;

    /// <summary>
    /// Decodes a text file, honouring a UTF-8, UTF-16 LE or UTF-16 BE BOM before falling back to
    /// the legacy encoding. The second tuple element is non-null only when mixedValues is true and
    /// no BOM was found; it is then the encoding DecodeIniValue must apply to each value.
    /// </summary>
    private static (string Text, Encoding? LegacyHybrid) ReadText(string path, int? codePage, bool mixedValues)
    {
        ReadOnlySpan<byte> bytes = ReadFile(path);
        // Each BOM is sliced off before decoding (3 bytes for UTF-8, 2 for UTF-16), so the text
        // never starts with U+FEFF, which would otherwise break header and section matching.
        if (bytes.StartsWith(Encoding.UTF8.Preamble)) return (StrictUtf8.GetString(bytes[3..]), null);
        if (bytes.StartsWith(Encoding.Unicode.Preamble)) return (Encoding.Unicode.GetString(bytes[2..]), null);
        if (bytes.StartsWith(Encoding.BigEndianUnicode.Preamble)) return (Encoding.BigEndianUnicode.GetString(bytes[2..]), null);
        Encoding legacy = LegacyEncoding(codePage);
        // Latin-1 maps every byte to exactly one char, so the INI parser can split lines and find
        // '=' in any single-byte text while DecodeIniValue can still recover each value's original
        // bytes.
        return mixedValues
            ? (Encoding.Latin1.GetString(bytes), legacy)
            : (legacy.GetString(bytes), null);
    }

    /// <summary>
    /// Undoes the Latin-1 step for one INI value. A value whose bytes begin with a UTF-8 BOM is
    /// decoded as strict UTF-8, and any other value with the file's legacy encoding, so one file
    /// may mix both; for example the bytes EF BB BF 41 become "A". With no legacy encoding the
    /// value was already decoded and is returned unchanged.
    /// </summary>
    private static string DecodeIniValue(string value, Encoding? legacy)
    {
        if (legacy is null) return value;
        ReadOnlySpan<byte> raw = Encoding.Latin1.GetBytes(value);
        return raw.StartsWith(Encoding.UTF8.Preamble)
            ? StrictUtf8.GetString(raw[3..])
            : legacy.GetString(raw);
    }

    /// <summary>
    /// Invariant-culture integer parse that returns null for missing, non-numeric or out-of-range
    /// text instead of throwing.
    /// </summary>
    private static int? Number(string? value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : null;

    /// <summary>
    /// Only exactly 0 or 1 count as a boolean; any other number, or null, gives null, so an
    /// unexpected value leaves the preference unset.
    /// </summary>
    private static bool? Bit(int? value) => value is 0 ? false : value is 1 ? true : null;
    /// <summary>
    /// Accepts "true"/"false" in any letter case first, then falls back to the numeric 0/1 rule, so
    /// "1" and "True" both give true.
    /// </summary>
    private static bool? Flag(string? value) => bool.TryParse(value, out bool result) ? result : Bit(Number(value));

    /// <summary>
    /// Gives the last path segment as a display name; for a path with no segment, such as a drive
    /// root where GetFileName returns an empty string, the whole path is used instead.
    /// </summary>
    internal static string FolderName(Location location)
    {
        string name = Path.GetFileName(location.Path);
        return name.Length != 0 ? name : location.Path;
    }

    /// <summary>
    /// Builds a one-tab panel whose location is built from the kind "computer" and an empty path.
    /// </summary>
    internal static PanelState ComputerPanel() => new()
    {
        Tabs = [new TabState { Location = new Location("computer", "") }],
    };

    /// <summary>
    /// Turns one source tab into a TabState. Folder decides whether the path is importable; when it
    /// is not, the tab comes back with no Location, which Panel skips. lockMode uses the source's
    /// numbering: 0 unlocked, 1 to 3 locked, and 2 also returning to root.
    /// </summary>
    private static TabState FolderTab(
        ImportReview review,
        string? path,
        string? title = null,
        SortField? sort = null,
        bool descending = false,
        int lockMode = 0,
        Location? root = null)
    {
        Location? location = Folder(path);
        if (location is null)
        {
            // This note may be added once per skipped tab; the returned empty TabState is how
            // Panel recognises a row to skip.
            review.Note("Some tabs used a plugin or an unsupported or missing folder path and were skipped.");
            return new TabState();
        }
        // Titles over 200 characters are dropped rather than cut, so the tab falls back to an
        // automatic name; whitespace-only titles also fall back, through the IsNullOrWhiteSpace
        // check below.
        if (title?.Length > 200)
        {
            title = null;
            review.Note("Some tab names exceeded 200 characters. Those tabs use automatic names.");
        }
        // Sorting defaults to Name, and descending is kept only when the source gave a sort field
        // other than Type. For any lock mode from 1 to 3 the locked root is the separately
        // supplied root, or the tab's own folder when none was given.
        return new TabState
        {
            Location = location,
            CustomName = string.IsNullOrWhiteSpace(title) ? null : title.Trim(),
            SortField = sort ?? SortField.Name,
            SortDescending = descending && sort is not null and not SortField.Type,
            Locked = lockMode is 1 or 2 or 3,
            ReturnToRoot = lockMode == 2,
            LockedRoot = lockMode is 1 or 2 or 3 ? root ?? location : null,
        };
    }

    /// <summary>
    /// Collects tabs that have a Location and chooses as active the kept tab whose source position
    /// is nearest to selected. Positions count every row, skipped ones included, so selected is
    /// read in the source's numbering. Returns null when no tab survives, so a panel is never
    /// empty.
    /// </summary>
    private static PanelState? Panel(IEnumerable<TabState> rows, int selected, ImportReview review)
    {
        var state = new PanelState();
        long distance = long.MaxValue;
        int index = 0;
        foreach (TabState row in rows)
        {
            if (row.Location is not null)
            {
                // Working in long keeps Math.Abs from overflowing when selected came from a parsed
                // number such as int.MinValue.
                long rowDistance = Math.Abs((long)index - selected);
                // Using <= lets a later row win a tie: with rows 0 and 2 kept, row 1 skipped and
                // selected 1, both kept rows are at distance 1 and the tab from row 2 becomes
                // active.
                if (rowDistance <= distance)
                {
                    distance = rowDistance;
                    state.ActiveTab = state.Tabs.Count;
                }
                state.Tabs.Add(row);
                // Stops reading rows once the count goes past MaxWorkspaceTabs.
                if (state.Tabs.Count > MaxWorkspaceTabs) break;
            }
            index++;
        }
        // A non-zero distance means the selected source row itself was skipped or out of range.
        if (state.Tabs.Count > 0 && distance != 0) review.Note("A selected source tab was unavailable. The nearest importable tab is selected.");
        return state.Tabs.Count == 0 ? null : state;
    }

    /// <summary>
    /// Interprets a hotlist name as group structure and returns true when the entry is a marker
    /// rather than a bookmark: "-name" opens a group, "--" closes one, and a lone "-" is a
    /// separator. groups holds the current group path and depth the real nesting level, which may
    /// exceed groups.Count.
    /// </summary>
    private static bool HotlistGroup(string name, List<string> groups, ref int depth)
    {
        if (name == "--")
        {
            if (depth > 0) depth--;
            // Only levels that were actually stored are popped: after 17 nested openers depth is
            // 17 and groups holds 16 names, so the first "--" brings depth to 16 and leaves groups
            // untouched. A stray "--" at depth 0 changes nothing.
            if (depth < groups.Count) groups.RemoveAt(groups.Count - 1);
            return true;
        }
        if (name.Length > 1 && name[0] == '-' && name[1] != '-')
        {
            depth++;
            if (depth <= MaxGroupDepth) groups.Add(name[1..]);
            return true;
        }
        // Names such as "--x" fall through to false and are imported as ordinary bookmarks.
        return name == "-";
    }

    /// <summary>
    /// Reads either a single XML file or, with profileFolder, a profile folder. Selecting the main
    /// doublecmd.xml file or a folder also pulls in the sibling tabs.xml, localconfig.xml and
    /// favoritetabs.xml, whose tab, hotlist and favorites data take precedence over copies in the
    /// main file. A single other file must still pass ReadDoubleRoot and contributes whatever
    /// sections it contains.
    /// </summary>
    private static void ReadDoubleCommander(string path, bool profileFolder, ImportReview review)
    {
        // Reads one companion file and accepts it only if its root matches and at least one of the
        // listed child sections is present; otherwise the InvalidDataException it throws becomes a
        // note through ReadCompanion and the result is null.
        static XElement? Xml(string? directory, string fileName, string[] children, ref ImportReview review)
            => ReadCompanion<XElement>(directory!, fileName, file =>
            {
                XElement root = ReadXml(file);
                return root.Name == "doublecmd" && children.Any(child => root.Element(child) is not null)
                    ? root
                    : throw new InvalidDataException("This file is missing the expected Double Commander settings.");
            }, review);
        // A selected file is validated at once, so an unrecognised file fails the whole import; in
        // folder mode nothing is selected and every file is an optional companion.
        XElement? selected = profileFolder ? null : ReadDoubleRoot(path);
        bool wellKnown = profileFolder || Path.GetFileName(path).Equals("doublecmd.xml", StringComparison.OrdinalIgnoreCase);
        string? directory = profileFolder ? path : Path.GetDirectoryName(path);
        XElement? configuration = profileFolder
            ? Xml(directory, "doublecmd.xml", ["Layout", "Behaviours", "FilesViews", "Tabs", "DirectoryHotList", "ConfigVersion"], ref review)
            : selected;
        XElement? currentTabs = wellKnown ? Xml(directory, "tabs.xml", ["Tabs"], ref review) : null;
        XElement? currentHotlist = wellKnown ? Xml(directory, "localconfig.xml", ["DirectoryHotList"], ref review) : null;
        XElement? currentFavorites = wellKnown ? Xml(directory, "favoritetabs.xml", ["FavoriteTabsList"], ref review) : null;
        XElement? favorites = currentFavorites ?? selected;
        // A folder is rejected only when none of the four sources produced anything; any single
        // recognised file is enough to continue.
        if (profileFolder && configuration is null && currentTabs is null && currentHotlist is null && favorites is null)
            throw new InvalidDataException("This folder contains no recognized Double Commander profile files.");
        XElement? layout = configuration?.Element("Layout");
        XElement? sorting = configuration?.Element("FilesViews")?.Element("Sorting");
        // A true horizontal-panels flag is passed to AddWorkspace as its rows argument; a missing
        // value means side by side.
        bool rows = Flag(layout?.Element("HorizontalFilePanels")?.Value) ?? false;
        bool activeRight = Flag(configuration?.Element("Behaviours")?.Element("ActiveRight")?.Value) ?? false;
        review.Preference(ImportedPreference.Toolbar, Flag((string?)layout?.Element("ButtonBar")?.Attribute("Enabled")));
        review.Preference(ImportedPreference.CommandLine, Flag(layout?.Element("CmdLine")?.Value));
        review.Preference(ImportedPreference.FunctionKeys, Flag(layout?.Element("KeyButtons")?.Value));
        review.Preference(ImportedPreference.NaturalSort, Flag(sorting?.Element("NaturalSorting")?.Value));
        int? folderMode = Number(sorting?.Element("SortFolderMode")?.Value);
        // Sort folder modes 0 and 1 both mean directories first, 2 means mixed, and anything else
        // leaves the preference unset; mode 0 also earns the note below because directories would
        // then sort by name only.
        review.Preference(ImportedPreference.DirectoriesFirst, folderMode switch { 0 or 1 => true, 2 => false, _ => null });
        if (folderMode == 0) review.Note("Double Commander sorts directories by name in this profile. LanteZo uses the tab’s sort field for directories.");
        // Tabs from tabs.xml win over the copy inside the main configuration, which may be older.
        XElement? opened = currentTabs?.Element("Tabs")?.Element("OpenedTabs") ?? configuration?.Element("Tabs")?.Element("OpenedTabs");
        if (opened is not null)
        {
            // The workspace takes a fixed name for the well-known profile files and otherwise the
            // selected file's name, so separately saved tab sets stay distinguishable.
            string name = wellKnown || Path.GetFileName(path).Equals("tabs.xml", StringComparison.OrdinalIgnoreCase)
                ? "Double Commander"
                : Path.GetFileNameWithoutExtension(path);
            review.AddWorkspace(name, ReadDoublePanel(opened.Element("Left"), review), ReadDoublePanel(opened.Element("Right"), review), activeRight, rows);
        }
        // The hotlist in localconfig.xml is preferred over the one in the main configuration,
        // mirroring the tab lookup above.
        if ((currentHotlist?.Element("DirectoryHotList") ?? configuration?.Element("DirectoryHotList")) is { } hotlist)
            ReadDoubleHotlist(hotlist, review);
        // Favorites come from favoritetabs.xml when it was read, otherwise from the selected file
        // itself; the saved tabs they refer to live in the same root under ActualTabs.
        if (favorites?.Element("FavoriteTabsList") is { } list)
            ReadDoubleFavorites(list, favorites.Element("ActualTabs"), activeRight, rows, review);
    }

    /// <summary>
    /// Loads the selected file and requires the expected root name plus at least one known
    /// top-level section, so any other XML file is refused with a clear message instead of
    /// importing nothing.
    /// </summary>
    private static XElement ReadDoubleRoot(string path)
    {
        XElement root = ReadXml(path);
        if (root.Name != "doublecmd" || !root.Elements().Any(child => child.Name.LocalName is
            "Tabs" or "FavoriteTabsList" or "DirectoryHotList" or "Layout" or "ConfigVersion"))
            throw new InvalidDataException("This is not a recognized Double Commander configuration, tab set, or hotlist.");
        return root;
    }

    /// <summary>
    /// Reads one side's tabs; a missing ActiveTab element selects position 0, and a missing side
    /// gives no panel.
    /// </summary>
    private static PanelState? ReadDoublePanel(XElement? element, ImportReview review)
    {
        if (element is null) return null;
        return Panel(element.Elements("Tab").Select(tab => ReadDoubleTab(tab, review)), Number(element.Element("ActiveTab")?.Value) ?? 0, review);
    }

    /// <summary>
    /// Prefers the first node whose Active attribute is true, else the last node, else null for an
    /// empty sequence.
    /// </summary>
    private static XElement? ActiveDoubleElement(IEnumerable<XElement> nodes) =>
        nodes.FirstOrDefault(node => Flag((string?)node.Attribute("Active")) == true) ?? nodes.LastOrDefault();

    /// <summary>
    /// Builds one tab from a saved tab element. When the file view keeps a navigation history, its
    /// active entry decides the folder instead of the plain Path element, and a non-file-system
    /// entry makes the tab a skipped one. A lock path that parses as a folder overrides the opened
    /// folder for locked tabs.
    /// </summary>
    private static TabState ReadDoubleTab(XElement tab, ImportReview review)
    {
        XElement? view = tab.Element("FileView");
        string? path = tab.Element("Path")?.Value;
        XElement? history = view?.Element("History");
        if (history is not null)
        {
            XElement? entry = ActiveDoubleElement(history.Elements("Entry"));
            // A missing entry compares as null and takes this early return too, which is why entry
            // can be dereferenced below without a check.
            if (!string.Equals((string?)entry?.Element("FileSource")?.Attribute("Type"), "FileSystem", StringComparison.OrdinalIgnoreCase))
                return FolderTab(review, null);
            // Within the active entry, the active path (or the last one) is the folder the tab was
            // showing.
            path = ActiveDoubleElement(entry.Element("Paths")?.Elements("Path") ?? [])?.Value;
        }
        // Missing or non-numeric Options count as unlocked; modes 1 to 3 map to locks and anything
        // else only earns a note.
        int lockMode = Number(tab.Element("Options")?.Value) ?? 0;
        Location? root = Folder(tab.Element("LockPath")?.Value);
        if (lockMode == 1) review.Note("Strictly locked tabs use LanteZo’s navigation lock. Changing folders opens another tab.");
        else if (lockMode is < 0 or > 3) review.Note("Some Double Commander tab lock modes have no LanteZo equivalent.");
        // A locked tab opens at its lock root, so the imported tab starts where the lock would
        // return it.
        if (lockMode is 1 or 2 or 3 && root is not null) path = root.Path;
        else if (lockMode is 1 or 2 or 3 && !string.IsNullOrEmpty(tab.Element("LockPath")?.Value))
            review.Note("Some lock roots could not be imported. Their tabs lock at the imported folder instead.");
        // Only the first sort key is imported; a note tells the user when further keys existed.
        var sorts = view?.Element("Sortings")?.Elements("Sorting");
        XElement? sort = sorts?.FirstOrDefault();
        if (sorts?.Skip(1).Any() is true) review.Note("Double Commander’s secondary sort fields are omitted.");
        (SortField? field, bool descending) = ReadDoubleSort(sort, review);
        return FolderTab(review, path, tab.Element("Title")?.Value, field, descending, lockMode, root);
    }

    /// <summary>
    /// Maps a saved sort element to a field and direction. Direction 0 means unsorted and becomes
    /// Type regardless of the column, 2 means descending, and any other value ascending. For
    /// example Function 7 with Direction 2 gives Modified descending; an unmapped Function gives a
    /// null field, which FolderTab then turns into ascending Name.
    /// </summary>
    private static (SortField? Field, bool Descending) ReadDoubleSort(XElement? node, ImportReview review)
    {
        if (node is null) return (null, false);
        int? direction = Number(node.Element("Direction")?.Value);
        if (direction == 0) return (SortField.Type, false);
        int? column = Number(node.Element("Function")?.Value);
        SortField? field = column switch
        {
            0 or 12 => SortField.Name,
            1 => SortField.Extension,
            2 => SortField.Size,
            3 => SortField.Attributes,
            7 => SortField.Modified,
            8 => SortField.Created,
            _ => null,
        };
        // Column 12 maps to Name with a note, while other unmapped columns share a generic note.
        if (column == 12) review.Note("Double Commander’s base-name sort uses LanteZo’s full-name sort.");
        else if (field is null) review.Note("Some Double Commander sort fields have no LanteZo equivalent.");
        return (field, direction == 2);
    }

    /// <summary>
    /// Walks HotDir entries in document order so group markers apply to the bookmarks that follow
    /// them; every non-marker entry is handed to AddBookmark with the current group path.
    /// </summary>
    private static void ReadDoubleHotlist(XElement list, ImportReview review)
    {
        var groups = new List<string>();
        int depth = 0;
        foreach (XElement bookmark in list.Elements("HotDir"))
        {
            string name = (string?)bookmark.Attribute("Name") ?? "";
            if (HotlistGroup(name, groups, ref depth)) continue;
            review.AddBookmark((string?)bookmark.Attribute("Path"), name, groups);
            if (!string.IsNullOrEmpty((string?)bookmark.Attribute("Target")))
                review.Note("Double Commander’s paired hotlist destinations are omitted. Each bookmark opens one folder.");
        }
    }

    /// <summary>
    /// Imports each saved favorite tab set as its own workspace. The tab data lives in separate
    /// elements under ActualTabs, named GUID followed by the favorite's UniqueID, so these are
    /// indexed first and looked up by id.
    /// </summary>
    private static void ReadDoubleFavorites(XElement list, XElement? actual, bool activeRight, bool rows, ImportReview review)
    {
        Dictionary<Guid, XElement> tabSets = [];
        foreach (XElement element in actual?.Elements() ?? [])
        {
            string name = element.Name.LocalName;
            // The four letters of the prefix are skipped before parsing, and TryAdd keeps the
            // first element when two share an id.
            if (name.StartsWith("GUID", StringComparison.OrdinalIgnoreCase)
                && Guid.TryParse(name.AsSpan(4), out Guid id))
                tabSets.TryAdd(id, element);
        }
        var groups = new List<string>();
        int depth = 0;
        foreach (XElement favorite in list.Elements("FavoriteTabs"))
        {
            string name = (string?)favorite.Attribute("Name") ?? "Double Commander favorite";
            if (HotlistGroup(name, groups, ref depth)) continue;
            // Favorites with a missing, malformed or unmatched id are skipped with a note but do
            // not stop the remaining ones.
            if (!Guid.TryParse((string?)favorite.Attribute("UniqueID"), out Guid id) || !tabSets.TryGetValue(id, out XElement? tabSet))
            {
                review.Note("Some Double Commander favorites were missing their saved tab data.");
                continue;
            }
            // The limit counts every workspace already in the review, including the opened-tabs
            // workspace added before favorites, and stops all further favorites at once.
            if (review.Workspaces.Count >= 64) { review.Note("Only the first 64 tab sets are available in one import."); return; }
            // Group names are prefixed so nested favorites stay recognisable: groups Work and Web
            // with favorite Docs give "Work - Web - Docs".
            if (groups.Count > 0) name = string.Join(" - ", groups) + " - " + name;
            review.AddWorkspace(name, ReadDoublePanel(tabSet.Element("Left"), review), ReadDoublePanel(tabSet.Element("Right"), review), activeRight, rows);
            // Each pattern is true when the attribute is absent or has the default value ("0" for
            // left, "1" for right); any other destination or an ExistingKeep attribute triggers
            // the note that the favorite opens as a plain saved workspace.
            bool plainFolders = favorite.Attribute("DestLeft") is not { Value: not "0" } &&
                favorite.Attribute("DestRight") is not { Value: not "1" } &&
                favorite.Attribute("ExistingKeep") is null;
            if (!plainFolders)
                review.Note("Double Commander favorites open as saved workspaces with their recorded panels and tabs.");
        }
    }

    /// <summary>
    /// Imports one workspace plus preferences and numbered shortcuts from an exported config. Panel
    /// folders come only from the local section and sort settings from the general one, so an
    /// export without the local section yields a workspace with no panels and a note.
    /// </summary>
    private static void ReadFarManager(string path, ImportReview review)
    {
        XElement root = ReadXml(path);
        if (root.Name != "farconfig") throw new InvalidDataException("This is not a Far Manager .farconfig export.");
        XElement? general = root.Element("generalconfig");
        XElement? local = root.Element("localconfig");
        if (local is null)
            review.Note("This export contains no local panel state. Include Far Manager’s local profile to import the starting folders.");
        // The right panel is active only when LeftFocus is explicitly 0; a missing value keeps the
        // left panel active.
        review.AddWorkspace("Far Manager", ReadFarPanel(general, local, "Panel.Left", review), ReadFarPanel(general, local, "Panel.Right", review),
            FarFlag(local, "Panel", "LeftFocus") == false, false);
        review.Preference(ImportedPreference.FunctionKeys, FarFlag(general, "Screen", "KeyBar"));
        review.Preference(ImportedPreference.NaturalSort, FarFlag(general, "System.Sort", "DigitsAsNumbers"));
        // The hidden-files preference is read only on Windows.
        if (OperatingSystem.IsWindows()) review.Preference(ImportedPreference.ShowHidden, FarFlag(general, "Panel", "ShowHidden"));
        bool? leftFolders = FarFlag(general, "Panel.Left", "DirectoriesFirst");
        bool? rightFolders = FarFlag(general, "Panel.Right", "DirectoriesFirst");
        // Equal values are imported, including both missing, which passes null and leaves the
        // preference unset; a conflict, or only one side set, adds a note instead.
        if (leftFolders == rightFolders) review.Preference(ImportedPreference.DirectoriesFirst, leftFolders);
        else review.Note("Far Manager’s directories-first preference can be imported when both panels explicitly agree.");
        // Only the first hierarchicalconfig key named Shortcuts is read.
        XElement? shortcuts = root.Element("shortcuts")?.Element("hierarchicalconfig")?.Elements("key")
            .FirstOrDefault(key => (string?)key.Attribute("name") == "Shortcuts");
        if (shortcuts is not null) ReadFarShortcuts(shortcuts, review);
    }

    /// <summary>
    /// Builds a one-tab panel for one side from its last saved folder; without a folder setting the
    /// side is left empty. The sort mode is looked up in the general section under the same panel
    /// key.
    /// </summary>
    private static PanelState? ReadFarPanel(XElement? general, XElement? local, string panel, ImportReview review)
    {
        string? path = FarSetting(local, panel, "Folder", "text");
        if (string.IsNullOrEmpty(path)) return null;
        ulong? mode = FarNumber(general, panel, "SortMode");
        SortField? field = mode switch
        {
            0ul => SortField.Type,
            1ul => SortField.Name,
            2ul => SortField.Extension,
            3ul => SortField.Modified,
            4ul => SortField.Created,
            6ul => SortField.Size,
            _ => null,
        };
        if (mode is not null && field is null) review.Note("Some Far Manager sort modes have no LanteZo equivalent.");
        bool reverse = FarFlag(general, panel, "ReverseSortOrder") == true;
        // Passing position 0 for a single tab means Panel adds no "nearest tab" note when the
        // folder is usable.
        return Panel([FolderTab(review, path, null, field, reverse)], 0, review);
    }

    /// <summary>
    /// Each child key named 0 through 9 holds the shortcuts for that numbered slot. Within a key
    /// only the first successfully added bookmark receives the slot; later ones are added as plain
    /// bookmarks.
    /// </summary>
    private static void ReadFarShortcuts(XElement shortcuts, ImportReview review)
    {
        foreach (XElement key in shortcuts.Elements("key"))
        {
            // Key names that are not digits 0 to 9 are ignored entirely.
            if (Number((string?)key.Attribute("name")) is not { } ctrl || ctrl < 0 || ctrl > 9) continue;
            Dictionary<string, XElement> values = new(StringComparer.Ordinal);
            foreach (XElement field in key.Elements("value"))
                if ((string?)field.Attribute("name") is { } name) values.TryAdd(name, field);
            bool first = true;
            // Entries are ordered by their numeric suffix (Shortcut10 after Shortcut2); a
            // non-numeric suffix sorts last and is then skipped by the check below.
            foreach (string name in values.Keys.Where(key => key.StartsWith("Shortcut", StringComparison.Ordinal))
                         .OrderBy(key => Number(key[8..]) ?? int.MaxValue))
            {
                string index = name[8..];
                if (Number(index) is not >= 0) continue;
                if (FarText(values[name]) is not { Length: > 0 } shortcut) continue;
                var plugin = values.GetValueOrDefault("PluginGuid" + index);
                string? pluginId = FarText(plugin);
                // A shortcut counts as plugin-bound when it has a PluginGuid that is not the empty
                // GUID, or any PluginFile or PluginData field that is not an empty text value; a
                // non-text field counts as a plugin value because FarText returns null for it.
                if ((plugin is not null && (!Guid.TryParse(pluginId, out Guid id) || id != Guid.Empty)) ||
                    HasFarPluginValue(values.GetValueOrDefault("PluginFile" + index)) ||
                    HasFarPluginValue(values.GetValueOrDefault("PluginData" + index)))
                {
                    review.Note("Far Manager plugin shortcuts were skipped.");
                    continue;
                }
                // Comparing counts shows whether AddBookmark actually kept the entry, so a
                // rejected Shortcut0 lets a valid Shortcut1 take the slot.
                int before = review.Bookmarks.Count;
                review.AddBookmark(
                    shortcut,
                    FarText(values.GetValueOrDefault("Name" + index)),
                    slot: first ? ctrl : null);
                if (review.Bookmarks.Count > before) first = false;
            }
        }
    }

    /// <summary>
    /// Returns the value attribute only for fields typed "text"; any other type reads as null.
    /// </summary>
    private static string? FarText(XElement? field) =>
        (string?)field?.Attribute("type") == "text" ? (string?)field.Attribute("value") : null;

    private static bool HasFarPluginValue(XElement? field) =>
        field is not null && FarText(field) != string.Empty;

    /// <summary>
    /// The last matching setting wins, so a key repeated later in the export overrides an earlier
    /// one.
    /// </summary>
    private static string? FarSetting(XElement? section, string key, string name, string type) =>
        (string?)section?.Elements("setting").LastOrDefault(node => (string?)node.Attribute("key") == key &&
            (string?)node.Attribute("name") == name && (string?)node.Attribute("type") == type)?.Attribute("value");

    /// <summary>
    /// The value is parsed as bare hexadecimal digits with no prefix, so "1A" gives 26; non-hex
    /// text, overflow or another type gives null.
    /// </summary>
    private static ulong? FarNumber(XElement? section, string key, string name) =>
        ulong.TryParse(FarSetting(section, key, name, "qword"), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture,
            out ulong value) ? value : null;

    /// <summary>
    /// As with Bit, only exactly 0 or 1 become a boolean.
    /// </summary>
    private static bool? FarFlag(XElement? section, string key, string name) => FarNumber(section, key, name) switch
    {
        0ul => false,
        1ul => true,
        _ => null,
    };

    /// <summary>
    /// Parses a registry export into the keys it supports, then imports one workspace, preferences
    /// and up to 30 bookmarks. The text is decoded with the chosen code page unless a BOM says
    /// otherwise, and only the two standard header lines are accepted.
    /// </summary>
    private static void ReadSalamander(string path, int? codePage, ImportReview review)
    {
        (string content, _) = ReadText(path, codePage, false);
        using var reader = new StringReader(content);
        string? header = reader.ReadLine()?.Trim();
        if (header is not ("REGEDIT4" or "Windows Registry Editor Version 5.00"))
            throw new InvalidDataException("Select an exported Salamander REGEDIT4 or Registry Editor Version 5 file.");
        var keys = new Dictionary<string, Dictionary<string, SalamanderValue>>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, SalamanderValue>? current = null;
        // Values are recorded only while current points at a supported key; any other section
        // header sets current to null so its values are dropped.
        for (string? raw = reader.ReadLine(); raw is not null; raw = reader.ReadLine())
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            // Only lines with both brackets are headers; lines like the header's own text or blank
            // lines never reach the value parser because current is still null before the first
            // supported section.
            if (line[0] == '[' && line[^1] == ']')
            {
                string name = line[1..^1];
                current = null;
                if (name.StartsWith(SalamanderRoot, StringComparison.OrdinalIgnoreCase))
                {
                    name = name[SalamanderRoot.Length..];
                    // Besides the three fixed keys, only Hot Paths subkeys numbered 0 to 30 are
                    // kept; the continue inside leaves current null for everything else.
                    if ((name.Equals("Configuration", StringComparison.OrdinalIgnoreCase) ||
                         name.Equals("Left Panel", StringComparison.OrdinalIgnoreCase) ||
                         name.Equals("Right Panel", StringComparison.OrdinalIgnoreCase)) == false)
                    {
                        if (!name.StartsWith("Hot Paths\\", StringComparison.OrdinalIgnoreCase) ||
                            Number(name[10..]) is not { } slot || slot is < 0 or > 30)
                            continue;
                    }
                    // A key that appears twice merges into one dictionary, with later values
                    // replacing earlier ones.
                    if (!keys.TryGetValue(name, out current)) keys[name] = current = new(StringComparer.OrdinalIgnoreCase);
                }
                continue;
            }
            // A value line must start with a quoted name followed by '='; anything else, including
            // default values and continuation lines, is ignored.
            if (current is null || !ReadRegistryString(line, out string valueName, out int end)) continue;
            string valueText = line[end..].TrimStart();
            if (!valueText.StartsWith('=')) continue;
            valueText = valueText[1..].TrimStart();
            // A quoted string is accepted only when the closing quote ends the line; otherwise a
            // dword: value is parsed as hex into Dword, and every other registry type is skipped.
            if (ReadRegistryString(valueText, out string text, out end) && end == valueText.Length) current[valueName] = new(text, null);
            else if (valueText.StartsWith("dword:", StringComparison.OrdinalIgnoreCase) &&
                     uint.TryParse(valueText.AsSpan(6), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint number))
                current[valueName] = new(null, number);
        }
        // No supported key at all means the file is rejected rather than producing an empty
        // review.
        if (keys.Count == 0) throw new InvalidDataException("This export has no supported Altap Salamander 4.0 settings.");
        var config = keys.GetValueOrDefault("Configuration");
        // The newer-on-top flag is read once and applied to both panels' date sorting in
        // ReadSalamanderPanel.
        bool newerOnTop = SalamanderFlag(config, "Sort Newer On Top") == true;
        review.AddWorkspace("Salamander", ReadSalamanderPanel(keys.GetValueOrDefault("Left Panel"), newerOnTop, review),
            ReadSalamanderPanel(keys.GetValueOrDefault("Right Panel"), newerOnTop, review), SalamanderFlag(config, "Right Panel Focused") == true, false);
        review.Preference(ImportedPreference.Toolbar, SalamanderFlag(config, "Show Top ToolBar"));
        review.Preference(ImportedPreference.CommandLine, SalamanderFlag(config, "Command Line"));
        review.Preference(ImportedPreference.FunctionKeys, SalamanderFlag(config, "Show Bottom ToolBar"));
        review.Preference(ImportedPreference.NaturalSort, SalamanderFlag(config, "Sort Detects Numbers"));
        if (OperatingSystem.IsWindows())
            review.Preference(ImportedPreference.ShowHidden, SalamanderFlag(config, "Hide Hidden and System Files and Directories") is { } hide ? !hide : null);
        // Slots 1 to 9 keep their number, slot 10 becomes slot 0, and 11 to 30 are imported
        // without a slot; an empty slot 10 falls back to the key numbered 0, so either numbering
        // can fill slot 0.
        for (int slot = 1; slot <= 30; slot++)
        {
            var values = keys.GetValueOrDefault("Hot Paths\\" + slot.ToString(CultureInfo.InvariantCulture));
            if (slot == 10 && string.IsNullOrEmpty(values?.GetValueOrDefault("Path")?.Text))
                values = keys.GetValueOrDefault("Hot Paths\\0");
            review.AddBookmark(
                values?.GetValueOrDefault("Path")?.Text,
                values?.GetValueOrDefault("Name")?.Text,
                slot: slot == 10 ? 0 : slot < 10 ? slot : null);
        }
    }

    /// <summary>
    /// Parses a quoted registry string starting at the first character, unescaping only \" and \\;
    /// any other backslash sequence or a missing closing quote returns false. end is the index just
    /// past the closing quote: for the text "ab" = x, value is ab and end is 4.
    /// </summary>
    private static bool ReadRegistryString(string text, out string value, out int end)
    {
        value = "";
        end = 0;
        if (!text.StartsWith('"')) return false;
        var result = new StringBuilder();
        for (int index = 1; index < text.Length; index++)
        {
            if (text[index] == '"') { value = result.ToString(); end = index + 1; return true; }
            // The pre-increment moves past the backslash so the escaped character is appended
            // below; a backslash at the very end fails the parse.
            if (text[index] == '\\' && (++index == text.Length || text[index] is not '"' and not '\\')) return false;
            result.Append(text[index]);
        }
        return false;
    }

    /// <summary>
    /// Only dword values of exactly 0 or 1 count; string values, other numbers or a missing entry
    /// give null.
    /// </summary>
    private static bool? SalamanderFlag(Dictionary<string, SalamanderValue>? values, string name) =>
        values?.GetValueOrDefault(name)?.Dword is 0 ? false : values?.GetValueOrDefault(name)?.Dword is 1 ? true : null;

    /// <summary>
    /// Builds a one-tab panel from a panel key's Path and Sort Type, with the direction from
    /// Reverse Sort.
    /// </summary>
    private static PanelState? ReadSalamanderPanel(Dictionary<string, SalamanderValue>? panel, bool newerOnTop, ImportReview review)
    {
        if (panel is null) return null;
        uint? mode = panel.GetValueOrDefault("Sort Type")?.Dword;
        SortField? field = mode switch
        {
            0u => SortField.Name,
            1u => SortField.Extension,
            2u => SortField.Modified,
            3u => SortField.Size,
            4u => SortField.Attributes,
            _ => null,
        };
        // Only modes above 4 earn a note; a missing Sort Type leaves the field null silently.
        if (mode is > 4) review.Note("Some Salamander sort modes have no LanteZo equivalent.");
        // The XOR lets newer-on-top flip date sorting: Modified with both Reverse Sort and
        // newer-on-top set ends up ascending, and with only one of them set, descending.
        bool reverse = (SalamanderFlag(panel, "Reverse Sort") == true) ^
                       (field is SortField.Modified && newerOnTop);
        return Panel([FolderTab(review, panel.GetValueOrDefault("Path")?.Text, null, field, reverse)], 0, review);
    }

    /// <summary>
    /// Handles two INI shapes: a tab export, recognised by activetabs or inactivetabs sections and
    /// imported as one workspace named after the file, and a full profile with left and right
    /// panels, layout flags and a directory hotlist. A hotlist redirected to another INI file is
    /// read from that sibling file.
    /// </summary>
    private static void ReadTotalCommander(string path, int? codePage, ImportReview review)
    {
        Dictionary<string, Dictionary<string, string>> sections = ReadTotalCommanderIni(path, codePage);
        if (sections.Count == 0) throw new InvalidDataException("This file has no recognized Total Commander sections.");
        var activeTabs = sections.GetValueOrDefault("activetabs");
        var inactiveTabs = sections.GetValueOrDefault("inactivetabs");
        if (activeTabs is not null || inactiveTabs is not null)
        {
            PanelState? active = ReadTotalPanel(activeTabs, null, false, review);
            PanelState? inactive = ReadTotalPanel(inactiveTabs, null, false, review);
            // With only one group present its panel goes into the first slot and the order is
            // marked unknown, since it cannot be told which side it came from.
            ImportedPanelOrder order = active is null || inactive is null ? ImportedPanelOrder.Unknown : ImportedPanelOrder.Known;
            review.AddWorkspace(Path.GetFileNameWithoutExtension(path), active ?? inactive, active is null ? null : inactive, false, false, order);
            // The note is added only when an inactive group section existed and exactly one of the
            // two panels survived.
            if (inactiveTabs is not null && (active is null) != (inactive is null))
                review.Note("Only one group in the tab export contained importable folders.");
            return;
        }
        var configuration = sections.GetValueOrDefault("Configuration");
        var layout = sections.GetValueOrDefault("Layout");
        review.AddWorkspace("Total Commander",
            ReadTotalPanel(sections.GetValueOrDefault("LeftTabs"), sections.GetValueOrDefault("Left"), true, review),
            ReadTotalPanel(sections.GetValueOrDefault("RightTabs"), sections.GetValueOrDefault("Right"), true, review),
            Bit(Number(configuration?.GetValueOrDefault("ActiveRight"))) == true);
        review.Preference(ImportedPreference.Toolbar, Bit(Number(layout?.GetValueOrDefault("ButtonBar"))));
        review.Preference(ImportedPreference.CommandLine, Bit(Number(layout?.GetValueOrDefault("CmdLine"))));
        review.Preference(ImportedPreference.FunctionKeys, Bit(Number(layout?.GetValueOrDefault("KeyButtons"))));
        var hotlist = sections.GetValueOrDefault("DirMenu");
        string? redirect = hotlist?.GetValueOrDefault("RedirectSection");
        // "0" and an empty value both mean no redirect; any other value names the file holding the
        // real hotlist.
        if (redirect is not null and not "0" and not "")
        {
            // Only a bare .ini file name in the same folder is followed, and never the selected
            // file itself; the redirected file is decoded with the same code page.
            hotlist = IsIniSibling(redirect) && !Path.GetFileName(path).Equals(redirect, StringComparison.OrdinalIgnoreCase)
                ? ReadCompanion<Dictionary<string, Dictionary<string, string>>>(Path.GetDirectoryName(path)!, redirect,
                    file => ReadTotalCommanderIni(file, codePage), review)?.GetValueOrDefault("DirMenu")
                : null;
            // A redirect that itself redirects again is not followed, so chains and loops end here
            // with a note.
            if (hotlist is null || hotlist.ContainsKey("RedirectSection"))
            {
                review.Note("The redirected directory hotlist could not be included. Select its INI file separately.");
                hotlist = null;
            }
        }
        if (hotlist is not null) ReadTotalHotlist(hotlist, review);
    }

    /// <summary>
    /// Accepts only a plain file name of at most 255 characters ending in .ini: no control
    /// characters, no path separators, no drive colon and no wildcard or quoting characters, so the
    /// result cannot leave the selected file's folder.
    /// </summary>
    private static bool IsIniSibling(string value) =>
        value.Length <= 255 && !value.Any(char.IsControl) &&
        !value.AsSpan().ContainsAny("/\\:<>\"|?*") && value.EndsWith(".ini", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parses the INI into case-insensitive sections and keys, keeping only the listed sections.
    /// Values are decoded one by one through DecodeIniValue, repeated sections merge, and a
    /// repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> ReadTotalCommanderIni(string path, int? codePage)
    {
        (string text, Encoding? legacy) = ReadText(path, codePage, true);
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> known = new(StringComparer.OrdinalIgnoreCase)
            { "Left", "Right", "LeftTabs", "RightTabs", "ActiveTabs", "InactiveTabs", "Configuration", "Layout", "DirMenu" };
        Dictionary<string, string>? current = null;
        using var reader = new StringReader(text);
        for (string? raw = reader.ReadLine(); raw is not null; raw = reader.ReadLine())
        {
            // Only spaces and tabs are trimmed here, so other whitespace characters stay part of
            // keys and values.
            string line = raw.Trim(' ', '\t');
            // Lines starting with '#' or ';' are comments.
            if (line.Length == 0 || line[0] is '#' or ';') continue;
            if (line[0] == '[' && line[^1] == ']')
            {
                string name = line[1..^1].Trim();
                // An unknown section sets current to null, so its keys are skipped until the next
                // known header.
                current = known.Contains(name)
                    ? sections.TryGetValue(name, out var values) ? values : sections[name] = new(StringComparer.OrdinalIgnoreCase)
                    : null;
                continue;
            }
            int equals = line.IndexOf('=');
            // A line needs a non-empty key before '='; lines with no '=' or a leading '=' are
            // ignored.
            if (current is not null && equals > 0)
                current[line[..equals].Trim()] = DecodeIniValue(line[(equals + 1)..].Trim(' ', '\t'), legacy);
        }
        return sections;
    }

    /// <summary>
    /// Builds one panel from a tab section and, for a profile, the panel section holding the folder
    /// that was active. Numbered tabs come from keys like 0_path, 1_path, with sort field,
    /// descending flag and lock mode at positions 1, 2 and 5 of the '|'-separated options.
    /// </summary>
    private static PanelState? ReadTotalPanel(Dictionary<string, string>? tabs, Dictionary<string, string>? panel, bool profile, ImportReview review)
    {
        if (tabs is null && panel is null) return null;
        int active = Number(tabs?.GetValueOrDefault("activetab")) ?? 0;
        var rows = new List<TabState>();
        // NumberedKeys orders keys by their number, so 10_path follows 2_path; removing the
        // five-character _path suffix leaves the prefix used to find the matching options and
        // caption.
        if (tabs is not null) foreach (string key in NumberedKeys(tabs, "", "_path"))
        {
            string prefix = key[..^5];
            string[] options = tabs.GetValueOrDefault(prefix + "_options")?.Split('|') ?? [];
            int lockedTab = Number(options.ElementAtOrDefault(5)) ?? 0;
            NoteTotalLock(review, lockedTab);
            rows.Add(FolderTab(review, tabs[key], tabs.GetValueOrDefault(prefix + "_caption"),
                TotalSort(Number(options.ElementAtOrDefault(1)), review), Bit(Number(options.ElementAtOrDefault(2))) == true, lockedTab));
        }
        if (profile)
        {
            string? directory = panel?.GetValueOrDefault("path");
            if (directory is not null || rows.Count > 0)
            {
                // The panel's folder is inserted at the activetab position, clamped into range:
                // with three numbered tabs and activetab 5 it is appended as the fourth tab and
                // selected.
                active = Math.Clamp(active, 0, rows.Count);
                int lockedPanel = Number(tabs?.GetValueOrDefault("activelocked")) ?? 0;
                NoteTotalLock(review, lockedPanel);
                rows.Insert(active, FolderTab(review, directory, tabs?.GetValueOrDefault("activecaption"),
                    TotalSort(Number(panel?.GetValueOrDefault("sortorder")), review),
                    Bit(Number(panel?.GetValueOrDefault("negative Sortorder"))) == true, lockedPanel));
            }
        }
        return Panel(rows, active, review);
    }

    /// <summary>
    /// Maps sort modes 0 to 4; a missing mode gives null without a note, and any other number gives
    /// null with a note.
    /// </summary>
    private static SortField? TotalSort(int? mode, ImportReview review)
    {
        if (mode is < 0 or > 4) review.Note("Some Total Commander sort modes have no LanteZo equivalent.");
        return mode switch { 0 => SortField.Name, 1 => SortField.Extension, 2 => SortField.Size, 3 => SortField.Modified, 4 => SortField.Type, _ => null };
    }

    /// <summary>
    /// Lock 1 is strict, 2 allows folder changes and maps to return-to-root, and any other non-zero
    /// value is unsupported; FolderTab applies the same numbers.
    /// </summary>
    private static void NoteTotalLock(ImportReview review, int lockMode)
    {
        if (lockMode == 1) review.Note("Strictly locked tabs use LanteZo’s navigation lock. Changing folders opens another tab.");
        else if (lockMode == 2) review.Note("Locks that allow directory changes use LanteZo’s return-to-root lock.");
        else if (lockMode != 0) review.Note("Some Total Commander tab lock modes have no LanteZo equivalent.");
    }

    /// <summary>
    /// Walks menuN entries in numeric order with their cmdN commands. Only commands of the form cd
    /// followed by whitespace and a folder become bookmarks; entries without a command are skipped
    /// silently and other commands with a note.
    /// </summary>
    private static void ReadTotalHotlist(Dictionary<string, string> hotlist, ImportReview review)
    {
        var groups = new List<string>();
        int depth = 0;
        foreach (string key in NumberedKeys(hotlist, "menu", ""))
        {
            string index = key[4..];
            string name = RemoveMenuAccelerators(hotlist[key]);
            if (HotlistGroup(name, groups, ref depth)) continue;
            string? command = hotlist.GetValueOrDefault("cmd" + index);
            if (string.IsNullOrEmpty(command)) continue;
            // The length check guarantees there is at least one character after "cd" and the
            // separator before the folder is read.
            if (command.Length <= 3 || !command.StartsWith("cd", StringComparison.OrdinalIgnoreCase) || !char.IsWhiteSpace(command[2]))
            { review.Note("Some Total Commander hotlist entries were commands and were skipped."); continue; }
            string location = command[3..].Trim();
            // One pair of surrounding quotes is removed, so cd "C:\My Files" yields C:\My Files.
            if (location.StartsWith('"') && location.EndsWith('"') && location.Length > 1) location = location[1..^1];
            review.AddBookmark(location, name, groups);
            if (!string.IsNullOrEmpty(hotlist.GetValueOrDefault("path" + index)))
                review.Note("Total Commander’s paired hotlist destinations are omitted. Each bookmark opens one folder.");
        }
    }

    /// <summary>
    /// Removes the '&amp;' accelerator markers from a menu label; the character after each '&amp;'
    /// is kept literally and a trailing '&amp;' is dropped, so "&amp;Docs &amp;&amp; Files" becomes
    /// "Docs &amp; Files".
    /// </summary>
    private static string RemoveMenuAccelerators(string name)
    {
        var result = new StringBuilder(name.Length);
        for (int index = 0; index < name.Length; index++)
        {
            if (name[index] == '&' && ++index == name.Length) break;
            result.Append(name[index]);
        }
        return result.ToString();
    }

    /// <summary>
    /// Yields keys shaped prefix + number + suffix, case-insensitively and sorted by the number;
    /// keys whose middle part is not a non-negative integer are left out. For example menu3, menu12
    /// and menuX with prefix "menu" give menu3 then menu12.
    /// </summary>
    private static IEnumerable<string> NumberedKeys(Dictionary<string, string> section, string prefix, string suffix) =>
        section.Keys.Where(key => key.Length > prefix.Length + suffix.Length &&
                key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            .Select(key => (Index: Number(key[prefix.Length..^suffix.Length]) ?? -1, Key: key))
            .Where(item => item.Index >= 0)
            .OrderBy(item => item.Index)
            .Select(item => item.Key);

    /// <summary>
    /// One registry value: a quoted string fills Text and a dword fills Dword, and the parser never
    /// sets both.
    /// </summary>
    private sealed record SalamanderValue(string? Text, uint? Dword);
}
