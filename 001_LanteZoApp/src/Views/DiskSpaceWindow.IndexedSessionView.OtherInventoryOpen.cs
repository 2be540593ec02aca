/*
 * Backs the open-inventory dialog: its checks enable commands from the selected catalog choice and
 * the loading flag, and the catalog load fills the choice list. The add and load calls hand this
 * state's filename and entry to the window and view. ComparisonAddition collects what a comparison
 * session needs and passes it to the window in one call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using LanteZo.Core.Threading;
using System.Collections.Immutable;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
    private sealed partial class IndexedSessionView
    {
        internal sealed partial class OpenInventoryState
        {
            /// <summary>
            /// Adding needs a valid filename, no load in progress, and a choice that is not a
            /// pending replacement. The window must also accept another session, and a comparison
            /// needs no index capacity refusal.
            /// </summary>
            internal bool CanAdd() =>
                InventoryFilenameError(name.Text) is null && !opening.loading &&
                SelectedChoice()?.Replacement is null && opening.request.view._window.CanAddSession &&
                (!opening.request.comparing || AnalysisIndexedComparison.IndexCapacityRefusal is null);

            /// <summary>
            /// All three checks are false during a load, so no command acts on a list that is being
            /// replaced.
            /// </summary>
            internal bool HasSavedEntry() => !opening.loading && SelectedChoice()?.Entry is not null;

            /// <summary>
            /// A choice with no pending record counts as having no payload.
            /// </summary>
            internal bool HasPendingPayload() => !opening.loading && (SelectedChoice()?.Pending?.PayloadPresent ?? false);

            internal bool HasReplacement() => !opening.loading && SelectedChoice()?.Replacement is not null;

            internal Task<AnalysisDatasetExplorer> AddSavedAsync(CancellationToken token) =>
                opening.request.view._window.AddSavedIndexedSessionAsync(opening.request.view._services, filename, entry, token);

            internal Task<AnalysisDatasetLease> LoadComparisonInputAsync(CancellationToken token) =>
                LoadIndexedComparisonInputAsync(opening.request.view._services, filename, entry, token);

            /// <summary>
            /// async void: the caller cannot await it, so every outcome ends in the dialog's
            /// message, list and browse button.
            /// </summary>
            internal async void LoadInventoryCatalogAsync()
            {
                // Stops a second load from starting while one runs, and stops a load once the
                // dialog or view is gone.
                if (opening.loading || opening.closed || opening.request.view._disposed) return;
                using var _ = opening.request.view._actualWork.Enter();
                // Browse stays disabled until the finally block turns it back on, and only if the
                // dialog and view still exist.
                opening.loading = true; browse.IsEnabled = false;
                try
                {
                    var data = await opening.request.view.ReadInventoryCatalogAsync(opening.cancel.Token);
                    // The dialog may close during the await; the new catalog is then disposed
                    // instead of kept.
                    if (opening.closed || opening.request.view._disposed) { data.Dispose(); return; }
                    // The state owns one catalog at a time, so the previous one is disposed when
                    // it is replaced.
                    opening.catalog?.Dispose(); opening.catalog = data;
                    // An entry whose InventoryId matches a replacement's IncomingId is left out
                    // here and listed once, under the replacement's previous name. Pending
                    // deletions, replacements and unindexed names follow in that order.
                    choices.ItemsSource = data.Entries.Where(entry =>
                            !data.PendingReplacements.Any(p => p.IncomingId == entry.InventoryId))
                        .Select(entry => new InventoryChoice(entry.Name, entry, null, null))
                        .Concat(data.PendingDeletions.Select(p => new InventoryChoice(p.Entry.Name, p.Entry, p, null)))
                        .Concat(data.PendingReplacements.Select(p => new InventoryChoice(p.Previous.Name, null, null, p)))
                        .Concat(data.UnindexedNames.Select(text => new InventoryChoice(text, null, null, null))).ToArray();
                    choices.IsVisible = true;
                    // N0 adds group separators, so 1234 shows as "1,234" in that format.
                    message.Text = $"{data.Entries.Length:N0} named analyses · {data.PendingDeletions.Length:N0} pending removals · {data.PendingReplacements.Length:N0} pending replacements · {data.UnindexedNames.Length:N0} unindexed files.";
                }
                catch (OperationCanceledException) { }
                catch (Exception error) when (Expected(error))
                {
                    opening.request.view.RememberViewCloseFailure(error);
                    // The failure is recorded even after close, but it is shown only while the
                    // dialog is open.
                    if (!opening.closed && !opening.request.view._disposed)
                        message.Text = "Catalog unavailable: " + AnalysisNames.Display(error.Message, 400, false);
                }
                finally { opening.loading = false; if (!opening.closed && !opening.request.view._disposed) browse.IsEnabled = true; }
            }
        }

        /// <summary>
        /// Carries the previous lease, the mapping and the dialog state into one comparison add.
        /// Each field must be set before AddAsync runs.
        /// </summary>
        internal sealed class ComparisonAddition
        {
            public AnalysisDatasetLease previous = null!;
            public ImmutableDictionary<string, string> mapping = null!;
            public OpenInventoryState dialog = null!;

            internal Task<bool> AddAsync(CancellationToken token) =>
                dialog.opening.request.view._window.AddIndexedComparisonSessionAsync(previous, dialog.opening.request.view._source,
                    dialog.comparisonMetric, mapping, dialog.filename, token,
                    dialog.opening.confirmLimited, null, dialog.opening.request.view._services);
        }
    }
}
