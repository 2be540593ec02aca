namespace LanteZo.Core.Search;

/// <summary>
/// A folder a search could not read, kept so it can be searched again with other rights: the root
/// the search started from, the folder itself, and how many levels below the root it lies.
/// </summary>
public sealed record SearchRetryFolder(string Root, string Folder, int Depth);

/// <summary>
/// What a search looks for, in a form that can be written out and read back (a retry in another
/// process): the name mask text, the content text and the switches of <see cref="SearchQuery"/>.
/// </summary>
public sealed record SearchCriteria(string? Names, string? Text, bool MatchCase, bool WholeWords, bool Regex,
    bool Recursive, bool IncludeHidden, bool IncludeDirectories);
