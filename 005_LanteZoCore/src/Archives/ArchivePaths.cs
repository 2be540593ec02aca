using System.Linq;

namespace LanteZo.Core.Archives;

/// <summary>
/// Validation for archive member names, which must be plain, forward-slash-separated, relative paths.
/// </summary>
public static class ArchivePaths
{
    /// <summary>
    /// The largest number of '/'-separated segments a member name may have.
    /// </summary>
    public const int MaxMemberSegments = 256;

    /// <summary>True if a '/'-separated member has more than <see cref="MaxMemberSegments"/> segments.</summary>
    public static bool TooDeep(string member)
    {
        var depth = 1;
        // Trailing slashes are trimmed first, so "a/b/" counts as 2 segments and "a/b/c" as 3.
        foreach (var c in member.AsSpan().TrimEnd('/'))
        {
            if (c == '/')
            {
                depth++;
            }
        }
        return depth > MaxMemberSegments;
    }

    /// <summary>The reason a new member name is unacceptable, or null if it is acceptable.</summary>
    public static string? Problem(string member)
    {
        if (member.Length == 0)
        {
            return "The name is empty.";
        }
        if (member.Length > 32000)
        {
            return "The path is too long.";
        }
        // This is checked before splitting, so a name with many slashes is rejected without
        // building a string for every part.
        if (TooDeep(member))
        {
            return "The path has too many folders.";
        }
        // A colon at index 1 rejects drive-letter forms such as "C:x".
        if (member.StartsWith('/') || member.EndsWith('/') || member.Contains('\\') || (member.Length > 1 && member[1] == ':'))
        {
            return "Use a relative path with '/' between folders.";
        }
        foreach (var part in member.Split('/'))
        {
            // Leading and trailing slashes were rejected above, so an empty part here means "//"
            // inside the name.
            if (part.Length == 0 || part is "." or "..")
            {
                return "Empty, \".\", and \"..\" path parts are not allowed.";
            }
            if (part.Any(c => c < 0x20 || c is '"' or '*' or ':' or '<' or '>' or '?' or '|'))
            {
                return "\"" + part + "\" contains characters that are not valid in file names.";
            }
        }
        return null;
    }

    /// <summary>The canonical form of a member name: backslashes replaced with forward slashes.</summary>
    public static string Normalize(string name)
    {
        // Only separators change, so the result still needs checking with Problem.
        return name.Replace('\\', '/');
    }
}
