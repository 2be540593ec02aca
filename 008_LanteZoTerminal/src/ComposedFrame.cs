using System.Text;

namespace LanteZo.Terminal;

/// <summary>
/// One screen cell: the grapheme it prints (empty on the continuation cells of a wide glyph), what
/// it means, the surface it lies on, and the LS_COLORS entry it takes (1-based; 0 for none).
/// </summary>
internal readonly record struct ComposedCell(string Text, TerminalRole Role, TerminalRegion Region, int Ls = 0);

/// <summary>A composed frame: rows of cells, ready to be painted in a look.</summary>
internal sealed class ComposedFrame(ComposedCell[][] rows)
{
    internal ComposedCell[][] Rows { get; } = rows;

    /// <summary>The printed text, one line a row.</summary>
    internal string Text()
    {
        var text = new StringBuilder();
        for (var y = 0; y < Rows.Length; y++)
        {
            if (y > 0)
                text.Append('\n');
            foreach (var cell in Rows[y])
                text.Append(cell.Text);
        }
        return text.ToString();
    }

    /// <summary>How many cells of a row print a glyph the terminal draws wider than counted.</summary>
    internal static int AmbiguousWideCount(ComposedCell[] row)
        => row.Count(cell => cell.Text.Length > 0 && TerminalText.IsAmbiguousWideElement(cell.Text));

    /// <summary>The style a cell paints in: its LS_COLORS entry where it has one, else its role's.</summary>
    internal static RoleStyle StyleOf(ComposedCell cell, TerminalLook look)
        => cell.Ls > 0 ? look.LsStyle(cell.Ls - 1, cell.Role, cell.Region) : look.Style(cell.Role, cell.Region);
}
