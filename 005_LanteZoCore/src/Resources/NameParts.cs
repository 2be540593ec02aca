namespace LanteZo.Core.Resources;

/// <summary>
/// File-name splitting: the extension is what follows the <em>last</em> '.' and
/// everything before it — dots included — is the stem. A name whose only dot leads,
/// or that ends in a dot, has no extension (".gitignore", "setup.py.").
/// </summary>
public static class NameParts
{
    public static string GetExtension(string name)
    {
        var dot = name.LastIndexOf('.');
        // The dot > 0 test rules out a leading dot. Examples: "a.tar.gz" gives "gz", while
        // ".gitignore" and "setup.py." give an empty extension.
        return dot is > 0 && dot != name.Length - 1 ? name[(dot + 1)..] : string.Empty;
    }

    public static ReadOnlySpan<char> GetExtension(ReadOnlySpan<char> name)
    {
        var dot = name.LastIndexOf('.');
        return dot is > 0 && dot != name.Length - 1 ? name[(dot + 1)..] : [];
    }

    public static string GetStem(string name)
    {
        var dot = name.LastIndexOf('.');
        // A trailing dot still splits here, so "setup.py." gives "setup.py". With no dot, or only
        // a leading one, the whole name is returned.
        return dot > 0 ? name[..dot] : name;
    }

    public static ReadOnlySpan<char> GetStem(ReadOnlySpan<char> name)
    {
        var dot = name.LastIndexOf('.');
        return dot > 0 ? name[..dot] : name;
    }
}
