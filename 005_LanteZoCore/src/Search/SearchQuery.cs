using System.Text;
using LanteZo.Core.Resources;
using LanteZo.Core.Selection;

namespace LanteZo.Core.Search;

/// <summary>What a Find looks for and where.</summary>
public sealed class SearchQuery
{
    /// <summary>The local folders searched.</summary>
    public IReadOnlyList<string> Roots { get; init; } = [];

    /// <summary>When set, the search runs inside this archive location (of the single root archive) instead.</summary>
    public Location? ArchiveRoot { get; init; }

    /// <summary>The names matched; null matches every name.</summary>
    public Mask? Names { get; init; }

    /// <summary>Text the file content must hold; null searches names only.</summary>
    public string? Text { get; init; }

    public bool MatchCase { get; init; }

    public bool WholeWords { get; init; }

    /// <summary><see cref="Text"/> is a regular expression.</summary>
    public bool Regex { get; init; }

    public bool Recursive { get; init; } = true;

    public bool IncludeHidden { get; init; }

    public bool IncludeDirectories { get; init; } = true;

    /// <summary>When set, the members of archives found are searched by name as well.</summary>
    public ISearchArchiveMembers? Archives { get; init; }

    /// <summary>Reads archive members named in <see cref="WithinResults"/>.</summary>
    public ISearchArchiveMembers? ResultArchives { get; init; }

    /// <summary>Attributes a match must have.</summary>
    public FileAttributes AttributesSet { get; init; }

    /// <summary>Attributes a match must not have.</summary>
    public FileAttributes AttributesClear { get; init; }

    /// <summary>When not empty, only these items are tested (a search within earlier results).</summary>
    public IReadOnlyList<(ItemRef Ref, string Detail)> WithinResults { get; init; } = [];

    /// <summary>When set, a match must carry hidden data (alternate streams or extended attributes) of this kind ("" for any).</summary>
    public string? CarriesHiddenData { get; init; }

    /// <summary>The regular expression that content lines are matched with; null without text.</summary>
    public System.Text.RegularExpressions.Regex? BuildTextPattern()
    {
        if (Text is null) return null;
        var pattern = Regex ? Text : System.Text.RegularExpressions.Regex.Escape(Text);
        if (WholeWords) pattern = @"\b(?:" + pattern + @")\b";
        var options = System.Text.RegularExpressions.RegexOptions.CultureInvariant
            | (MatchCase ? System.Text.RegularExpressions.RegexOptions.None : System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return new System.Text.RegularExpressions.Regex(pattern, options, TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// A one-line description, such as: *.txt containing "draft" in /home/u/docs and subfolders.
    /// <paramref name="shownArchive"/>, when given, names <see cref="ArchiveRoot"/> as the caller shows it.
    /// </summary>
    public string Describe(string? shownArchive = null)
    {
        var text = new StringBuilder(Names?.Text ?? "*");
        if (Text is not null)
            text.Append(" containing ").Append(Regex ? "/" + Text + "/" : "\"" + Text + "\"")
                .Append(MatchCase ? ", case" : "").Append(WholeWords ? ", whole words" : "");
        if (WithinResults.Count > 0) text.Append(" within ").Append(WithinResults.Count).Append(" results");
        else
        {
            text.Append(" in ").Append(ArchiveRoot is { } archive ? shownArchive ?? archive.ToString() : string.Join(", ", Roots));
            if (Recursive) text.Append(" and subfolders");
        }
        if (Archives is not null) text.Append(", inside archives");
        if (IncludeHidden) text.Append(", hidden items included");
        return text.ToString();
    }
}

/// <summary>Reads archive members for a search.</summary>
public interface ISearchArchiveMembers
{
    /// <summary>
    /// The members of the archive <paramref name="archive"/> (below <paramref name="within"/> when
    /// given, all levels when <paramref name="recursive"/>), each with its path for display; null when
    /// the file is no archive this can read.
    /// </summary>
    IEnumerable<(ItemRef Item, string Path)>? Members(ItemRef archive, Location? within, bool recursive, CancellationToken ct);
}
