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
        internal sealed partial class jw
        {
            /// <summary>
            /// Adding needs a valid filename, no catalog read in progress, a selected choice that
            /// is not a pending replacement, and window permission. A comparison also needs no
            /// index capacity refusal.
            /// </summary>
            internal bool CanAdd() =>
                InventoryFilenameError(name.Text) is null && !fbl.loading &&
                fbq()?.Replacement is null && fbl.fbf.fbd._window.CanAddSession &&
                (!fbl.fbf.comparing || AnalysisIndexedComparison.IndexCapacityRefusal is null);

            internal bool HasSavedEntry() => !fbl.loading && fbq()?.Entry is not null;

            internal bool HasPendingPayload() => !fbl.loading && (fbq()?.Pending?.PayloadPresent ?? false);

            internal bool HasReplacement() => !fbl.loading && fbq()?.Replacement is not null;

            internal Task<AnalysisDatasetExplorer> AddSavedAsync(CancellationToken token) =>
                fbl.fbf.fbd._window.AddSavedIndexedSessionAsync(fbl.fbf.fbd._services, filename, entry, token);

            internal Task<AnalysisDatasetLease> LoadComparisonInputAsync(CancellationToken token) =>
                LoadIndexedComparisonInputAsync(fbl.fbf.fbd._services, filename, entry, token);

            internal async void LoadInventoryCatalogAsync()
            {
                // Re-entry is refused while a read is in flight, and nothing starts once the view
                // is closed or the owner is disposed.
                if (fbl.loading || fbl.closed || fbl.fbf.fbd._disposed) return;
                // The work scope is held across the await, so it stays entered until the catalog
                // read finishes or fails.
                using var _ = fbl.fbf.fbd._actualWork.Enter();
                fbl.loading = true; browse.IsEnabled = false;
                try
                {
                    var data = await fbl.fbf.fbd.ReadInventoryCatalogAsync(fbl.cancel.Token);
                    // The view may have closed during the read; the fresh catalog is then disposed
                    // here because nothing else will take it.
                    if (fbl.closed || fbl.fbf.fbd._disposed) { data.Dispose(); return; }
                    // The previous catalog is disposed only after a newer one has arrived, so a
                    // failed or cancelled read keeps the old one.
                    fbl.catalog?.Dispose(); fbl.catalog = data;
                    // An entry that is the incoming side of a pending replacement is hidden. The
                    // replacement is listed under its previous name with no entry. Pending
                    // removals keep their entry, and unindexed names carry neither.
                    choices.ItemsSource = data.Entries.Where(entry =>
                            !data.PendingReplacements.Any(p => p.IncomingId == entry.InventoryId))
                        .Select(entry => new InventoryChoice(entry.Name, entry, null, null))
                        .Concat(data.PendingDeletions.Select(p => new InventoryChoice(p.Entry.Name, p.Entry, p, null)))
                        .Concat(data.PendingReplacements.Select(p => new InventoryChoice(p.Previous.Name, null, null, p)))
                        .Concat(data.UnindexedNames.Select(text => new InventoryChoice(text, null, null, null))).ToArray();
                    choices.IsVisible = true;
                    message.Text = $"{data.Entries.Length:N0} named analyses · {data.PendingDeletions.Length:N0} pending removals · {data.PendingReplacements.Length:N0} pending replacements · {data.UnindexedNames.Length:N0} unindexed files.";
                }
                catch (OperationCanceledException) { }
                catch (Exception error) when (Expected(error))
                {
                    // The failure is remembered even after close, but the message is written only
                    // while the view is still open.
                    fbl.fbf.fbd.RememberViewCloseFailure(error);
                    if (!fbl.closed && !fbl.fbf.fbd._disposed)
                        message.Text = "Catalog unavailable: " + AnalysisNames.Display(error.Message, 400, false);
                }
                finally { fbl.loading = false; if (!fbl.closed && !fbl.fbf.fbd._disposed) browse.IsEnabled = true; }
            }
        }

        internal sealed class ComparisonAddition
        {
            public AnalysisDatasetLease previous = null!;
            public ImmutableDictionary<string, string> mapping = null!;
            public jw dialog = null!;

            internal Task<bool> AddAsync(CancellationToken token) =>
                dialog.fbl.fbf.fbd._window.AddIndexedComparisonSessionAsync(previous, dialog.fbl.fbf.fbd._source,
                    dialog.comparisonMetric, mapping, dialog.filename, token,
                    dialog.fbl.fbg, null, dialog.fbl.fbf.fbd._services);
        }
    }
}
