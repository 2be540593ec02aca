using System.Collections.Immutable;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Services;

// One row of Analysis History: one saved (or pending) analysis.
internal sealed record AnalysisHistoryRow(
	// The catalog row id. Null for an unindexed copy.
	Guid? CatalogId,
	// The volume's inventory id.
	Guid InventoryId,
	// The analysis's display name.
	string Name,
	// The saved tree's byte count.
	long? Bytes,
	// When the analysis was saved, in UTC. Null for an unindexed copy.
	DateTimeOffset? SavedUtc,
	// The saved tree's namespace coverage.
	NamespaceCoverage? Coverage,
	// What the saved tree observed across.
	AnalysisTaint? Taint,
	// How the row's label is rendered:
	//   PendingPresent — rendered "<when saved> · pending removal · file kept"
	//   PendingAbsent  — rendered "<when saved> · pending removal · file absent"
	//   Unindexed      — rendered "Unindexed copy · <name>"
	AnalysisHistoryRowState State) {
	// The leading place description of the row's label. Empty: no
	// leading place.
	internal string Place { get; init; } = "";

	/// <summary>
	/// Only the plain saved label shows the metric; pending and unindexed labels leave it out.
	/// </summary>
	internal AnalysisMetric? Metric { get; init; }

	// The leading "place · " segment of a row's label — the empty
	// string when Place is.
	private string Lead => Place.Length > 0 ? Place + " · " : "";

	// The row's label for the history list.
	public override string ToString() => State switch {
		AnalysisHistoryRowState.Unindexed =>
			"Unindexed copy · "
			+ AnalysisNames.Display(Name, 80, false),
		AnalysisHistoryRowState.PendingPresent =>
			Lead + SavedUtc!.Value.ToLocalTime().ToString("g") + " · pending removal · file kept",
		AnalysisHistoryRowState.PendingAbsent =>
			Lead + SavedUtc!.Value.ToLocalTime().ToString("g") + " · pending removal · file absent",
		_ => Lead + SavedUtc!.Value.ToLocalTime().ToString("g")
			+ (Metric is { } metric ? " · " + DiskSpaceViewModel.MeasureHeading(metric) : "")
			+ " · copy " + DiskSpaceViewModel.Bytes((UInt128)Bytes!.Value)
			+ (Coverage is { } cov && cov == NamespaceCoverage.Complete
				? " · complete under policy"
				: " · partial observations")
	};

	// The place a roots set says about itself: the first root's
	// volume label (or, without one, the saved folder's own name),
	// then its shortened parent folder, then how many further roots
	// there are.
	internal static string PlaceOf(
		ImmutableArray<(string VolumeLabel, string SavedPath)> roots) {
		// A default array counts as empty here, so it yields no place rather than throwing.
		if (roots.IsDefaultOrEmpty)
			return "";

		// Only the first root names the place; the rest are only counted below.
		var (label, path) = roots[0];
		path = DiskSpaceViewModel.WithoutLongPathPrefix(path);
		// Trim a trailing separator before reading the folder name;
		// root paths are kept as they are.
		var folderPath = path.Length > 3
			? path.TrimEnd('\\', '/')
			: path;

		// Without a volume label, use the folder name. A drive root has none, so the whole path
		// stands in.
		if (label.Length == 0)
			label = Path.GetFileName(folderPath) is { Length: > 0 } folder
				? folder
				: folderPath;

		// A path of three characters or fewer, such as a drive root, shows no parent.
		var parent = folderPath != path || path.Length > 3
			? Path.GetDirectoryName(folderPath) ?? ""
			: "";

		var place = AnalysisNames.Display(label, 60, false);
		if (parent.Length > 0) {
			var shownParent = AnalysisNames.Display(parent, 4096, false);
			// Keep only the tail of a long parent path, cut at a
			// separator where there is one.
			if (shownParent.Length > 40) {
				// The search starts 40 characters from the end. For a 100-character parent with a
				// separator at 72, the label keeps "…" plus the last 28 characters. With no
				// separator, it keeps "…" plus the last 39.
				var cut = shownParent.IndexOfAny(['\\', '/'], shownParent.Length - 40);
				shownParent = "…" + (cut >= 0
					? shownParent[cut..]
					: shownParent[^39..]);
			}
			place = place + " · " + shownParent;
		}

		// Three roots render as "<place> + 2 more".
		return roots.Length != 1
			? place + $" + {roots.Length - 1} more"
			: place;
	}
}
