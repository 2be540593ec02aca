using System.Globalization;
using System.Text;

namespace LanteZo.Core.Records;

/// <summary>How record readers write sizes, names from the disk, and long notes.</summary>
public static class RecordText
{
    /// <summary>A byte count exactly, and in binary units past a kibibyte: "1,536 bytes (1.5 KiB)".</summary>
    public static string Bytes(long bytes)
    {
        var exact = bytes.ToString("N0", CultureInfo.CurrentCulture) + (bytes == 1 ? " byte" : " bytes");
        if (Math.Abs(bytes) < 1024) return exact;
        string[] units = ["KiB", "MiB", "GiB", "TiB", "PiB", "EiB"];
        double value = bytes;
        int unit = -1;
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return exact + " (" + value.ToString("0.#", CultureInfo.CurrentCulture) + " " + units[unit] + ")";
    }

    /// <summary>A name read from the disk with every control or invisible character shown as its code
    /// point, so a name cannot hide or forge text around it.</summary>
    public static string Visible(string text)
    {
        var shown = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                shown.Append(c).Append(text[++i]);
                continue;
            }
            var category = char.GetUnicodeCategory(c);
            if (char.IsControl(c) || char.IsSurrogate(c) || category is UnicodeCategory.Format
                or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator)
                shown.Append("<U+").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture)).Append('>');
            else
                shown.Append(c);
        }
        return shown.ToString();
    }

    /// <summary>Breaks a note into lines of at most <paramref name="width"/> characters at spaces. The first
    /// line starts with <paramref name="marker"/>; the others are indented by its width.</summary>
    public static IEnumerable<string> Wrap(string text, int width, string marker = "")
    {
        var indent = new string(' ', marker.Length);
        var line = new StringBuilder(marker);
        bool empty = true;
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!empty && line.Length + 1 + word.Length > width)
            {
                yield return line.ToString();
                line.Clear().Append(indent);
                empty = true;
            }
            if (!empty) line.Append(' ');
            line.Append(word);
            empty = false;
        }
        if (!empty) yield return line.ToString();
    }
}
