using System.Runtime.Versioning;

namespace LanteZo.Core.FileSystem;

// Keys that are equal for two paths naming the same file, as far as the
// case rule of the file's folder decides.
[SupportedOSPlatform("windows")]
public sealed class SameFileKeys
{
    readonly Dictionary<string, StringComparer> _rules = new(StringComparer.Ordinal);

    public string? Of(string path)
    {
        var directory = Path.GetDirectoryName(path);
        // A root path has no folder and gets no key.
        if (directory is null) return null;

        // Ask once per folder: one comparer covers every name in it.
        if (!_rules.TryGetValue(directory, out var comparer))
            _rules[directory] = comparer = WindowsCaseSensitivity.NamesIn(directory);

        // Names in a case-insensitive folder key by their upper-case form.
        var name = Path.GetFileName(path);
        // NUL cannot occur in a path, so it keeps folder and name apart. The folder part keeps its
        // spelling, case included.
        return directory + '\0' + (comparer == StringComparer.OrdinalIgnoreCase ? name.ToUpperInvariant() : name);
    }
}
