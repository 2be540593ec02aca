using System.Collections.Immutable;

namespace LanteZo.App.Services;

// A page of Analysis History rows.
internal sealed record AnalysisHistoryPage(
	int Offset,
	int Total,
	ImmutableArray<AnalysisHistoryRow> Rows) {
	/// <summary>
	/// Offset 50 with 25 rows of 100 total leaves more to fetch, because 75 &lt; 100.
	/// </summary>
	internal bool HasMore => Offset + Rows.Length < Total;

	/// <summary>The most rows one page holds; Previous and Next move the offset by this many.</summary>
	internal const int MaximumRows = 128;

	internal int Limit => MaximumRows;
}
