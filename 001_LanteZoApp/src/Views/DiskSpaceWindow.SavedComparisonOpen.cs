/*
 * Asks the user to confirm imports and Fast NTFS scans, runs background work behind a cancellable
 * modal, and drives the dialog for opening or deleting a saved indexed comparison. Each dialog
 * gets a DialogCloser that is closed with a null result when the cancellation token fires. The
 * confirmations count that null the same as pressing Cancel. RunVisibleWorkAsync links the
 * caller's lifetime to a local source, so the modal's Cancel button stops only its own work.
 * RunIndexedComparisonOpenAsync builds a browse, select and delete dialog whose buttons depend on
 * a shared busy flag and on the typed name matching the selection. It then passes the chosen name
 * either to deletion or to opening a session.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanteZo.App.Views
{
    public sealed partial class DiskSpaceWindow : Window
    {
        #region Imported comparison input

        /// <summary>
        /// The dialog text depends on whether a comparison or a single inventory is imported, and
        /// the path is shown through AnalysisNames.Display with a 4096 limit.
        /// </summary>
        private static async Task<bool> ConfirmImportedComparisonAsync(IDialogService dialogs, bool comparison, string path, CancellationToken cancellation)
        {
            var closer = new DialogCloser();
            // Disposing the registration on return means a later cancellation no longer closes
            // this dialog.
            using var guard = cancellation.Register(() => closer.Close(null));
            var confirmed = await dialogs.ShowCustomAsync(
                comparison ? "Import comparison" : "Import inventory",
                new TextBlock
                {
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Text = (comparison
                        ? "Open both captured inventories and the saved comparison view as offline observations:\n"
                        : "Open this inventory as offline observations:\n")
                        + AnalysisNames.Display(path, 4096)
                        + "\nRecorded locations are not opened, and imported claims cannot grant file actions. The complete record graph and accounting must validate before a tab opens. Maximum input size: 8 GiB."
                        + (comparison ? " Private scratch and profile capacity limits also apply; an input that exceeds them is refused without opening a partial comparison." : "")
                },
                new[] { new DialogButton("Cancel", false, IsCancel: true), new DialogButton("Import observations", true) },
                closer: closer);
            // Only a true result confirms; false from the Cancel button and null from a
            // token-driven close both give false.
            return confirmed is true;
        }

        private static async Task<bool> ConfirmFastNtfsScopeAsync(FastNtfsScopeReview scope, IDialogService dialogs, CancellationToken cancellation)
        {
            // If cancellation was already requested, this throws before any dialog is shown.
            cancellation.ThrowIfCancellationRequested();
            var closer = new DialogCloser();
            using var guard = cancellation.Register(() => closer.Close(null));
            string volume = AnalysisNames.Display(scope.Volume, 80);
            // Only the Audit preset is described as detailed allocation; every other preset reads
            // as standard.
            string detail = scope.Components == AnalysisComponentPreset.Audit ? "Detailed allocation" : "Standard allocation";
            var confirmed = await dialogs.ShowCustomAsync(
                "Review Fast NTFS scope",
                new TextBlock
                {
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Text = $"Read the whole local NTFS volume {AnalysisNames.Display(scope.Selection, 80)}.\n\nVolume identifier {volume}\n{detail}\n\nAdministrator approval is required. The helper reads names and metadata, including entries your account normally cannot see. The scan cannot grant cleanup rights. Sizes, allocation and alias coverage can be incomplete."
                },
                new[] { new DialogButton("Cancel", false, IsCancel: true), new DialogButton("Continue to authorization", true) },
                closer: closer);
            // A cancellation that arrives while the user is pressing Continue still makes this
            // return false.
            return confirmed is true && !cancellation.IsCancellationRequested;
        }
        #endregion

        #region Work ownership

        /// <summary>
        /// Starts run at once and returns its result directly if the task has already completed,
        /// with no modal shown. Otherwise a Cancel-only modal stays up while the work runs, and the
        /// work's result or exception is returned.
        /// </summary>
        private async Task<T> RunVisibleWorkAsync<T>(CancellationToken lifetime, Func<CancellationToken, Task<T>> run, string title, string detail)
        {
            // Cancelling this linked source stops only the work started here, while cancellation
            // of lifetime still flows through to it.
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            var work = run(cancel.Token);
            if (work.IsCompleted) return await work;

            var closed = new DialogCloser();
            using var guard = cancel.Token.Register(() => closed.Close(null));
            try
            {
                // If the work finishes first, the modal is still open; the finally block closes
                // it.
                var modal = _dialogs.ShowCustomAsync(title, new TextBlock { Text = detail, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, new[] { new DialogButton("Cancel", false, IsCancel: true) }, closer: closed);
                // Work is cancelled only when the modal ends first with false. A null result means
                // the modal was closed because the token already fired, so no extra cancel is
                // needed. Either way the method still awaits work, so the caller gets the result
                // or the OperationCanceledException only after the work stops.
                if (await Task.WhenAny(work, modal) == modal && await modal is bool confirmed && !confirmed) cancel.Cancel();
                return await work;
            }
            finally { closed.Close(null); }
        }

        private async Task RunIndexedComparisonOpenAsync(AppServices services, AnalysisViewWork owner, CancellationToken lifetime)
        {
            // Linked to both the caller's lifetime and _indexedLifetime, so either one closes the
            // dialog and ends the flow.
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime, _indexedLifetime.Token);
            // This work object is closed before a deletion and again on exit.
            var browsing = new AnalysisViewWork();
            // busy is true while a browse scan runs and blocks both closing the dialog and
            // starting a second scan.
            bool closed = false, busy = false;
            var closer = new DialogCloser();
            using var guard = cancel.Token.Register(() => closer.Close(null));
            try
            {
                var name = new TextBox { Watermark = "Comparison.fcdsc", MaxLength = 120, MinWidth = 220 };
                AutomationProperties.SetName(name, "Saved comparison filename");
                var choices = new ComboBox { IsVisible = false, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, MaxWidth = 600 };
                AutomationProperties.SetName(choices, "Saved comparisons");
                var error = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
                var status = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
                AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Assertive);
                AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
                // Selecting an item copies it into the name box, which fires TextChanged and
                // recomputes CanClose against the new text.
                choices.SelectionChanged += (_, _) => { closer.CanClose = !busy && choices.SelectedItem is string; error.Text = ""; if (choices.SelectedItem is string selected) name.Text = selected; status.Text = ""; };
                // CanClose is true only when no scan is running and the text equals the selected
                // item exactly. Typing any other name turns it off.
                name.TextChanged += (_, _) => { closer.CanClose = !busy && choices.SelectedItem is string selected && selected == name.Text; error.Text = ""; status.Text = ""; };
                var browse = new Button { Content = "Browse saved comparisons" };
                browse.Click += async (_, _) =>
                {
                    // Guards against a second click while a scan is running.
                    if (busy) return;
                    busy = true; closer.CanClose = false; error.Text = ""; status.Text = "Scanning"; browse.IsEnabled = false; choices.IsVisible = true;
                    try
                    {
                        // The indexed acquisition is prepared and disposed inside the work, so
                        // nothing stays open after the list of names is read.
                        var items = await RunIndexedAnalysisMaintenanceAsync(async token => { await using var indexed = await AnalysisIndexedAcquisition.PrepareAsync(services, token); return (IReadOnlyList<string>)await indexed.ReadComparisonNamesAsync(token); }, closer, "Finding saved comparisons", "The comparison files have not been opened.", cancel.Token);
                        // Drops the result if the dialog was cancelled during the scan.
                        cancel.Token.ThrowIfCancellationRequested();
                        choices.ItemsSource = items.ToArray();
                        // For example, three names show as "3 saved comparisons".
                        status.Text = items.Count == 0 ? "No saved comparisons" : items.Count + " saved comparisons";
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception x) { error.Text = "Could not browse saved comparisons: " + x.Message; }
                    finally { busy = false; closer.CanClose = choices.SelectedItem is string selected && selected == name.Text; browse.IsEnabled = true; }
                };
                var layout = new StackPanel { Spacing = 8 };
                layout.Children.Add(new TextBlock { Text = "Open both complete captured inventories, root mapping and the applied comparison view from this profile. Recorded locations stay offline. Corrupt or unsupported bundles are kept and refused.", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
                layout.Children.Add(new TextBlock { Text = "One indexed comparison can be open at a time. Close the open comparison and wait for its work to finish before opening another. Browsing and deleting saved copies remain available.", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
                layout.Children.Add(new TextBlock { Text = "Saved comparisons folder: " + AnalysisNames.Display(services.Paths.AnalysisSnapshotsDirectory, 1000), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
                layout.Children.Add(browse); layout.Children.Add(status); layout.Children.Add(choices); layout.Children.Add(name); layout.Children.Add(error);
                // Open also requires IndexedAnalysisOperations to be 0. Delete skips that check,
                // so saved copies can be removed while a comparison is open. The result is true,
                // false, null or the Delete action.
                var action = await _dialogs.ShowCustomAsync("Open saved comparison", layout, new[] { new DialogButton("Cancel", false, IsCancel: true), new DialogButton("Open comparison observations", true) { HelpText = "Close the open indexed comparison before opening another; saved-copy maintenance remains available.", IsAvailable = () => !busy && IndexedAnalysisOperations == 0 && choices.SelectedItem is string selected && selected == name.Text }, new DialogButton("Delete selected comparison…", SavedAnalysisMaintenanceAction.Delete) { HelpText = "Review removal of the selected private comparison copy. Open observations and source files are kept.", IsAvailable = () => !busy && choices.SelectedItem is string selected && selected == name.Text } }, control: name, closer: closer);
                // If cancellation happened while the dialog was open, this throws and neither
                // deletion nor opening runs.
                closed = true; cancel.Token.ThrowIfCancellationRequested();
                // The selection is checked against the name again, so a delete only goes ahead for
                // an exact match.
                if (action is SavedAnalysisMaintenanceAction.Delete && choices.SelectedItem is string chosen && chosen == name.Text)
                {
                    // Browsing work is closed before the delete starts.
                    await browsing.CloseAsync();
                    await DeleteIndexedComparisonAsync(services, chosen, owner, cancel.Token);
                }
                else if (action is true && name.Text is { } open) await AddPreparedIndexedComparisonSessionAsync(services, token => IndexedComparisonProgressAsync("Opening comparison", async stop => { await using var indexed = await AnalysisIndexedAcquisition.PrepareAsync(services, stop); return await indexed.LoadSavedComparisonAsync(open, stop); }, token, "Working with captured observations. Cancel requests a stop and waits for outstanding work to finish."), cancel.Token, null, open);
            }
            finally
            {
                // Cancelling the linked source closes the dialog if it is still shown and stops
                // any browse scan in flight, before the browsing work is awaited to close.
                closed = true; cancel.Cancel();
                await browsing.CloseAsync();
            }
        }
        #endregion
    }
}
