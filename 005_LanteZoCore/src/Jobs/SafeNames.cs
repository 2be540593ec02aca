using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

/// <summary>A name supplied by an archive or journal, validated before it touches the
/// file system.</summary>
public static class SafeNames
{
    /// <summary>The refusal reason for a problematic simple name.</summary>
    public static string? Validate(string name)
    {
        // Refused first, so the later Contains checks never see null.
        if (string.IsNullOrEmpty(name))
            return "the name is empty.";

        // WHY: "." and ".." name no entry of their own; path normalization consumes
        // them, so a chain of "." steps would be validated component by component and
        // still end up joined onto the destination's parent. They are refused as a
        // name, next to actual separators (EXTRACT-01).
        if (name is "." or "..")
            return "\".\" and \"..\" are not allowed.";

        // WHY: the whole segment, and a drive prefix or ADS colon inside it, is made
        // impossible rather than normalized: a normalizer keeps fixes alive forever.
        if (name.Contains('/') || name.Contains('\\'))
            return "the name contains a path separator.";
        // Tested before IsPathRooted, so "C:x" reports the colon reason.
        if (name.Contains(':'))
            return "the name contains ':' (alternate data streams or drive references are not extracted).";
        if (Path.IsPathRooted(name))
            return "absolute paths are not extracted.";

        // A null result means acceptance; Resolve treats any other value as the refusal text.
        return PathUtil.ValidateNewName(name);
    }
}
