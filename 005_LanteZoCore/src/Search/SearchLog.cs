namespace LanteZo.Core.Search;

/// <summary>Why part of a search's scope was not searched, or searched with a caveat.</summary>
public enum SearchLogKind
{
    /// <summary>A folder could not be opened.</summary>
    Inaccessible,
    /// <summary>A file could not be read for its text.</summary>
    Unreadable,
    /// <summary>The user skipped the folder while it was read.</summary>
    Skipped,
    /// <summary>The folder or file disappeared while the search ran.</summary>
    Vanished,
    /// <summary>The item was left out on purpose (a link, or another file system).</summary>
    Excluded,
    /// <summary>An archive could not be read completely.</summary>
    ArchiveIssue,
}

public sealed record SearchLogEntry(SearchLogKind Kind, string Path, string Message);
