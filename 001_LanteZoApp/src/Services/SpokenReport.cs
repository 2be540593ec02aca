/*
 * Builds a screen-reader phrase for each line of an already rendered inspection report by
 * replaying its layout: format, warnings, then each section depth-first with its fields, table,
 * plain lines and children. Each entry stands for exactly one text line, so entries must be added
 * in the same order and count as the rendered lines. If the count disagrees with the text's
 * newline count, the result is null rather than a misaligned array.
 */
using System.Globalization;
using LanteZo.Core.Inspect;

namespace LanteZo.App.Services;

/// <summary>
/// Screen-reader phrasing for an inspection report, one entry per text line;
/// lines that continue a multi-line value are left unspoken.
/// </summary>
internal static class SpokenReport
{
	public static string?[]? Lines(InspectionReport report, string text)
	{
		List<string?> spoken = new();
		// Adds one entry for the first text line and one null per newline found in parts. A value
		// containing any newline leaves even its first line unspoken: parts "a\nb" give two nulls.
		void say(string said, params string[] parts)
		{
			int breaks = 0;
			foreach(string part in parts)
				breaks += part.AsSpan().Count('\n');
			spoken.Add(breaks == 0 ? said : null);
			for(int i = 0; i < breaks; i++)
				spoken.Add(null);
		}
		void walk(InspectionSection section, int depth)
		{
			// Stands for the blank line before every section heading.
			spoken.Add(null);
			say((depth == 0 ? "Section: " : "Subsection: ") + section.Title, section.Title);
			foreach((string name, string value) in section.Fields)
				say(name + ": " + value, name, value);
			if(section.Table is { } table)
			{
				// The blank line between fields and table exists only when there are fields.
				if(section.Fields.Count > 0)
					spoken.Add(null);
				IReadOnlyList<string> columns = table.Columns;
				int count = table.Rows.Count;
				string rows = count switch
				{
					0 => "no rows",
					1 => "1 row",
					_ => count.ToString("N0", CultureInfo.CurrentCulture) + " rows",
				};
				// Column names are passed as parts so that a header containing a newline still
				// keeps the line count aligned.
				say($"Table with {rows}. Columns: {string.Join(", ", columns)}.", columns.ToArray());
				spoken.Add("Table rule.");
				for(int row = 0; row < table.Rows.Count; row++)
				{
					string[] cells = table.Rows[row];
					List<string> filled = new();
					List<string> all = new();
					for(int column = 0; column < columns.Count; column++)
					{
						// Rows shorter than the column list are padded with empty cells. Only
						// non-empty cells are named, so a row of all-empty cells reads "(empty)".
						string cell = column < cells.Length ? cells[column] : "";
						all.Add(cell);
						if(cell.Length > 0)
							filled.Add(columns[column] + ": " + cell);
					}
					say($"Row {row + 1:N0} of {table.Rows.Count:N0}. {(filled.Count == 0 ? "(empty)" : string.Join("; ", filled))}", all.ToArray());
				}
				if(table.More is { } more)
					say(more, more);
			}
			if(section.Lines.Count > 0)
			{
				if(section.Fields.Count > 0 || section.Table is not null)
					spoken.Add(null);
				foreach(string line in section.Lines)
					say(line, line);
			}
			foreach(InspectionSection child in section.Children)
				walk(child, depth + 1);
		}

		say(report.Format, report.Format);
		foreach(string warning in report.Warnings)
			say("Warning: " + warning, warning);
		foreach(InspectionSection section in report.Sections)
			walk(section, 0);
		// Each text line is expected to end with '\n', so the newline count equals the line count.
		if(spoken.Count != text.AsSpan().Count('\n'))
			return null;
		return spoken.ToArray();
	}
}
