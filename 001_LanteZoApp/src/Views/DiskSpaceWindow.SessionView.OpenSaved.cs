/*
 * Opens a saved analysis as a new session, or compares the captured revision with a saved
 * inventory as Previous. OpenSavedAsync builds the dialog's controls and hands them to a
 * SavedAnalysisDialog. That dialog holds the browse cancellation, inspection panel, catalog lease,
 * captured revision and reserved destination. After the dialog returns, the answer either goes to
 * a maintenance action (delete, restore or replacement review) or reads the inputs under progress
 * and adds the result through AddReservedSession. The view's _persistenceBusy flag and the
 * _actualWork progress scope are shared state, and the nested finally blocks undo them on every
 * path.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class SessionView : Grid, IAnalysisSessionView
    {
        /// <summary>
        /// comparing selects the mode. The method returns quietly when a guard fails. Cancellation
        /// and errors accepted by InventoryError become status lines, while any other exception
        /// propagates after cleanup.
        /// </summary>
        public async Task OpenSavedAsync(bool comparing)
        {
            // These guards run before progress is entered, so an early return here leaves
            // _actualWork untouched. Because _persistenceBusy is set further down, a second call
            // made while the dialog is open stops here.
            if (_disposed || _persistenceBusy || !Model.HasPrivateStorage ||
                comparing && !Model.CanCompare) return;
            // Entered before the first await and released only by the outermost finally, so every
            // later return or exception ends this progress scope.
            IDisposable actualProgress = _actualWork.Enter();
            try
            {
                // Compare mode reserves its destination while building the dialog, so the limit is
                // checked first. Open mode checks only after the dialog returns, which keeps its
                // maintenance actions reachable at the limit.
                if (comparing && !_window.CanAddSession)
                {
                    _window.ExplainSessionLimit();
                    return;
                }
                // Cancels catalog browsing and, through its token, the inspection panel. The using
                // statement disposes it after both finally blocks have cancelled it.
                using var browseCancel = new System.Threading.CancellationTokenSource();
                // A destination is acquired here only in compare mode. Unless ownership later
                // moves to a new session, the inner finally closes it.
                var dialog = new SavedAnalysisDialog
                {
                    View = this,
                    Comparing = comparing,
                    OpeningWork = new AnalysisViewWork(),
                    BrowseCancel = browseCancel,
                    Destination = comparing ? _window._admissionPool.Acquire() : null,
                    Metric = Model.Metric
                };
                // Set before Refresh so the view shows its busy state while the dialog is up. The
                // inner finally clears it.
                _persistenceBusy = true;
                Refresh();
                // Records whether Interaction(true) ran, so the finally pairs it with
                // Interaction(false) only in that case.
                bool interaction = false;
                try
                {
                    try
                    {
                        if (comparing)
                        {
                            Model.Interaction(true);
                            interaction = true;
                            // The dialog holds the captured revision, and the inner finally
                            // disposes it.
                            dialog.Captured = Model.CaptureDisplayedRevision();
                        }
                        // Prefilled with the current saved name, or empty when there is none.
                        // Typed names are capped at 120 characters.
                        dialog.NameBox = new TextBox
                        {
                            Text = Model.SavedInventoryName ?? "",
                            Watermark = "Saved analysis.fcdsa",
                            MaxLength = 120
                        };
                        // Only compare mode shows the checkbox and inserts it into the panel. Its
                        // state is read after the dialog to force root mapping.
                        var mapStructure = new CheckBox { Content = "Map recorded roots for structural comparison",
                            IsVisible = comparing };
                        AutomationProperties.SetName(mapStructure, "Map recorded roots");
                        AutomationProperties.SetName(dialog.NameBox, comparing ? "Previous inventory filename" :
                            "Saved inventory filename");
                        dialog.Error = new TextBlock { TextWrapping = TextWrapping.Wrap };
                        dialog.CatalogStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
                        dialog.Choices = new ComboBox { IsVisible = false, HorizontalAlignment =
                            Avalonia.Layout.HorizontalAlignment.Left, MaxWidth = 600 };
                        AutomationProperties.SetName(dialog.Choices, "Saved analyses");
                        AutomationProperties.SetLiveSetting(dialog.CatalogStatus, AutomationLiveSetting.Polite);
                        dialog.Browse = new Button { Content = "Browse saved analyses" };
                        // Passing browseCancel's token lets the same cancellation that stops
                        // browsing also reach inspections. The unconfirmed-close recorder ties the
                        // panel to the _actualWork tracker.
                        dialog.Inspection = new SavedAnalysisInspectionPanel(
                            Model.SavedDirectory ?? "",
                            dialog.SelectedEntry,
                            dialog.InspectAsync, browseCancel.Token,
                            _actualWork.RecordUnconfirmedClose);
                        dialog.Choices.SelectionChanged += dialog.OnChoiceChanged;
                        dialog.NameBox.TextChanged += dialog.OnNameChanged;
                        dialog.Browse.Click += dialog.OnBrowse;
                        AutomationProperties.SetLiveSetting(dialog.Error, AutomationLiveSetting.Assertive);
                        var panel = new StackPanel { Spacing = 8 };
                        panel.Children.Add(new TextBlock
                        {
                            Text = comparing ?
                                "Compare the entire captured revision with a saved inventory as Previous. The display filter and folder scope do not limit this comparison. Compatibility and missing coverage qualify every difference." :
                                "Browse saved analyses to restore saved display settings, including table order. Entering a .fcdsa filename alone uses the default view. Opening shows offline observations without reconnecting sources or granting file actions.",
                            TextWrapping = TextWrapping.Wrap
                        });
                        panel.Children.Add(new TextBlock
                        {
                            Text = "Saved analyses folder: " + AnalysisNames.Display(Model.SavedDirectory ?? "", 4096, false),
                            TextWrapping = TextWrapping.Wrap
                        });
                        panel.Children.Add(dialog.Browse);
                        panel.Children.Add(dialog.CatalogStatus);
                        panel.Children.Add(dialog.Choices);
                        panel.Children.Add(dialog.NameBox);
                        panel.Children.Add(dialog.Inspection);
                        panel.Children.Add(dialog.Error);
                        // Captured is set only in compare mode, so only comparisons get this
                        // block. Inserting at indexes 1 and 2 gives the order: intro text, metric
                        // line, checkbox, folder line, Browse, and the rest.
                        if (dialog.Captured is { } captured)
                        {
                            panel.Children.Insert(1, new TextBlock
                            {
                                Text =
                                    "Current metric: " + ComparisonMetric(dialog.Metric) +
                                    " · observed " + DiskSpaceViewModel.LocalInterval(
                                        captured.Snapshot.Identity.StartedUtc,
                                        captured.Snapshot.Identity.ObservedUtc) +
                                    ". " + (captured.Snapshot.Coverage == NamespaceCoverage.Complete ?
                                        "Captured traversal complete under policy." :
                                        "Captured observations are partial."),
                                TextWrapping = TextWrapping.Wrap
                            });
                            panel.Children.Insert(2, mapStructure);
                        }
                        // The second constructor argument is the value the dialog returns, so
                        // Cancel yields false and the submit button yields true. Submit is enabled
                        // only while dialog.CanSubmit allows it.
                        var buttons = new List<DialogButton>
                        {
                            new("Cancel", false, IsCancel: true),
                            new(comparing ? "Compare observations" : "Open observations", true,
                                IsDefault: true) { IsAvailable = dialog.CanSubmit }
                        };
                        if (!comparing)
                        {
                            // Delete stays unavailable while the typed name matches the current
                            // saved name, ignoring case. For example, "Disk.fcdsa" loaded with
                            // "disk.fcdsa" typed blocks deletion. When SavedInventoryName is null,
                            // the comparison is not true, so deletion depends only on CanUseEntry.
                            buttons.Add(new DialogButton("Delete selected analysis…",
                                SavedAnalysisMaintenanceAction.Delete) { IsAvailable = () =>
                                    dialog.CanUseEntry() &&
                                    Model.SavedInventoryName?.Equals(dialog.NameBox.Text,
                                        StringComparison.OrdinalIgnoreCase) != true });
                            buttons.Add(new DialogButton("Restore pending analysis…",
                                SavedAnalysisMaintenanceAction.Restore) { IsAvailable = dialog.CanRestorePending });
                            buttons.Add(new DialogButton("Review pending replacement…",
                                SavedAnalysisMaintenanceAction.Replacement) { IsAvailable = dialog.CanResolveReplacement });
                        }
                        // The awaited result is false, true, or a SavedAnalysisMaintenanceAction
                        // from the buttons above. Any other result ends at the check for true
                        // below.
                        object? answer = await _window._dialogs.ShowCustomAsync(
                            comparing ? "Compare saved analysis" : "Open saved analysis",
                            panel, buttons, dialog.NameBox);
                        // Set as soon as the dialog returns, so catalog reads that finish later
                        // see a closed dialog and leave its controls alone.
                        dialog.Closed = true;
                        // If the view was disposed while the dialog was open, it returns here and
                        // the finally still releases everything.
                        if (_disposed) return;
                        // A catalog selection counts only when its Name equals the text box
                        // exactly. If the user hand-edits the name, choice becomes null.
                        var choice = dialog.Choices.SelectedItem is SavedChoice chosen &&
                            chosen.Name == dialog.NameBox.Text ? chosen : null;
                        // Replacement goes to RecoverSavedAsync by operation id, while Delete and
                        // Restore go to MaintainSavedAsync by inventory id.
                        if (answer is SavedAnalysisMaintenanceAction action)
                        {
                            // Browsing is stopped and the inspection closed before maintenance
                            // starts.
                            browseCancel.Cancel();
                            await dialog.Inspection.CloseAsync();
                            // If the choice lacks the part the action needs, for example Restore
                            // with no pending entry, no branch runs and the method just returns.
                            if (action == SavedAnalysisMaintenanceAction.Replacement && choice?.Replacement is { } replacement)
                                await RecoverSavedAsync(replacement.OperationId);
                            else if (action == SavedAnalysisMaintenanceAction.Restore && choice?.Pending is { } pending)
                                await MaintainSavedAsync(pending.Entry.InventoryId, true);
                            else if (action == SavedAnalysisMaintenanceAction.Delete && choice?.Entry is { } entry)
                                await MaintainSavedAsync(entry.InventoryId, false);
                            return;
                        }
                        // Cancel or any non-true result stops here with nothing opened.
                        if (answer is not true) return;
                        if (!comparing)
                        {
                            if (!_window.CanAddSession)
                            {
                                _window.ExplainSessionLimit();
                                return;
                            }
                            // Open mode reserves its destination only after the limit check
                            // passes. The inner finally closes it if no session takes it.
                            dialog.Destination = _window._admissionPool.Acquire();
                        }
                        // The selected entry is fixed here, after the dialog closed, before the
                        // prepare or open call reads from the dialog.
                        dialog.Selected = dialog.SelectedEntry();
                        DiskSpaceViewModel loaded;
                        if (comparing)
                        {
                            using DiskSpaceViewModel.ComparisonInputs inputs =
                                await WithInventoryProgress("Reading comparison inputs", dialog.PrepareComparisonAsync);
                            // Returning here leaves the using block, so the comparison inputs are
                            // disposed.
                            if (_disposed || !_window.IsVisible) return;
                            // By default the comparison is built with no root mapping (null).
                            Func<CancellationToken, Task<DiskSpaceViewModel>> build = token => inputs.BuildAsync(null, token);
                            // Mapping review is forced when the box is ticked or when the inputs
                            // cannot match roots automatically. A null mapping means the review
                            // was abandoned, so nothing is built.
                            if (mapStructure.IsChecked == true || !inputs.HasAutomaticRoots)
                            {
                                var mapping = await ReviewRootMappingAsync(inputs);
                                if (mapping == null || _disposed) return;
                                build = BuildComparison(inputs, mapping);
                            }
                            // The build runs while inputs is still in scope. The using statement
                            // disposes the inputs only after the comparison is produced.
                            loaded = await WithInventoryProgress("Comparing observations", build);
                        }
                        else
                        {
                            loaded = await WithInventoryProgress("Opening inventory", dialog.OpenSavedAsync);
                        }
                        // If the window was hidden or the view disposed during the work, no
                        // session takes loaded, so it is disposed here.
                        if (_disposed || !_window.IsVisible)
                        {
                            loaded.Dispose();
                            return;
                        }
                        // Ownership of the reserved destination moves to the new session here.
                        // Nulling it keeps the outer finally from closing a destination the
                        // window now owns.
                        var ownedSessionDestination = dialog.Destination!;
                        dialog.Destination = null;
                        try
                        {
                            // If adding fails, loaded is disposed and the exception still reaches
                            // the catch clauses below.
                            _window.AddReservedSession(loaded, Array.Empty<string>(),
                                ownedSessionDestination);
                        }
                        catch
                        {
                            loaded.Dispose();
                            throw;
                        }
                        // A shown comparison or inventory drops an earlier attempt's failure or cancel line.
                        if (Model.Status.StartsWith(comparing ? "Comparison " : "Inventory was not opened: ", StringComparison.Ordinal) ||
                            !comparing && Model.Status == "Opening the inventory was canceled.") Model.SetStatus("");
                    }
                    catch (OperationCanceledException) { Model.SetStatus(comparing ?
                        "Comparison canceled. No partial comparison was published." :
                        "Opening the inventory was canceled."); }
                    catch (Exception error) when (InventoryError(error))
                    {
                        // The message shown is shortened by AnalysisNames.Display to at most 400.
                        Model.SetStatus((comparing ? "Comparison unavailable: " :
                            "Inventory was not opened: ") +
                            AnalysisNames.Display(error.Message, 400, false));
                    }
                }
                finally
                {
                    // This repeats the closed flag for paths that leave before the dialog returns.
                    // Browsing is cancelled and the catalog lease released before the inspection
                    // closes. Interaction ends only if it was started. The busy flag is cleared
                    // before Refresh so the view shows the idle state.
                    dialog.Closed = true;
                    // Cancelling again is harmless when it was already cancelled.
                    browseCancel.Cancel();
                    // Null when no catalog lease was taken.
                    dialog.CatalogLease?.Dispose();
                    dialog.Captured?.Dispose();
                    // Inspection is null if an exception occurred before the panel was built.
                    if (dialog.Inspection != null) await dialog.Inspection.CloseAsync();
                    if (interaction) Model.Interaction(false);
                    _persistenceBusy = false;
                    Refresh();
                    // OpeningWork is closed after the idle Refresh. A destination still held here
                    // was never handed to a session, so it closes only after that work finishes.
                    Task finishing = dialog.OpeningWork.CloseAsync();
                    if (dialog.Destination != null) await dialog.Destination.CloseAfterAsync(finishing);
                    else await finishing;
                }
            }
            finally
            {
                // Released last, after all awaited cleanup above has completed.
                actualProgress.Dispose();
            }
        }
    }
}
