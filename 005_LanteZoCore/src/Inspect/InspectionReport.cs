using System.Text;

namespace LanteZo.Core.Inspect;

/// <summary>
/// What an inspector found in one file: its format, warnings about it, and sections of fields,
/// tables and free lines. Rendered as text one line per entry, in the order a reader hears it.
/// </summary>
public sealed record InspectionReport(string Format, IReadOnlyList<InspectionSection> Sections, IReadOnlyList<string> Warnings)
{
    /// <summary>A report without warnings.</summary>
    public InspectionReport(string Format, IReadOnlyList<InspectionSection> Sections) : this(Format, Sections, []) { }

    /// <summary>The report as lines: the format, each warning, then every section depth first.</summary>
    public IReadOnlyList<InspectionLine> ToLines()
    {
        var lines = new List<InspectionLine> { new(Format, InspectionLineKind.Identity) };
        foreach (var warning in Warnings)
            lines.Add(new("⚠ " + warning, InspectionLineKind.Caution));
        foreach (var section in Sections)
            Add(lines, section, 0);
        return lines;
    }

    /// <summary>The lines of <see cref="ToLines"/>, each ended by a newline.</summary>
    public string ToText()
    {
        var text = new StringBuilder();
        foreach (var line in ToLines()) text.Append(line.Text).Append('\n');
        return text.ToString();
    }

    private static void Add(List<InspectionLine> lines, InspectionSection section, int depth)
    {
        var indent = new string(' ', depth * 2);
        // Each section opens with a blank separator line.
        lines.Add(new(string.Empty));
        lines.Add(new(indent + section.Title, InspectionLineKind.Section));
        var width = section.Fields.Count == 0 ? 0 : section.Fields.Max(field => field.Name.Length);
        foreach (var (name, value) in section.Fields)
        {
            var label = indent + "  " + name.PadRight(width) + "  ";
            lines.Add(new(label + value, InspectionLineKind.FactAligned, label.Length));
        }
        if (section.Table is { } table)
        {
            if (section.Fields.Count > 0) lines.Add(new(string.Empty));
            var widths = table.Columns.Select((column, index) =>
                Math.Max(column.Length, table.Rows.Select(row => index < row.Length ? row[index].Length : 0).DefaultIfEmpty(0).Max())).ToArray();
            string Row(IReadOnlyList<string> cells) => indent + "  " + string.Join("  ",
                widths.Select((columnWidth, index) => (index < cells.Count ? cells[index] : string.Empty).PadRight(columnWidth))).TrimEnd();
            lines.Add(new(Row(table.Columns), InspectionLineKind.Table));
            lines.Add(new(indent + "  " + string.Join("  ", widths.Select(columnWidth => new string('-', columnWidth))), InspectionLineKind.Table));
            foreach (var row in table.Rows)
                lines.Add(new(Row(row), InspectionLineKind.Table));
            if (table.More is { } more) lines.Add(new(indent + "  " + more));
        }
        if (section.Lines.Count > 0)
        {
            if (section.Fields.Count > 0 || section.Table is not null) lines.Add(new(string.Empty));
            foreach (var line in section.Lines)
                lines.Add(new(indent + "  " + line, line.StartsWith("⚠ ", StringComparison.Ordinal) ? InspectionLineKind.Caution : InspectionLineKind.Plain));
        }
        foreach (var child in section.Children)
            Add(lines, child, depth + 1);
    }
}

/// <summary>One titled part of a report: named fields, an optional table, free lines and subsections.</summary>
public sealed record InspectionSection(string Title, IReadOnlyList<(string Name, string Value)> Fields)
{
    public InspectionTable? Table { get; init; }
    public IReadOnlyList<string> Lines { get; init; } = [];
    public IReadOnlyList<InspectionSection> Children { get; init; } = [];
}

/// <summary>A table of a section; More tells of rows left out.</summary>
public sealed record InspectionTable(IReadOnlyList<string> Columns, IReadOnlyList<string[]> Rows)
{
    public string? More { get; init; }
}

/// <summary>One rendered line of a report. ValueColumn is where the value of an aligned fact starts.</summary>
public sealed record InspectionLine(string Text, InspectionLineKind Kind = InspectionLineKind.Plain, int ValueColumn = -1);

/// <summary>What a rendered report line is, which decides how a viewer draws it.</summary>
public enum InspectionLineKind
{
    Plain,
    Identity,
    Section,
    FactAligned,
    Table,
    Hex,
    GeneratedPreview,
    Caution,
    ProcessRefused,
    Truncation,
}
