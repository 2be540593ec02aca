/*
 * Builds a text list of a folder's entries by filling a brace-delimited line template once per
 * entry, optionally descending into subfolders or keeping only a given selection. GenerateAsync
 * validates the rule, then walks folders depth-first with an explicit stack. It enumerates each
 * folder through its provider into a Collector, sorts the entries the way the panel does, filters
 * them, and formats one line per kept entry. Parse handles all template syntax for Validate, the
 * scan for {Created}, and Format, and a callback supplies each field's text. Exceeding any size,
 * count or depth limit throws instead of returning a partial list.
 */
using System.Globalization;
using System.Text;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Operations;

/// <summary>
/// By default a rule lists files and folders of the starting folder only. A rule that excludes both
/// is rejected by Validate.
/// </summary>
public sealed record FileListRule(
    string Name,
    string Template,
    bool Recursive = false,
    bool IncludeFiles = true,
    bool IncludeFolders = true)
{
    /// <summary>Choices exposed in the user interface.</summary>
    public static readonly FileListRule[] BuiltIns =
    [
        new("Names and folders", "{RelativePath}"),
        new("All info", "{Type}\t{Size}\t{Modified}\t{RelativePath}"),
        new("Files only", "{RelativePath}", IncludeFolders: false),
        new("Full paths", "{Path}")
    ];
}

public static class FileListExport
{
    /// <summary>
    /// Counts files and folders across the whole walk, including entries that are filtered out of
    /// the output. The Collector also applies this limit to a single folder.
    /// </summary>
    public const int MaxEntries = 100_000;
    /// <summary>
    /// Checked against the string length while lines are appended, and against the UTF-8 byte count
    /// of the finished text.
    /// </summary>
    public const int MaxCharacters = 8 * 1024 * 1024;
    public const int MaxDepth = 64;

    /// <summary>
    /// Field names are matched case-insensitively, so Format lowercases each token before its
    /// switch.
    /// </summary>
    private static readonly HashSet<string> Tokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "Name", "Filename", "Ext", "Size", "Modified", "Created", "Path", "RelativePath", "Type"
    };

    /// <summary>Returns null when the rule is valid.</summary>
    public static string? Validate(FileListRule rule)
    {
        if (!rule.IncludeFiles && !rule.IncludeFolders) return "Include files, folders, or both.";
        if (string.IsNullOrWhiteSpace(rule.Template)) return "Enter a line format.";
        if (rule.Template.Length > 4096)
            return "The line format is too long (4,096 characters maximum).";
        try
        {
            // A callback that returns empty text checks only syntax and field names, without
            // needing any entry data.
            _ = Parse(rule.Template, static _ => string.Empty);
            return null;
        }
        catch (FormatException error)
        {
            return error.Message;
        }
    }

    /// <summary>
    /// Generates the file list beneath <paramref name="root"/>, or for the
    /// selected items only. Folders are read through the panel's providers and
    /// sorted the same way as the panel displays them.
    /// </summary>
    public static async Task<string> GenerateAsync(
        ProviderRegistry providers,
        Location root,
        IReadOnlyCollection<ItemRef>? selected,
        FileListRule rule,
        CancellationToken cancellationToken)
    {
        var validationError = Validate(rule);
        if (validationError is not null) throw new FormatException(validationError);
        if (root.Scheme is not "fs" and not "zip" and not "arc" and not "ftp"
            and not "sftp" and not "mtp")
            throw new NotSupportedException(
                "Create file list works in folders, archives, and connected file panels.");

        var output = new StringBuilder();
        var count = 0;
        var pending = new Stack<(Location Folder, string Prefix, int Depth,
            HashSet<ItemRef>? Selection)>();
        // A null selection means the whole folder. Matched items are removed from this copy, so
        // anything left over shows up at the end of the root folder.
        var requestedSelection = selected is null ? null : new HashSet<ItemRef>(selected);
        if (requestedSelection is { Count: 0 })
            throw new InvalidOperationException("Select or focus a file or folder first.");
        // Only the root carries the selection and starts with an empty relative prefix at depth 0.
        // Subfolders are pushed with no selection, so their contents are listed in full.
        pending.Push((root, string.Empty, 0, requestedSelection));

        var created = false;
        // Parses the template once just to learn whether {Created} appears, so birth times are
        // requested from providers only when needed.
        _ = Parse(rule.Template, token =>
        {
            created |= token.Equals("created", StringComparison.OrdinalIgnoreCase);
            return string.Empty;
        });

        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (folder, prefix, depth, requested) = pending.Pop();
            var provider = providers.For(folder);
            if ((provider.GetCapabilities(folder) & LocationCapabilities.Enumerate) == 0)
                throw new NotSupportedException("This folder cannot be listed completely.");

            // A new Collector is used for each folder, so its entry limit and its issue list apply
            // to that folder alone.
            var sink = new Collector(cancellationToken) { IncludeBirthTimes = created };
            await provider.EnumerateAsync(folder, sink, cancellationToken).ConfigureAwait(false);
            // A single unreadable folder aborts the whole export rather than leaving gaps in the
            // list.
            if (sink.Issues.Count > 0)
                throw new IOException("The list was not exported because a folder could not be read: "
                                      + sink.Issues[0]);

            // Exactly match the panel display sort while collecting completely.
            var children = new List<(Location Child, string ChildPrefix)>();
            // Folders come first, then names in case-insensitive order. The ordinal comparison
            // breaks ties, so "Readme" and "readme" always come out in the same order.
            foreach (var entry in sink.Entries
                         .OrderBy(static e => e.Kind == EntryKind.Directory ? 0 : 1)
                         .ThenBy(static e => e.Name, StringComparer.OrdinalIgnoreCase)
                         .ThenBy(static e => e.Name, StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (entry.Kind == EntryKind.Parent) continue;
                var itemRef = provider.GetItemRef(folder, entry);
                // Remove both tests whether the item is selected and marks it as found.
                if (requested is not null && !requested.Remove(itemRef)) continue;
                // The check runs before any filtering, so files hidden by IncludeFiles still count
                // toward the limit.
                if (entry.Kind is EntryKind.File or EntryKind.Directory && ++count > MaxEntries)
                    throw new InvalidDataException(
                        $"The list exceeds {MaxEntries:N0} entries. Narrow the selection.");
                // For example, the prefix "docs/" and the name "a.txt" give "docs/a.txt".
                var relative = prefix + entry.Name;

                if ((entry.Kind == EntryKind.File && rule.IncludeFiles)
                    || (entry.Kind == EntryKind.Directory && rule.IncludeFolders))
                {
                    // Without a file-system path, the display path loses its trailing separators
                    // before one "/" is added. For example, "/pub/" and "x" give "/pub/x".
                    var path = itemRef.FileSystemPath
                               ?? provider.GetDisplayPath(folder).TrimEnd('/', '\\') + "/" + entry.Name;
                    var line = Format(rule.Template, entry, path, relative);
                    // The check runs before appending and counts the newline, so the output never
                    // passes the limit.
                    if (output.Length + line.Length + Environment.NewLine.Length > MaxCharacters)
                        throw new InvalidDataException(
                            "The list exceeds 8 million characters. "
                            + "Narrow the selection or line format.");
                    output.Append(line).AppendLine();
                }

                // Linked folders are listed but never entered.
                if (rule.Recursive && entry.Kind == EntryKind.Directory
                                   && !entry.Has(EntryFlags.Link))
                {
                    // The root is at depth 0, so entering a folder that is already at depth 64
                    // throws.
                    if (depth >= MaxDepth)
                        throw new InvalidDataException(
                            "The list exceeds 64 folder levels. Narrow the selection.");
                    var child = provider.GetChildLocation(folder, entry);
                    // A subfolder must stay within the same provider scheme as its parent.
                    if (child is null || child.Scheme != folder.Scheme)
                        throw new IOException("A selected subfolder could not be opened: " + entry.Name);
                    children.Add((child, relative + "/"));
                }
            }
            // Selected items that were not found among the folder's current entries mean the
            // folder changed after the selection was made.
            if (requested is { Count: > 0 })
                throw new IOException("The selection changed while the list was being created. Try again.");

            // Children are pushed in reverse so they pop in sorted order. Each folder's own
            // entries are written before the contents of its subfolders.
            for (var index = children.Count - 1; index >= 0; index--)
                pending.Push((children[index].Child, children[index].ChildPrefix,
                    depth + 1, null));
        }

        var text = output.ToString();
        // Characters outside ASCII take several UTF-8 bytes, so text within the character limit
        // can still be too large here.
        if (Encoding.UTF8.GetByteCount(text) > MaxCharacters)
            throw new InvalidDataException(
                "The list exceeds 8 MiB of UTF-8 text. Narrow the selection or line format.");
        return text;
    }

    /// <summary>
    /// Every field value is escaped. Size is empty for folders and for negative sizes. Dates use an
    /// invariant format with a literal "UTC" suffix. For files, {Filename} gives the stem and {Ext}
    /// the extension.
    /// </summary>
    public static string Format(string template, EntryData entry, string path,
        string relativePath) => Parse(template, token => Escape(token.ToLowerInvariant() switch
        {
            "name" => entry.Name,
            "filename" => entry.Kind == EntryKind.Directory
                ? entry.Name : NameParts.GetStem(entry.Name),
            "ext" => entry.Kind == EntryKind.Directory ? string.Empty : entry.Extension,
            "size" => entry.Size >= 0 && entry.Kind == EntryKind.File
                ? entry.Size.ToString(CultureInfo.InvariantCulture) : string.Empty,
            "modified" => entry.ModifiedUtc?
                .ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture) ?? string.Empty,
            "created" => entry.CreatedUtc?
                .ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture) ?? string.Empty,
            "path" => path,
            "relativepath" => relativePath,
            "type" => entry.Kind == EntryKind.Directory ? "Folder" : "File",
            _ => throw new FormatException("Unknown field {" + token + "}.")
        }));

    /// <summary>
    /// Turns CR, LF and tab into visible escapes, so a name cannot break a line or shift
    /// tab-separated columns.
    /// </summary>
    private static string Escape(string value) => value
        .Replace("\r", @"\r", StringComparison.Ordinal)
        .Replace("\n", @"\n", StringComparison.Ordinal)
        .Replace("\t", @"\t", StringComparison.Ordinal);

    /// <summary>
    /// "{{" and "}}" produce literal braces, and "{Field}" is replaced by the callback's result.
    /// For example, "{{{Name}}}" with the name "a" yields "{a}": the first pair gives "{", then
    /// "{Name}" is replaced, then "}}" gives "}".
    /// </summary>
    private static string Parse(string template, Func<string, string> value)
    {
        var output = new StringBuilder(template.Length);
        for (var index = 0; index < template.Length; index++)
        {
            var character = template[index];
            if (character == '{')
            {
                if (index + 1 < template.Length && template[index + 1] == '{')
                {
                    output.Append('{');
                    index++;
                    continue;
                }
                // A field ends at the first "}", so "{Na{me}" reads as the unknown field "Na{me".
                var close = template.IndexOf('}', index + 1);
                if (close < 0) throw new FormatException("Close each field with }.");
                var token = template[(index + 1)..close];
                if (!Tokens.Contains(token))
                    throw new FormatException("Unknown field {" + token + "}.");
                output.Append(value(token));
                index = close;
            }
            else if (character == '}')
            {
                if (index + 1 < template.Length && template[index + 1] == '}')
                {
                    output.Append('}');
                    index++;
                }
                else throw new FormatException("Use }} for a literal }.");
            }
            else output.Append(character);
        }
        return output.ToString();
    }

    /// <summary>
    /// Buffers a folder's whole listing so GenerateAsync can sort it before writing anything.
    /// </summary>
    private sealed class Collector(CancellationToken cancellationToken) : IEnumerationSink
    {
        public bool Whole => true;
        public bool IncludeBirthTimes { get; init; }
        public List<EntryData> Entries { get; } = [];
        public List<string> Issues { get; } = [];

        public void AddBatch(ReadOnlySpan<EntryData> entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The limit is checked before any entry of the batch is added.
            if (Entries.Count + entries.Length > MaxEntries)
                throw new InvalidDataException("A folder exceeds the file-list entry limit.");
            foreach (var entry in entries) Entries.Add(entry);
        }

        public void ReportIssue(string message)
        {
            // Only the first issue is kept, and that is the one the export error reports.
            if (Issues.Count == 0) Issues.Add(message);
        }
    }
}
