/*
 * Holds the planning state for one archive job: the plan, the selection sources, the limits on
 * retained names and heap bytes, and a map from normalized source paths to selector indexes. It
 * also captures the selection forest for those sources. Directory trees are opened through the
 * plan's own edit input when there is one.
 */
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteZo.Core.Archives;

internal sealed partial class ArchiveJobPlanning
{
	private readonly ArchivePlan plan;
	private readonly Dictionary<string, int> selectors;
	internal IReadOnlyList<ArchiveSelectionSource> Sources { get; }
	internal long RetainedNameChars { get; }
	internal long RetainedHeapBytes { get; }
	/// <summary>
	/// Returns null when there are no sources. Otherwise it passes the sources, the retention
	/// limits and the plan's cab edit flag to the forest capture. Each directory is opened through
	/// the plan's owned edit input if one is set, and through the caller's open delegate only when
	/// it is not.
	/// </summary>
	internal ArchiveCapturedSelection CaptureInputs(
		Func<string, IArchiveSelectionTree> open,
		CancellationToken ct,
		Action<string>? visiting = null) => Sources.Count == 0
			? null
			: ArchiveSelectionForest.Capture(
				Sources,
				directory => plan.EditInput is { } owned ? owned.OpenTree(directory, ct) : open(directory),
				ct,
				RetainedNameChars,
				RetainedHeapBytes,
				visiting,
				plan.CabEdit);
	/// <summary>
	/// The path is made absolute and its trailing separator is trimmed, so "C:\a\" and "C:\a" find
	/// the same key. A path that was never registered throws from the dictionary indexer.
	/// </summary>
	private int Selector(string sourcePath) =>
		selectors[Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourcePath))];
	private static ArchiveWriteException Invalid() => new(
		ArchiveWriteReason.InvalidRequest,
		"The queued archive change is invalid or ambiguous.");
	private static ArchiveWriteException Changed() => new(
		ArchiveWriteReason.SourceChanged,
		"The queued archive member no longer matches its complete reviewed catalog.");
	private sealed class NameGroup
	{
		internal bool Directory;
		internal readonly List<ArchiveMemberKey> Files = new();
	}
}
