using LanteZo.Core.Selection;
using LanteZo.Core.State;

namespace LanteZo.App.Views;

/// <summary>The settings dialog: the pieces its editors share.</summary>
internal static partial class SettingsDialog
{
    /// <summary>
    /// Reads saved filters written one a line as "name = mask". Blank lines and lines starting
    /// with # are skipped. The first problem is returned with the filters read up to it: a line
    /// without "name = mask", a name given twice, or a mask that does not parse.
    /// </summary>
    internal static List<SavedFilter> ParseSavedFilters(string? text, out string? error)
    {
        var filters = new List<SavedFilter>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        error = null;
        string[] lines = (text ?? "").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            int equals = line.IndexOf('=');
            string name = equals < 0 ? "" : line[..equals].Trim();
            string mask = equals < 0 ? "" : line[(equals + 1)..].Trim();
            if (name.Length == 0 || mask.Length == 0)
            {
                error = $"Line {i + 1}: expected name = mask.";
                return filters;
            }
            if (!names.Add(name))
            {
                error = $"Line {i + 1}: the filter \"{name}\" is defined twice.";
                return filters;
            }
            if (!Mask.TryParse(mask, out _, out string? problem))
            {
                error = $"Line {i + 1}: the mask of \"{name}\" is not valid: {problem}";
                return filters;
            }
            filters.Add(new SavedFilter { Name = name, Mask = mask });
        }
        return filters;
    }
}
