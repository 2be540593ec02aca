/*
 * Builds and reads the per-location folder-exclusion editors, wires the mark and review-basket
 * buttons and recomputes which of them are offered, and runs the session's async commands:
 * history, deferred indexed results, saved-analysis restore or delete, panel results, reveal and
 * save. The commands share one pattern: they return early when the view is disposed or a guard
 * fails, and hold an `_actualWork.Enter()` scope while running. Most also bracket the awaited call
 * with `Model.Interaction(true)` and a `finally` that calls `Interaction(false)`. They re-check
 * `_disposed` after awaits before touching the model, and report expected failures through
 * `Model.SetStatus` instead of letting them escape.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using Avalonia.Automation;
using System.Collections.Immutable;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class SessionView : Grid, IAnalysisSessionView, IDisposable
    {
        /// <summary>
        /// Creates one labelled editor row per location box and keys it by that box, so later
        /// lookups, renaming and removal all go through `_folderExclusionEditors`. The label gets
        /// its text only from `NameFolderExclusionEditor`, which runs here on each change to the
        /// location's text.
        /// </summary>
        private void AddFolderExclusionEditor(TextBox location)
        {
            var label = new TextBlock { TextWrapping = TextWrapping.Wrap };
            var editor = new TextBox
            {
                AcceptsReturn = true,
                MaxHeight = 105,
                Watermark = "Projects/Cache",
                MaxLength = 32800
            };
            var row = new StackPanel
            {
                Spacing = 3,
                Children = { label, editor }
            };
            _folderExclusionRows.Children.Add(row);
            _folderExclusionEditors.Add(location, (row, label, editor));
            // The index is looked up in `_rootEditors` when the event fires, not when the handler
            // is attached, so the number in the label follows the box's current position.
            location.TextChanged += (_, _) => NameFolderExclusionEditor(location,
                _rootEditors.IndexOf(location));
            // Any edit to the exclusion text refreshes the fast NTFS setup, because the captured
            // exclusions feed into it.
            editor.TextChanged += (_, _) => RefreshFastNtfsSetup();
        }

        /// <summary>
        /// A location with no editor is tolerated; the fast NTFS setup is refreshed whether or not
        /// a row was removed.
        /// </summary>
        private void RemoveFolderExclusionEditor(TextBox location)
        {
            if (_folderExclusionEditors.Remove(location, out var editor))
                _folderExclusionRows.Children.Remove(editor.Row);
            RefreshFastNtfsSetup();
        }

        /// <summary>
        /// Builds the label from the zero-based index plus one. For example, index 0 with location
        /// text C:\ gives "Excluded folders for location 1 (C:\)", with the path shortened by
        /// `AnalysisNames.Display` to 90. The automation name is always the bare label without the
        /// path.
        /// </summary>
        private void NameFolderExclusionEditor(TextBox location, int index)
        {
            if (!_folderExclusionEditors.TryGetValue(location, out var editor)) return;
            var name = $"Excluded folders for location {index + 1}";
            editor.Label.Text = string.IsNullOrEmpty(location.Text) ? name :
                name + " (" + AnalysisNames.Display(location.Text, 90, true) + ")";
            AutomationProperties.SetName(editor.Editor, name);
        }

        /// <summary>
        /// Collects exclusions from the editors of the chosen root rows, by default every row in
        /// `_rootEditors` order. Each exclusion is tagged with its position in `rows`, not with the
        /// editor's own index. With rows [2, 0], lines from editor 2 get root 0 and lines from
        /// editor 0 get root 1.
        /// </summary>
        private ImmutableArray<AnalysisFolderExclusion> CaptureFolderExclusions(
            IReadOnlyList<int>? rows = null)
        {
            var values = ImmutableArray.CreateBuilder<AnalysisFolderExclusion>();
            rows ??= [.. Enumerable.Range(0, _rootEditors.Count)];
            // Lines are split on CR and LF, and empty entries are dropped. Lines that hold only
            // spaces are kept as they are, and a null editor text counts as empty.
            for (var displayedRoot = 0; displayedRoot < rows.Count; displayedRoot++)
                foreach (var line in (_folderExclusionEditors[_rootEditors[rows[displayedRoot]]].Editor.Text
                    ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    values.Add(new AnalysisFolderExclusion(displayedRoot, line));
                    // The check runs after each add, so the result holds at most 33 entries. A
                    // count of 33 means at least 33 lines were present.
                    if (values.Count > 32) return values.ToImmutable();
                }
            return values.ToImmutable();
        }

        private async Task ShowHistoryAsync()
        {
            // Does nothing once disposed or when the model has no history services. The work scope
            // stays held until the history browser closes.
            if (_disposed || Model.HistoryServices is not { } services) return;
            using var work = _actualWork.Enter();
            // The first history page's failure reaches the caller; it is shown, not left to end the program.
            try { await AnalysisHistoryBrowser.ShowAsync(services, _window._dialogs, Model.HistoryLifetime); }
            catch (Exception error) when (IndexedExpectedError(error))
            { if (error is not OperationCanceledException) await _window._dialogs.ShowMessageAsync("History unavailable", AnalysisNames.Display(error.Message), cancellation: Model.HistoryLifetime); }
        }

        /// <summary>
        /// Opens a reviewed deferred indexed selection as a new prepared session tab. The model
        /// must still accept the review both before and inside the `try`, together with the
        /// `_disposed` check. The dataset is retained lazily through the token callback, and the
        /// owner of the recorded result is detached through the model callback.
        /// </summary>
        private async Task OpenIndexedDeferredResultAsync(AnalysisDeferredIndexedReview review,
            CancellationToken cancellation)
        {
            if (!Model.CanApplyIndexedDeferredSelection(review) ||
                Model.HistoryServices is not { } services) return;
            try
            {
                if (_disposed || !Model.CanApplyIndexedDeferredSelection(review)) return;
                await _window.AddPreparedIndexedSessionAsync(token => review.Dataset.RetainAsync(token),
                    review.View.Metric, null, review.View, cancellation, services, null,
                    Model.HistoryNotice, null, null, null, null, null,
                    () => Model.DetachRecordedResultOwner(review.Request), null,
                    review.Selection, "selection");
            }
            catch (Exception error) when (IndexedExpectedError(error))
            {
                // An unconfirmed close is also recorded on the window before the status is set.
                // The early return skips `AcceptIndexedDeferredPublication`, so the reviewed
                // matches stay where they were.
                if (AnalysisCloseUnconfirmedException.IsPresent(error))
                    _window.RecordIndexedCloseFailure(error);
                if (!_disposed) Model.SetStatus(
                    "Reviewed matches were kept; a new tab could not open: " +
                    AnalysisNames.Display(error.Message, 400));
                return;
            }
            // Reached only after the new tab opened without an expected error, so the deferred
            // review is marked as published only on success.
            Model.AcceptIndexedDeferredPublication(review);
        }

        /// <summary>
        /// Restores or deletes one saved inventory, chosen by `restore`. It prepares a review under
        /// progress, asks for confirmation, then applies the change to the same captured object.
        /// `await using` disposes the captured preparation on every path out of the block,
        /// including cancel and early returns.
        /// </summary>
        private async Task MaintainSavedAsync(Guid inventory, bool restore)
        {
            try
            {
                var captured = await WithInventoryProgress("Checking saved analysis",
                    token => Model.PrepareSavedMaintenanceAsync(inventory, token));
                await using (captured)
                {
                    // A disposed view is treated like a declined confirmation and still reports
                    // that the saved analysis was kept.
                    if (_disposed || !await SavedAnalysisMaintenanceDialog.ConfirmAsync(_window._dialogs, captured.Review,
                        Model.SavedDirectory ?? "", restore))
                    {
                        Model.SetStatus("The saved analysis was kept.");
                        return;
                    }
                    // The window can be hidden while the dialog is open. In that case the change
                    // is skipped silently, but `captured` is still disposed.
                    if (_disposed || !_window.IsVisible) return;
                    var result = await WithInventoryProgress(
                        restore ? "Restoring named analysis" : "Deleting named analysis",
                        token => captured.ChangeAsync(restore, token));
                    Model.SetStatus(result.Detail);
                }
            }
            catch (OwnedAnalysisDeletionException error)
            {
                // `OwnedAnalysisDeletionException` must be caught before the general inventory
                // filter, so its own outcome detail reaches the status and the unconfirmed close
                // is recorded.
                _actualWork.RecordUnconfirmedClose(error);
                Model.SetStatus(error.Outcome.Detail);
            }
            catch (OperationCanceledException)
            {
                Model.SetStatus("Saved-analysis maintenance canceled. Inspect any pending entry before retrying.");
            }
            catch (Exception error) when (InventoryError(error))
            {
                _actualWork.RecordUnconfirmedClose(error);
                Model.SetStatus("Saved analysis was not changed: " +
                    AnalysisNames.Display(error.Message, 400));
            }
        }

        /// <summary>
        /// Sets up the summary text's accessibility, adds the basket buttons to `_basketHost` in a
        /// fixed order, and attaches their click handlers. The review basket button and the marks
        /// button share `ReviewMarksAsync`, with the basket variant passing true.
        /// </summary>
        private void AddMemorySelectionControls()
        {
            AutomationProperties.SetAutomationId(_basket, "Captured selection summary");
            AutomationProperties.SetLiveSetting(_basket, AutomationLiveSetting.Polite);
            ToolTip.SetTip(_basket, new RichTip("Focus, marks and the review basket",
                help: SelectionModelHelp));
            AutomationProperties.SetHelpText(_basket, SelectionModelHelp);
            _basketHost.Children.Add(_clearMemoryMarks);
            _basketHost.Children.Add(_reviewMarks);
            _basketHost.Children.Add(_openPanelResults);
            _basketHost.Children.Add(_reviewDuplicates);
            _basketHost.Children.Add(_reviewMemoryBasket);
            _basketHost.Children.Add(_reviewMemoryBasketActions);
            _basketHost.Children.Add(_retryMarkCounts);
            ToolTip.SetTip(_markMatches, new RichTip("Mark matching files in this scope",
                help: "Marks regular-file matches in the displayed scope and revision. Focus does not narrow this scope. Context folders, hidden aliases and future observations are excluded. At most 100,000 distinct paths can be marked."));
            ToolTip.SetTip(_reviewMarks, new RichTip("Review marked entries",
                help: "Inspect marked entries across locations and filters. Unmarking an entry leaves the independent review basket unchanged."));
            _markMatches.Click += async (_, _) => await Model.MarkMatchingFilesAsync();
            _clearMemoryMarks.Click += (_, _) => Model.ClearMarks();
            _reviewMarks.Click += async (_, _) => await ReviewMarksAsync();
            _openPanelResults.Click += (_, _) => OpenPanelResultsAsync();
            _reviewMemoryBasket.Click += async (_,_) => await ReviewMarksAsync(true);
            _reviewMemoryBasketActions.Click += (_,_) => ReviewCleanupAsync(AnalysisVerb.ReviewBasket, true);
            _reviewDuplicates.Click += (_, _) => ReviewDuplicatesAsync();
            // Retrying asks the model to recount mark visibility with its flag set, then refreshes
            // so the retry button and summary update at once.
            _retryMarkCounts.Click += (_, __) =>
            {
                Model.ScheduleMarkVisibility(true);
                Refresh();
            };
            AddDeferredSelectionControls();
        }

        /// <summary>
        /// Recomputes every selection-related button's availability and the summary line. `Offer`
        /// gets a refusal text, or null to enable the button. A missing tree takes precedence over
        /// every other reason, then the empty-marks or empty-basket reasons, then an open review of
        /// the marks.
        /// </summary>
        private void RefreshMemorySelection()
        {
            Model.ScheduleMarkVisibility();
            RefreshDeferredSelection();
            UpdatePreviewButton(_previewFile,
                PreviewRefusal(FocusedPreviewPath, Model.BranchRuntime));
            UpdateRevealButton(_revealInPanel,
                PanelRevealRefusal(Model.HistoryServices, Model.BranchRuntime, FocusedRevealPath));
            // The results count is the larger of the mark count and one for a focused cleanup
            // path. With 0 marks and a focused path this is 1, so a focused entry alone can open
            // results.
            UpdateResultsButton(_openPanelResults, Model.HistoryServices,
                Math.Max(Model.Selection.Marks.Count, FocusedCleanupPath.HasValue ? 1 : 0));
            var treeMissing = Model.Tree is null ? "Wait until the first results are shown." : null;
            var noMarks = treeMissing ?? (Model.Selection.Marks.Count == 0 ?
                "Mark entries first." : _reviewingMarks ?
                "A review of the marks is open." : null);
            var emptyBasket = treeMissing ?? (Model.Selection.Basket.Count == 0 ?
                "The review basket is empty. Add entries to review first." : null);
            Offer(_reviewMarks, noMarks);
            Offer(_reviewMemoryBasket, emptyBasket ?? (_reviewingMarks ?
                "A review of the marks is open." : null));
            Offer(_reviewMemoryBasketActions, emptyBasket);
            Offer(_reviewCleanup, treeMissing ?? (Model.Selection.Marks.Count != 0 ||
                FocusedCleanupPath.HasValue ? null :
                "Mark entries, or select a real file or folder, first."));
            Offer(_reviewDuplicates, noMarks);
            Offer(_markMatches, treeMissing ?? (Model.IsCapturingMatches ?
                "Matching files are being marked." : null));
            // Clearing stays offered while matches are being captured, even with zero marks.
            Offer(_clearMemoryMarks, Model.Selection.Marks.Count == 0 &&
                !Model.IsCapturingMatches ? "Nothing is marked." : null);
            _retryMarkCounts.IsVisible = Model.MarkVisibilityError is not null;
            var text = SelectionCounts(Model.Selection.Marks.Count, Model.Selection.Basket.Count);
            // Scope details are appended only when something is marked. A null `MarkVisibility`
            // shows either the recorded error or a counting-in-progress note. For example, 5 in
            // scope, 3 listed, 2 elsewhere, 1 hidden and 0 missing end with the hidden count and a
            // period.
            if (Model.Selection.Marks.Count != 0)
            {
                var visibility = Model.MarkVisibility;
                text += visibility is null ?
                    " " + (Model.MarkVisibilityError is { } visibilityError ?
                        "Mark scope counts unavailable: " + visibilityError :
                        "Counting marked entries in this scope and filter…") :
                    $" {visibility.InScope:N0} in this scope · {Model.ListedMarks:N0} in this table · {visibility.Elsewhere:N0} elsewhere · " +
                    $"{visibility.HiddenByFilter:N0} marked items hidden by filters" +
                    (visibility.Missing == 0 ? "." : $" · {visibility.Missing:N0} absent from this captured revision.");
            }
            // Assigning only when the text differs keeps the polite live region from receiving
            // identical updates.
            if (_basket.Text != text) _basket.Text = text;
            // The footer is hidden for an idle session with no tree. Otherwise it shows when the
            // deferred selection host is visible, or when a tree exists and there are marks,
            // basket entries, a capture in progress or a visibility error.
            var datasetEmpty = Model.Phase == AnalysisPhase.Idle && Model.Tree is null;
            _basketFooter.IsVisible = !datasetEmpty && (_deferredSelectionHost.IsVisible ||
                (Model.Tree is not null && (Model.Selection.Marks.Count != 0 ||
                 Model.Selection.Basket.Count != 0 || Model.IsCapturingMatches ||
                 Model.MarkVisibilityError is not null)));
        }

        /// <summary>
        /// Opens panel results for a reviewed selection, or for one captured from the current marks
        /// and focus. It returns silently if a dialog is already open, there is no tree or
        /// services, or the panel refuses that many paths. The snapshot is read once and the
        /// displayed owner is retained, so the path reader closure keeps resolving ids against this
        /// revision even if the tree is replaced meanwhile.
        /// </summary>
        private async Task OpenPanelResultsAsync(CleanupSelection? reviewed = null)
        {
            if (_disposed || _window._dialogs.IsOpen || Model.Tree is not { } tree ||
                Model.HistoryServices is not { } services) return;
            var selection = reviewed ?? CleanupSelection.Capture(Model.Selection,
                FocusedCleanupPath, false);
            if (PanelResultsRefusal(services, selection.Paths.Count) is not null) return;
            using var work = _actualWork.Enter();
            using var owner = Model.RetainDisplayedOwner();
            var snapshot = tree.Snapshot;
            Model.Interaction(true);
            try
            {
                await _window.ShowPanelResultsAsync(services, selection,
                    snapshot.Roots, snapshot.Taint,
                    (id, token) => ReadRecipeMemoryPathAsync(snapshot, id, token),
                    Model.PanelResultsRuntime, snapshot.Identity,
                    Model.HistoryLifetime);
            }
            catch(OperationCanceledException) {}
            catch (Exception error) when (IndexedExpectedError(error))
            {
                // Expected failures record an unconfirmed close on the work scope. The window also
                // records it when an unconfirmed-close exception is present, and a status is set
                // only while the view is alive.
                _actualWork.RecordUnconfirmedClose(error);
                if (AnalysisCloseUnconfirmedException.IsPresent(error))
                    _window.RecordIndexedCloseFailure(error);
                if (!_disposed) Model.SetStatus("Could not open results. " +
                    AnalysisNames.Display(error.Message, 380));
            }
            finally
            {
                Model.Interaction(false);
            }
        }

        /// <summary>
        /// Yields the focused node's id only when it can be revealed: included by policy, measured
        /// metadata, not marked cloud (null is accepted), and either a file or a directory with a
        /// positive `ParentId`, which excludes a directory whose `ParentId` is 0. With no focus the
        /// lookup uses an empty key.
        /// </summary>
        private ulong? FocusedRevealPath
        {
            get
            {
                var node = Model.Tree?.Items.GetValueOrDefault(Model.Selection.Focus ??
                    "")?.CapturedNode;
                return node is { IncludedByPolicy: true, MetadataState: MeasurementState.Measured,
                        Cloud: not true } candidate &&
                    (candidate.Kind == AnalysisKind.File ||
                     (candidate.Kind == AnalysisKind.Directory && candidate.ParentId > 0))
                    ? candidate.Id : null;
            }
        }

        /// <summary>
        /// Reveals a path for the revision the caller captured when the entry was selected. If that
        /// identity no longer matches the displayed snapshot, the request is refused with a status
        /// instead of revealing an id from another revision.
        /// </summary>
        private async Task RevealFocusedPathAsync(ulong? path, SessionIdentity? revision)
        {
            if (_disposed || _window._dialogs.IsOpen ||
                PanelRevealRefusal(Model.HistoryServices, Model.BranchRuntime, path) is not null)
                return;
            if (revision is null || revision != Model.Tree?.Snapshot.Identity)
            {
                Model.SetStatus("The displayed revision changed. Select the entry again.");
                return;
            }
            using var work = _actualWork.Enter();
            Model.Interaction(true);
            try
            {
                await _window.RevealPathAsync(Model.HistoryServices, Model.BranchRuntime,
                    revision, path!.Value, Model.HistoryLifetime);
            }
            catch (OperationCanceledException) {}
            catch (Exception error) when (IndexedExpectedError(error))
            {
                _actualWork.RecordUnconfirmedClose(error);
                if (AnalysisCloseUnconfirmedException.IsPresent(error))
                    _window.RecordIndexedCloseFailure(error);
                if (!_disposed) Model.SetStatus("Reveal unavailable. " +
                    AnalysisNames.Display(error.Message, 380));
            }
            finally
            {
                Model.Interaction(false);
            }
        }

        /// <summary>
        /// Setting the flag to its current value does nothing. A real change lazily creates
        /// `_commandFocus` and passes it the new busy state.
        /// </summary>
        private bool _persistenceBusy
        {
            get => _persistenceBusyFlag;
            set
            {
                if (_persistenceBusyFlag == value) return;
                _persistenceBusyFlag = value;
                _commandFocus ??= new(this);
                _commandFocus.Busy(value);
            }
        }

        /// <summary>
        /// Saves the displayed revision as a named inventory. The busy flag and interaction are
        /// set, and the view refreshed, before the dialog, and all are undone in `finally`. The
        /// revision from `CaptureDisplayedRevision` is disposed when the `try` body ends. It stays
        /// held across the dialog, the name check and the save or replace, so all three refer to
        /// the same snapshot.
        /// </summary>
        private async Task SaveAsync()
        {
            if (_disposed || _persistenceBusy || !Model.CanSave) return;
            using var actualWork = _actualWork.Enter();
            _persistenceBusy = true;
            Model.Interaction(true);
            Refresh();
            try
            {
                using var revision = Model.CaptureDisplayedRevision();
                var name = new TextBox
                {
                    Text = "Analysis " + DiskSpaceViewModel.FileStamp(DateTime.Now) + ".fcdsa",
                    Watermark = "Analysis name.fcdsa",
                    MaxLength = 120
                };
                AutomationProperties.SetName(name, "Inventory filename");
                var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
                var content = new StackPanel { Spacing = 8,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Save the entire captured inventory, including paths, identities and observed metadata. File contents are excluded. The display filter does not limit this save.",
                            TextWrapping = TextWrapping.Wrap
                        },
                        new TextBlock
                        {
                            Text = "Saved analyses folder: " + AnalysisNames.Display(Model.SavedDirectory ?? "", 4096, false) + "\n" +
                                "Observed " + DiskSpaceViewModel.LocalInterval(revision.Snapshot.Identity.StartedUtc,
                                    revision.Snapshot.Identity.ObservedUtc) + ". " +
                                (revision.Snapshot.Coverage == NamespaceCoverage.Complete ?
                                    "Traversal complete under the captured policy." :
                                    "Partial observations remain partial.") + " The live scan can continue.",
                            TextWrapping = TextWrapping.Wrap
                        },
                        name,
                        error
                    }};
                // An empty name clears the message. The Save button's availability still calls
                // `InventoryNameError` itself, on every name.
                name.TextChanged += (_, _) => error.Text = string.IsNullOrEmpty(name.Text)
                    ? "" : InventoryNameError(name.Text);
                AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Assertive);
                WatchEnter(name);
                var confirmed = await _window._dialogs.ShowCustomAsync("Save named analysis", content,
                    [
                        new DialogButton("Cancel", false, true, true, false),
                        new DialogButton("Save new inventory", true, false, false, false)
                        {
                            IsAvailable = () => InventoryNameError(name.Text) is null
                        }
                    ],
                    name);
                if (confirmed is not true)
                {
                    // When the dialog ended unconfirmed after Enter was pressed with a non-blank
                    // name, the status explains that Enter did not save.
                    if (!_disposed && EnterPressed(name) && !string.IsNullOrWhiteSpace(name.Text))
                        Model.SetStatus(NotSavedByEnter);
                }
                if (confirmed is not true || _disposed) return;
                var replacement = await WithInventoryProgress("Checking inventory name",
                    token => Model.FindSavedReplacementAsync(name.Text, token));
                if (_disposed) return;
                // An existing inventory found under this name turns the save into a replacement of
                // that inventory, using the same captured revision.
                if (replacement is not null)
                {
                    await ReplaceSavedAsync(replacement.InventoryId, revision);
                    return;
                }
                var receipt = await WithInventoryProgress("Saving inventory",
                    token => Model.SaveNewAsync(name.Text, revision, token));
                if (!_disposed) Model.SetStatus("Saved " + AnalysisNames.Display(receipt.Name, 240) + ". " +
                    (revision.Snapshot.Coverage == NamespaceCoverage.Complete ?
                        "Captured traversal complete under policy." :
                        "Partial observations remain partial."));
            }
            catch (OperationCanceledException)
            {
                Model.SetStatus("Inventory save canceled. No successful save is claimed.");
            }
            catch (AnalysisPublicationUncertainException)
            {
                // These specific persistence exceptions are caught before the general inventory
                // filter, so each partial outcome gets its own status instead of a generic
                // failure.
                Model.SetStatus(
                    "The inventory name was published, but durability is uncertain. " +
                    "Keep that file and inspect it before trying another name.");
            }
            catch (AnalysisCatalogUpdateException error)
            {
                Model.SetStatus("Saved " + AnalysisNames.Display(error.Receipt.Name, 240) +
                    ", but its catalog entry is incomplete. " +
                    "Keep the file and open it by filename.");
            }
            catch (Exception error) when (InventoryError(error))
            {
                Model.SetStatus("Inventory was not saved: " + AnalysisNames.Display(error.Message, 400));
            }
            finally
            {
                _persistenceBusy = false;
                Model.Interaction(false);
                Refresh();
            }
        }

        /// <summary>
        /// Comparison reuses the saved-analysis opening path with its flag set to true.
        /// </summary>
        private Task CompareAsync() => OpenSavedAsync(true);
    }
}
