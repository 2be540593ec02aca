using System.Text;

namespace LanteZo.Archives.Cab;

internal static partial class PeCabinetLocator
{
    private const int MaxNamePart = 48;

    /// <summary>
    /// Makes a resource's type, name or language text usable in a listed file name: letters,
    /// digits, '.', '-' and '_' stay, anything else becomes '_', and the part is cut to 48
    /// characters. Empty text becomes "_".
    /// </summary>
    private static string Safe(string text)
    {
        var safe = new StringBuilder(Math.Min(text.Length, MaxNamePart));
        foreach (char c in text)
        {
            if (safe.Length == MaxNamePart) break;
            safe.Append(char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' ? c : '_');
        }
        // A part made only of dots could read as a relative path segment.
        string result = safe.ToString();
        return result.Length == 0 || result.Trim('.').Length == 0 ? "_" + result : result;
    }
}
