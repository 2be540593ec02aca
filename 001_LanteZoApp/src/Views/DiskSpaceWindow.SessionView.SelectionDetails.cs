/*
 * Builds two modal inspector dialogs for the session view. The first explains the focused
 * selection and offers copy, navigation, marking, basket, preview, reveal and bind actions. The
 * second shows one comparison row's change, both sides' recorded facts and, for file-size
 * comparisons, the recorded measurement bases. Both return early once the view is disposed and
 * hold an _actualWork scope while they run. Preview, reveal and bind only set a flag and close the
 * dialog; their work starts after ShowCustomAsync returns, so it never runs while the inspector is
 * open.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
	private sealed partial class SessionView : Grid, IAnalysisSessionView, IDisposable
	{
		public async Task ShowSelectionDetailsAsync()
		{
			if (_disposed) return;
			using var actualWork = _actualWork.Enter();
			var body = new StackPanel { Spacing = 8 };
			var closer = new DialogCloser();
			// Both texts are captured before the dialog opens, so "Copy details" copies what was
			// shown even if the reading changes meanwhile.
			string? displayedDetails = _selectionReading.PlainText, exactDetails = _inspectorExact.Text;
			body.Children.Add(ReadingSurface(_selectionReading.Copy(), new Thickness(9, 6), new Thickness(2, 0, 0, 0), "Accent"));
			// The measurement expander appears only when exact text exists; a null or empty value
			// omits it.
			if (!string.IsNullOrEmpty(exactDetails))
			{
				var exact = ReadingLabel("Secondary", FontWeight.Normal);
				exact.Text = exactDetails;
				body.Children.Add(new Expander { Header = "Measurement details", Content = exact });
			}
			// FocusedClipboardPath yields either a path or a reason; with no path, an unavailable
			// entry shows the reason instead of a button.
			var (path, reason) = Model.FocusedClipboardPath();
			body.Children.Add(path is null ? Unavailable("Copy path", reason!) : ActionButton("Copy path", () => _ = _window.Clipboard?.SetTextAsync(path), "Copy the literal observation path shown here."));
			// A null focus is looked up as the empty key, so without a focused tree item no "Copy
			// details" button is added.
			if (Model.Tree?.Items.ContainsKey(Model.Selection.Focus ?? "") ?? false) body.Children.Add(ActionButton("Copy details", () => _ = _window.Clipboard?.SetTextAsync($"{displayedDetails}{Environment.NewLine}{exactDetails}"), "Copy the selection explanation and exact captured measurements."));
			// Hierarchy navigation is offered only outside namespace-projection grouping and only
			// when the focused item has a NodeId; the dialog closes before navigation starts.
			if (!AnalysisGroupingRules.UsesNamespaceProjection(Model.Tree?.GroupingDimension ?? AnalysisGroupingDimension.None) && Model.Tree?.Items.GetValueOrDefault(Model.Selection.Focus ?? "")?.NodeId is not null) body.Children.Add(ActionButton("Show in captured folder", () => { closer.Close(); _ = Model.ShowFocusedInHierarchyAsync(); }, "Navigate within these captured observations; the live source is not opened."));
			body.Children.Add(ActionButton("Mark current members", Model.MarkCurrentMembers, "Capture current real members; future observations are not selected."));
			body.Children.Add(ActionButton("Add to review basket", Model.StageSelection, AddToBasketHelp));
			// Target and snapshot identity are fixed now, so the deferred preview or reveal acts
			// on what the dialog showed.
			var previewTarget = FocusedPreviewPath;
			var identity = Model.Tree?.Snapshot.Identity;
			var preview = PrimaryPreviewButton();
			UpdatePreviewButton(preview, PreviewRefusal(previewTarget, Model.BranchRuntime));
			bool previewRequested = false;
			preview.Click += (_, _) => { previewRequested = true; closer.Close(); };
			body.Children.Add(preview);
			var revealTarget = FocusedRevealPath;
			var reveal = RevealButton();
			UpdateRevealButton(reveal, PanelRevealRefusal(Model.HistoryServices, Model.BranchRuntime, revealTarget));
			bool revealRequested = false;
			reveal.Click += (_, _) => { revealRequested = true; closer.Close(); };
			body.Children.Add(reveal);
			RecordedSourceChoice? bindRequested = null;
			var recorded = RecordedChoice();
			if (recorded is not null) body.Children.Add(ActionButton("Bind current source…", () => { bindRequested = recorded; closer.Close(); }, "Choose a current item for a fresh Standard analysis."));
			// The finally block clears the interaction flag even if the dialog throws.
			Model.Interaction(true);
			try
			{
				await _window._dialogs.ShowCustomAsync("Selection inspector", body, [new("Close", true, true, true)], secondaryActions: null, primaryActions: null, close: closer, validate: null);
			}
			finally
			{
				Model.Interaction(false);
			}
			// At most one follow-up runs, checked in the order preview, reveal, bind.
			if (previewRequested) await PreviewAsync(previewTarget, identity);
			else if (revealRequested) await RevealFocusedPathAsync(revealTarget, identity);
			else if (bindRequested is not null) await BindRecordedSourceAsync(bindRequested);
		}

		private async Task ShowComparisonDialogAsync(AnalysisComparisonRow? selected)
		{
			if (_disposed) return;
			using var actual = _actualWork.Enter();
			// Checked again after entering the work scope; the dialog is also refused while
			// another dialog is open or no comparison exists.
			if (_disposed || _window._dialogs.IsOpen || Model.Comparison is not { } comparison) return;
			// Without an explicit row, the grid's selected row is used; if there is none, focus
			// returns to the grid and nothing opens.
			if ((selected ?? _comparisonRows?.SelectedItem as AnalysisComparisonRow) is not { } selectedRow)
			{
				_comparisonRows?.Focus();
				return;
			}
			var body = new StackPanel { Spacing = 8 };
			body.Children.Add(SessionText($"{ChangeLabel(selectedRow.Change)} · {ComparisonDelta(selectedRow.Delta, comparison.Metric, false)} · {RelativeChange(selectedRow)}", 17));
			body.Children.Add(SessionText(ComparisonExact(selectedRow, comparison.Metric)));
			body.Children.Add(SessionText(selectedRow.Explanation));
			body.Children.Add(SessionText($"Metadata evidence: {ComparisonEvidence(selectedRow.Evidence)}. No current source or content proof is supplied."));
			AddComparisonFacts("Previous", selectedRow.Previous);
			AddComparisonFacts("Current", selectedRow.Current);
			if (comparison.Metric == AnalysisMetric.FileSize)
			{
				(ImmutableArray<string> previousBasis, ImmutableArray<string> currentBasis) = await Model.ComparisonBasesAsync(selectedRow.Previous, selectedRow.Current);
				// The bases load asynchronously, so the dialog is dropped if the view was
				// disposed, another dialog opened, or the comparison was replaced during the wait.
				if (_disposed || _window._dialogs.IsOpen || Model.Comparison != comparison) return;
				foreach ((string title, ImmutableArray<string> basis) in new[] { ("Previous recorded measurement bases", previousBasis), ("Current recorded measurement bases", currentBasis) })
				{
					body.Children.Add(SessionText(title, 16));
					// The note is added and the list is still shown, just empty.
					if (basis.IsEmpty) body.Children.Add(SessionText("No measurement bases recorded for this entry; component coverage is unknown."));
					var list = new ListBox { ItemsSource = basis, MaxHeight = 140, MinHeight = 40, ItemTemplate = new FuncDataTemplate<string>((value, _) => new Border { Child = ReadingLabel("Secondary", FontWeight.Normal).With(label => { label.Text = value; label.TextWrapping = TextWrapping.Wrap; }) }, false) };
					AutomationProperties.SetName(list, title);
					body.Children.Add(list);
				}
			}
			// Only TextBlock children present at this point are joined, so the bases list boxes
			// and the copy button are left out of the copied text.
			string description = string.Join('\n', body.Children.OfType<TextBlock>().Select(label => label.Text ?? string.Empty));
			body.Children.Add(ActionButton("Copy details", () => _ = _window.Clipboard?.SetTextAsync(description), "Copy the selected change's displayed measurements and explanation."));
			await _window._dialogs.ShowCustomAsync("Comparison entry", body, [new("Close", false, true, true)], secondaryActions: null, primaryActions: null, close: null, validate: null);

			// One side's recorded facts: its path and aliases, amount and modification time; a
			// side absent from that observation says so.
			void AddComparisonFacts(string title, AnalysisComparisonEntity? entity)
			{
				body.Children.Add(SessionText(title, 16));
				if (entity is null)
				{
					body.Children.Add(SessionText("Not present in this observation."));
					return;
				}
				// The first recorded path is shown, or an empty name when there is none;
				// AliasCount is appended to it.
				body.Children.Add(SessionText(AnalysisNames.Display(entity.Paths.FirstOrDefault() ?? "", 4096, false) + AliasCount(entity)));
				// For example, a side with a modification time that is not fresh reads "value ·
				// modified <local time> · not confirmed current"; the time uses the local short
				// date-time format.
				body.Children.Add(SessionText(ComparisonValue(entity.Value, comparison.Metric)
					+ (entity.ModifiedUtc is { } modified ? " · modified " + modified.ToLocalTime().ToString("g") : "")
					+ (entity.Fresh ? "" : " · not confirmed current")));
			}
		}
	}
}
