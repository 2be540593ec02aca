using System.IO;
using System.Collections.Immutable;
using System.Text.Json;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using PDFtoImage;
using SkiaSharp;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class SessionView : Grid, IAnalysisSessionView
    {
        /// <summary>
        /// Opens a saved analysis in a new session, or compares the captured displayed revision
        /// with a saved one as Previous. The same dialog also leads to delete, restore and
        /// replacement review.
        /// </summary>
        public async Task OpenSavedAsync(bool comparing)
        {
            // Re-entry is blocked by _persistenceBusy, which stays set until the finally below.
            // Comparison also needs CanCompare.
            if (_disposed || _persistenceBusy || !Model.HasPrivateStorage ||
                comparing && !Model.CanCompare) return;
            // The progress scope is disposed in the outer finally, so it also covers the early
            // return for the session limit.
            IDisposable actualProgress = _actualWork.Enter();
            try
            {
                // Comparison needs a new session and a reserved destination before the dialog
                // opens. A plain open checks the limit and reserves a destination only after the
                // user confirms.
                if (comparing && !_window.CanAddSession)
                {
                    _window.ExplainSessionLimit();
                    return;
                }
                var destination = comparing ? _window._admissionPool.Acquire() : null;
                var openingWork = new AnalysisViewWork();
                // Refresh runs after the busy flag is set, so the view shows the busy state while
                // the dialog is open.
                _persistenceBusy = true;
                Refresh();
                AnalysisCatalogLease? catalogLease = null;
                bool closed = false;
                CapturedRevision? captured = null;
                bool interaction = false;
                AnalysisMetric metric = Model.Metric;
                using var browseCancel = new System.Threading.CancellationTokenSource();
                SavedAnalysisInspectionPanel inspection = null!;
                try
                {
                    try
                    {
                        if (comparing)
                        {
                            // The flag is set only after Interaction(true) succeeds, so the
                            // finally ends interaction only if it began. The captured revision is
                            // disposed in the finally.
                            Model.Interaction(true);
                            interaction = true;
                            captured = Model.CaptureDisplayedRevision();
                        }
                        TextBox name = new()
                        {
                            Text = Model.SavedInventoryName ?? "",
                            Watermark = "Saved analysis.fcdsa",
                            MaxLength = 120
                        };
                        var mapStructure = new CheckBox { Content = "Map recorded roots for structural comparison",
                            IsVisible = comparing };
                        AutomationProperties.SetName(mapStructure, "Map recorded roots");
                        AutomationProperties.SetName(name, comparing ? "Previous inventory filename" :
                            "Saved inventory filename");
                        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
                        var catalogStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
                        var choices = new ComboBox { IsVisible = false, HorizontalAlignment =
                            Avalonia.Layout.HorizontalAlignment.Left, MaxWidth = 600 };
                        AutomationProperties.SetName(choices, "Saved analyses");
                        AutomationProperties.SetLiveSetting(catalogStatus, AutomationLiveSetting.Polite);
                        var browse = new Button { Content = "Browse saved analyses" };
                        inspection = new SavedAnalysisInspectionPanel(
                            Model.SavedDirectory ?? "",
                            () => (choices.SelectedItem as SavedChoice)?.Entry,
                            PreviewInventoryDetailsAsync, browseCancel.Token,
                            _actualWork.RecordUnconfirmedClose);
                        bool browsing = false;
                        choices.SelectionChanged += (_, _) =>
                        {
                            SavedAnalysisMaintenanceProjection details = inspection.Projection;
                            SavedChoice? choice = choices.SelectedItem as SavedChoice;
                            bool pendingDelete = details.Intent == SavedAnalysisView.MaintenanceIntent.Delete;
                            // When the inspected entry is the inventory this session already uses,
                            // the name box is locked. It is also locked while a delete is pending.
                            bool destinationBound = Model.SavedInventoryName != null &&
                                details.AdmittedEntry?.FileName.Equals(Model.SavedInventoryName,
                                    StringComparison.OrdinalIgnoreCase) == true;
                            name.IsEnabled = !pendingDelete && !destinationBound;
                            // Picking an entry copies its name into the box, except during a
                            // pending delete.
                            if (choice != null && !pendingDelete)
                                name.Text = choice.Name;
                        };
                        void SavedCatalogReady(DateTimeOffset observed)
                        {
                            // Builds the choice list on the UI thread, because it reads the lease
                            // and the model that UI-thread code changes. Once the dialog is closed
                            // or the view disposed it yields an empty list.
                            SavedChoice[] saved = Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                if (closed || _disposed) return Array.Empty<SavedChoice>();
                                return catalogLease?.Results.Select(item => new SavedChoice(item.Entry,
                                    Model.InspectionResponse(item.Entry))).ToArray() ?? Array.Empty<SavedChoice>();
                            }).GetAwaiter().GetResult();
                            SavedChoice? selected = saved.FirstOrDefault(item => item.Entry.FileName.Equals(
                                Model.SavedInventoryName, StringComparison.OrdinalIgnoreCase));
                            Dispatcher.UIThread.Post(() =>
                            {
                                if (closed || _disposed) return;
                                // When every entry is unreadable, only the status text changes and
                                // the list stays hidden.
                                if (saved.Length > 0 && saved.All(item => item.Fingerprint == "unavailable"))
                                {
                                    catalogStatus.Text = comparing ?
                                        "Saved analyses were found, but none can be read now. Type an exact saved filename for a strict identity-only comparison." :
                                        "Saved analyses were found, but none can be read now. Type an exact file name to retry that file directly.";
                                    return;
                                }
                                // Entries with no ingestion time compare false under the lifted
                                // operator, so they are never counted as older.
                                int older = saved.Count(item => item.Entry.IngestedUtc?.DateTime <
                                    observed.UtcDateTime);
                                int incompatible = saved.Count(item => item.Fingerprint == "incompatible");
                                int unavailable = saved.Count(item => item.Fingerprint == "unavailable");
                                int preview = saved.Count(item => item.Entry.PreviewSequence != null);
                                // For example, three entries give "3 saved analyses observed at"
                                // followed by the local time, and one entry gives "1 saved
                                // analysis".
                                string status = $"{saved.Length:N0} saved {(saved.Length == 1 ? "analysis" : "analyses")} observed at {observed.LocalDateTime:g}.";
                                if (older > 0) status += $" {older:N0} predate the current display.";
                                if (incompatible > 0 || unavailable > 0) status +=
                                    $" {incompatible + unavailable:N0} need review for the current scan.";
                                if (comparing) status += " Select one as Previous, or type an exact replay.";
                                else if (saved.Length > 0) status +=
                                    " Select one, or type an exact file name for a direct offline retry.";
                                status += preview == 0 ? " No bounded or invalid previews were loaded." :
                                    $" {preview:N0} bounded preview{(preview == 1 ? "" : "s")} available.";
                                // Status text is capped at 512 characters for display.
                                catalogStatus.Text = AnalysisNames.Display(status, 512, false);
                                if (saved.Length == 0) return;
                                // In comparison mode the list is never filled, so nothing is
                                // selected for the user. Previous is chosen by typing an exact
                                // filename.
                                if (comparing)
                                {
                                    Model.SetStatus("Saved analyses loaded. Select one or type an exact Previous filename; no catalog result is ranked, matched, or selected automatically.");
                                    browse.Focus();
                                    return;
                                }
                                choices.ItemsSource = saved;
                                // Preselects the entry matching the current saved inventory name,
                                // ignoring case, or nothing when none matches.
                                choices.SelectedItem = selected;
                                choices.IsVisible = true;
                                Model.SetStatus($"Saved analyses loaded. Select one to restore its stored display settings and table order, or type an exact .fcdsa filename for a direct open with the default view. Observed {observed:G}.");
                                browse.Focus();
                            });
                        }
                        async Task BrowseAsync()
                        {
                            // The browsing flag stops overlapping loads from repeated clicks. It
                            // is cleared in the finally whether the load succeeds or fails.
                            if (browsing || closed || _disposed || !Model.HasPrivateStorage) return;
                            browsing = true;
                            AnalysisIndexedAcquisition acquisition =null!;
                            string directory = Model.SavedDirectory ?? "";
                            try
                            {
                                // An existing lease is reused instead of acquiring the catalog
                                // again.
                                if (catalogLease != null)
                                {
                                    choices.IsVisible = true;
                                    SavedCatalogReady(catalogLease.Observed);
                                    return;
                                }
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    browse.IsEnabled = choices.IsVisible = false;
                                    choices.ItemsSource = null;
                                    catalogStatus.Text = AnalysisNames.Display("Loading saved analyses…", 512, false);
                                    Model.SetStatus("Reading saved analyses without granting file actions…", true);
                                });
                                // After ConfigureAwait(false) the code below may run off the UI
                                // thread, which is why every control update is posted to the
                                // dispatcher.
                                acquisition = await _window._pipeline.Indexed.StartAcquiring().ConfigureAwait(false);
                                AnalysisCatalogLease lease =acquisition.Result;
                                // On success the new lease replaces any earlier one, and the
                                // earlier one is disposed. On interruption the lease is disposed
                                // and only the status text changes.
                                acquisition.Complete(
                                    () =>
                                    {
                                        if (closed || _disposed) return;
                                        catalogLease?.Dispose();
                                        catalogLease = lease;
                                        SavedCatalogReady(lease.Observed);
                                    },
                                    () =>
                                    {
                                        Dispatcher.UIThread.Post(() =>
                                        {
                                            if (closed || _disposed) return;
                                            browse.IsEnabled = !choices.IsVisible;
                                            catalogStatus.Text = "Saved analysis selection was interrupted.";
                                            Model.SetStatus("Loading was interrupted; no result catalog is shown.");
                                        });
                                        lease.Dispose();
                                    });
                            }
                            catch (OperationCanceledException) { }
                            catch (Exception error) when (error is FileNotFoundException or
                                DirectoryNotFoundException or IOException or InvalidDataException or
                                InvalidOperationException or JsonException or UnauthorizedAccessException or
                                NotSupportedException or ArgumentException)
                            {
                                // The classification decides whether a scan store is attempted at
                                // all. If building the store fails, the failure is downgraded to
                                // InventoryUnavailable rather than surfaced.
                                SavedNameMode.Classification kind = SavedNameMode.Classify(error);
                                catalogLease?.Dispose();
                                catalogLease = null;
                                LanteZo.Core.Analysis.AnalysisCacheStoreFactory? scanStore = null;
                                if (kind != SavedNameMode.Classification.TerminalCurrentRoot &&
                                    _window._factoryCandidate != null)
                                {
                                    try
                                    {
                                        scanStore = _window._pipeline.FactoryFor(directory,
                                            _window._factoryCandidate.Descriptor,
                                            _window._factoryCandidate.Snapshot);
                                    }
                                    catch (Exception compatibilityError) when (compatibilityError is
                                        ArgumentException or IOException or InvalidOperationException)
                                    {
                                        scanStore = null;
                                        kind = SavedNameMode.Classification.InventoryUnavailable;
                                    }
                                }
                                Model.PersistenceCatalogLoadFailed(kind, scanStore);
                                Dispatcher.UIThread.Post(() =>
                                {
                                    if (closed || _disposed) return;
                                    browse.IsEnabled = !choices.IsVisible;
                                    catalogStatus.Text = AnalysisNames.Display(
                                        kind is SavedNameMode.Classification.TerminalCurrentRoot or
                                            SavedNameMode.Classification.InventoryUnavailable
                                            ? "No saved analyses can be listed for the current folder observation."
                                            : "Saved analyses could not be listed; type an exact saved filename to retry a file directly.",
                                        512, false);
                                });
                            }
                            catch (Exception error) { _actualWork.RecordUnconfirmedClose(error); throw; }
                            finally { browsing = false; }
                        }
                        browse.Click += async (_, _) => await BrowseAsync();
                        AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Assertive);
                        // Editing the name clears a previous error so it does not linger against
                        // new input.
                        name.TextChanged += (_, _) => error.Text = "";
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
                        panel.Children.Add(browse);
                        panel.Children.Add(catalogStatus);
                        panel.Children.Add(choices);
                        panel.Children.Add(name);
                        panel.Children.Add(inspection);
                        panel.Children.Add(error);
                        // The captured revision exists only when comparing. Its summary goes at
                        // index 1 and the checkbox at index 2, which moves the folder line below
                        // them.
                        if (captured != null)
                        {
                            panel.Children.Insert(1, new TextBlock
                            {
                                Text =
                                    "Current metric: " + ComparisonMetric(metric) +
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
                        // The primary button needs a choice or a typed name, and an inspection
                        // that is Ready with Open intent.
                        var buttons = new List<DialogButton>
                        {
                            new("Cancel", false, IsCancel: true),
                            new(comparing ? "Compare observations" : "Open observations", true,
                                IsDefault: true) { IsAvailable = () =>
                                _website.Value == null && ((choices.SelectedItem as SavedChoice) != null ||
                                !string.IsNullOrWhiteSpace(name.Text)) &&
                                inspection.Projection.Phase == SavedAnalysisView.Status.Ready &&
                                inspection.Projection.Intent == SavedAnalysisView.MaintenanceIntent.Open }
                        };
                        if (!comparing)
                        {
                            // Delete is withheld for the analysis this session currently has
                            // loaded, matched by filename ignoring case.
                            buttons.Add(new DialogButton("Delete selected analysis…",
                                SavedAnalysisMaintenanceAction.Delete) { IsAvailable = () =>
                                    _website.Value == null &&
                                    inspection.Projection.Intent == SavedAnalysisView.MaintenanceIntent.Open &&
                                    inspection.Projection.Phase == SavedAnalysisView.Status.Ready &&
                                    inspection.Projection.Verification != null &&
                                    Model.SavedInventoryName?.Equals(
                                        inspection.Projection.Verification.SelectedEntry.FileName,
                                        StringComparison.OrdinalIgnoreCase) != true });
                            buttons.Add(new DialogButton("Restore pending analysis…",
                                SavedAnalysisMaintenanceAction.Restore) { IsAvailable = () =>
                                    _website.Value == null &&
                                    inspection.Projection.Rows.Any(row => row.Type.StartsWith("Pending ", StringComparison.Ordinal)) &&
                                    (inspection.Projection.Intent == SavedAnalysisView.MaintenanceIntent.Restore ||
                                     inspection.Projection.Intent == SavedAnalysisView.MaintenanceIntent.Delete && inspection.Projection.Rows.Length == 1 &&
                                     !inspection.Projection.Rows[0].Type.StartsWith("Pending ", StringComparison.Ordinal) && inspection.Projection.Rows[0].EntityOrdinal > 0) ||
                                    inspection.Projection.Intent != SavedAnalysisView.MaintenanceIntent.Restore &&
                                    inspection.Projection.ReplacementAvailable &&
                                    inspection.Projection.Verification != null &&
                                    Model.SavedInventoryName?.Equals(inspection.Projection.Verification.NativeReplacement!.FileName,
                                        StringComparison.OrdinalIgnoreCase) == true });
                            // Review of a replacement is offered during a delete intent, or for a
                            // Ready open of this session's own saved inventory when a replacement
                            // exists.
                            buttons.Add(new DialogButton("Review pending replacement…",
                                SavedAnalysisMaintenanceAction.Replacement) { IsAvailable = () =>
                                    _website.Value == null &&
                                    (inspection.Projection.Intent == SavedAnalysisView.MaintenanceIntent.Delete ||
                                     inspection.Projection.Intent == SavedAnalysisView.MaintenanceIntent.Open &&
                                     inspection.Projection.Phase == SavedAnalysisView.Status.Ready &&
                                     inspection.Projection.Verification != null &&
                                     Model.SavedInventoryName?.Equals(
                                         inspection.Projection.Verification.SelectedEntry.FileName,
                                         StringComparison.OrdinalIgnoreCase) == true &&
                                     inspection.Projection.ReplacementAvailable) });
                        }
                        object? answer = await _window._dialogs.ShowCustomAsync(
                            comparing ? "Compare saved analysis" : "Open saved analysis",
                            panel, buttons, name);
                        // Set as soon as the dialog returns, so catalog callbacks that finish
                        // later see a closed dialog and leave its controls alone.
                        closed = true;
                        if (_disposed) return;
                        // Replacement is tested before the general maintenance branch below, which
                        // would otherwise also take it whenever the verification is decoded.
                        // Replacement goes to RecoverSavedAsync by operation id, while Delete and
                        // Restore go to MaintainSavedAsync by inventory id.
                        if (answer is SavedAnalysisMaintenanceAction action &&
                            action == SavedAnalysisMaintenanceAction.Replacement &&
                            inspection.Projection.Verification?.NativeReplacement is { } replacement)
                        {
                            // Browsing is stopped, the lease released and the inspection closed
                            // before maintenance starts. Nulling both locals keeps the outer
                            // finally from disposing or closing them a second time.
                            browseCancel.Cancel();
                            catalogLease?.Dispose(); catalogLease = null;
                            if (inspection != null)
                            {
                                await inspection.CloseAsync(); inspection = null!;
                            }
                            await RecoverSavedAsync(replacement.OperationId);
                            return;
                        }
                        if (answer is SavedAnalysisMaintenanceAction maintenance &&
                            inspection.Projection.Verification is { IsDecoded: true } decoded)
                        {
                            browseCancel.Cancel();
                            catalogLease?.Dispose(); catalogLease = null;
                            if (inspection != null)
                            {
                                await inspection.CloseAsync(); inspection = null!;
                            }
                            await MaintainSavedAsync(decoded.Entry.InventoryId,
                                maintenance == SavedAnalysisMaintenanceAction.Restore);
                            return;
                        }
                        // Only the primary button yields true. Cancel and any other close return
                        // without opening.
                        if (answer is not true) return;
                        if (!comparing)
                        {
                            // A plain open reserves its destination only now, after the user
                            // confirmed and the limit was checked again.
                            if (!_window.CanAddSession)
                            {
                                _window.ExplainSessionLimit();
                                return;
                            }
                            destination = _window._admissionPool.Acquire();
                        }
                        // A catalog entry is used only while the typed name still equals its name.
                        // After the user edits the name, the open goes by filename alone with the
                        // default view.
                        var selected = choices.SelectedItem is SavedChoice choice &&
                            choice.Name == name.Text ? choice.Entry : null;
                        DiskSpaceViewModel loaded;
                        if (comparing)
                        {
                            using DiskSpaceViewModel.ComparisonInputs inputs =
                                await WithInventoryProgress("Reading comparison inputs",
                                    token => Task.Run(() => Model.ReadComparisonInputs(
                                        selected, name.Text, token), token));
                            // If the view was disposed or the window hidden during reading, this
                            // returns and the using declaration disposes the inputs.
                            if (_disposed || !_window.IsVisible) return;
                            ImmutableDictionary<string, string>? mapping = null;
                            // Root mapping review is forced when the inputs have no automatic
                            // roots. A null mapping means the review was declined, and the
                            // comparison is abandoned.
                            if (mapStructure.IsChecked == true || !inputs.HasAutomaticRoots)
                            {
                                mapping = await ReviewRootMappingAsync(inputs);
                                if (mapping == null || _disposed) return;
                            }
                            loaded = await WithInventoryProgress("Comparing observations",
                                token => Task.Run(() => Model.FinishComparisonInputs(
                                    inputs, mapping, new AnalysisViewWork(), token), token));
                        }
                        else
                        {
                            loaded = await WithInventoryProgress("Opening inventory",
                                token => Task.Run(() => Model.LoadInventory(
                                    name.Text, out _, null, selected, selected != null, token), token));
                        }
                        // The result is discarded if the window went away while it loaded, since
                        // no session would own it.
                        if (_disposed || !_window.IsVisible)
                        {
                            loaded.Dispose();
                            return;
                        }
                        // Ownership of the reserved destination moves to the new session here.
                        // Nulling the local keeps the outer finally from closing a destination the
                        // window now owns.
                        var ownedSessionDestination = destination;
                        destination = null;
                        try
                        {
                            // If the window rejects the session, the loaded model is disposed here
                            // because nothing else holds it.
                            _window.AddReservedSession(loaded, Array.Empty<string>(),
                                ownedSessionDestination);
                        }
                        catch
                        {
                            loaded.Dispose();
                            throw;
                        }
                    }
                    catch (OperationCanceledException) { Model.SetStatus(comparing ?
                        "Comparison canceled. No partial comparison was published." :
                        "Opening the inventory was canceled."); }
                    catch (Exception error) when (InventoryError(error))
                    {
                        // Error messages are capped at 400 characters before they reach the status
                        // line.
                        Model.SetStatus((comparing ? "Comparison unavailable: " :
                            "Inventory was not opened: ") +
                            AnalysisNames.Display(error.Message, 400, false));
                    }
                }
                finally
                {
                    // This repeats the closed flag for paths that leave before the dialog returns.
                    // The order of the cleanup matters: browsing is cancelled and the lease
                    // released before the inspection closes. Interaction ends only if it was
                    // started. The busy flag is cleared before Refresh so the view shows the idle
                    // state.
                    closed = true;
                    browseCancel.Cancel();
                    catalogLease?.Dispose();
                    captured?.Dispose();
                    if (inspection != null) await inspection.CloseAsync();
                    if (interaction) Model.Interaction(false);
                    _persistenceBusy = false;
                    Refresh();
                    Task finishing = openingWork.CloseAsync();
                    // A destination that was never handed to a session is closed only after the
                    // opening work finishes, so it outlives any work still tied to it.
                    if (destination != null) await destination.CloseAfterAsync(finishing);
                    else await finishing;
                }
            }
            finally
            {
                // Progress is released last, so it also covers the early return for the session
                // limit.
                actualProgress.Dispose();
            }
        }
    }
}
