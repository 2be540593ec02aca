using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

/// <summary>Resolving the relative path a creation step recorded against the current
/// destination.</summary>
public static class RelativeFolders
{
    /// <summary>The path under the destination; throws with the refusal reason.</summary>
    /// <remarks>
    /// A recorded path that escapes the destination (a tampered journal, a link
    /// replacing the prefix) is refused rather than followed outside it.
    /// </remarks>
    public static string Resolve(string destination, string relative)
    {
        var current = destination;
        // Both separators split the path and empty segments are dropped, so "a//b\\c" gives three
        // names and an empty path resolves to the destination itself.
        foreach (var name in relative.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (SafeNames.Validate(name) is { } problem)
                throw new ArgumentException($"The folder \"{name}\" is not recreated: {problem}");

            current = Path.Combine(current, name);
        }

        // Checked once on the joined result; the unnormalized combined path is what gets returned.
        if (!PathUtil.IsSameOrUnder(Path.GetFullPath(current), destination))
            throw new ArgumentException("The folder would escape the destination.");

        return current;
    }
}
