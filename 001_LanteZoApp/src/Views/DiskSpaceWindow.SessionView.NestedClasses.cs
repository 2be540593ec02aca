/*
 * Nested helpers that SessionView uses for its secondary panels and dialogs. They cover a paged
 * list of captured marked or basket entries, the state behind a dialog that browses the
 * saved-analysis catalog to open or compare an analysis, a memory-backed source for recipe
 * previews, a restorer that re-checks a recorded result's scope and focus against the live
 * dataset, and a tracker that ends a modified pointer press. Each holds a back reference to the
 * owning SessionView and works through View.Model. Their UI controls are assigned after
 * construction, so their handlers assume those properties are already set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window {
    private sealed partial class SessionView : Grid, IAnalysisSessionView, IDisposable {
        /// <summary>
        /// Pages through a fixed capture of entry ids. Rows are labelled against the live set
        /// returned by Current, so an entry removed after capture stays listed but is tagged as
        /// removed.
        /// </summary>
        private sealed class MarkedEntriesPage {
            /// <summary>
            /// Rows per page; Show takes at most this many ids starting at _offset.
            /// </summary>
            private const int PageSize = 128;
            /// <summary>
            /// Index into Ids of the first row shown. Only Show writes it; paging handlers and
            /// OnRemove read it.
            /// </summary>
            private int _offset;

            public required SessionView View { get; init; }
            public required bool Basket { get; init; }
            public required AnalysisTree Tree { get; init; }
            public required Func<ulong, string> Describe { get; init; }
            /// <summary>
            /// Called on every refresh and check rather than cached, so labels and the Remove
            /// button follow changes made elsewhere since the capture.
            /// </summary>
            public required Func<IReadOnlySet<ulong>> Current { get; init; }
            public ImmutableHashSet<ulong> Captured { get; set; } = ImmutableHashSet<ulong>.Empty;
            public ImmutableArray<ulong> Ids { get; set; } = ImmutableArray<ulong>.Empty;
            public ListBox List { get; set; } = null!;
            public TextBlock Details { get; set; } = null!;
            public TextBlock Label { get; set; } = null!;
            public Button Previous { get; set; } = null!;
            public Button Next { get; set; } = null!;
            public Button Remove { get; set; } = null!;

            /// <summary>
            /// Ascending numeric order of the captured ids, giving a stable order for paging.
            /// </summary>
            public ImmutableArray<ulong> SortedCaptured() => Captured.Order().ToImmutableArray();

            public void OnSelectionChanged(object? sender, SelectionChangedEventArgs e) {
                // Remove stays disabled for rows no longer in the current set, so an entry can't
                // be removed twice.
                Remove.IsEnabled = List.SelectedItem is MarkedEntry selected && Current().Contains(selected.Id);
                Details.Text = List.SelectedItem is MarkedEntry entry
                    ? Describe(entry.Id)
                    : "Choose a captured entry for its observation details.";
            }

            /// <summary>
            /// From offset 128 this shows offset 0. Math.Max keeps the offset from going negative
            /// if it was not a multiple of the page size.
            /// </summary>
            public void OnPrevious(object? sender, RoutedEventArgs e) {
                if (_offset > 0) {
                    Show(Math.Max(0, _offset - PageSize));
                }
            }

            public void OnNext(object? sender, RoutedEventArgs e) {
                // With 300 ids at offset 128, 256 < 300 so rows 256–299 are shown. At offset 256,
                // 384 < 300 fails and nothing changes.
                if (_offset + PageSize < Ids.Length) {
                    Show(_offset + PageSize);
                }
            }

            /// <summary>
            /// Only acts on a selected row still in the current set. In mark mode that makes
            /// ToggleMark an unmark rather than a re-mark.
            /// </summary>
            public void OnRemove(object? sender, RoutedEventArgs e) {
                if (List.SelectedItem is not MarkedEntry selected || !Current().Contains(selected.Id)) {
                    return;
                }
                if (Basket) {
                    View.Model.Selection.RemoveFromBasket(selected.Id);
                } else {
                    View.Model.Selection.ToggleMark(selected.Id);
                }
                // Re-shows the same page with the removed id still selected. Ids is not changed,
                // so the row stays with its "no longer marked" or "removed from basket" suffix,
                // and Remove is disabled by the same membership test.
                Show(_offset, selected.Id);
                View.Refresh();
            }

            /// <summary>
            /// Rebuilds the rows from Ids at the given start. Without a focus, the new ItemsSource
            /// leaves the previous selection behind. If the focus id is not on this page,
            /// FirstOrDefault yields null and nothing ends up selected.
            /// </summary>
            public void Show(int start, ulong? focus = null) {
                _offset = start;
                List.ItemsSource = Ids.Skip(_offset).Take(PageSize)
                    .Select(id => new MarkedEntry(id, EntryLabel(id)))
                    .ToArray();
                if (focus is ulong focusId) {
                    List.SelectedItem = List.Items.OfType<MarkedEntry>().FirstOrDefault(row => row.Id == focusId);
                }
                Previous.IsEnabled = _offset > 0;
                // Uses the actual row count, not PageSize, so a short last page disables Next.
                Next.IsEnabled = _offset + List.ItemCount < Ids.Length;
                Remove.IsEnabled = List.SelectedItem is MarkedEntry selected && Current().Contains(selected.Id);
                // At offset 128 with 44 rows of 172 this reads "Captured entries 129–172 of 172."
                // An empty capture reads "1–0 of 0".
                Label.Text = $"Captured entries {_offset + 1:N0}–{_offset + List.ItemCount:N0} of {Ids.Length:N0}. "
                    + (Basket ? $"Current basket: {Current().Count:N0}." : $"Currently marked: {Current().Count:N0}.");
            }

            private string EntryLabel(ulong id) {
                // Looks the id up in the tree by its key and falls back to a placeholder name when
                // the tree no longer holds it.
                string name = ImmutableDictionary.GetValueOrDefault(Tree.Items, AnalysisTree.Key(id))?.Name ?? "Missing observation";
                string state = Current().Contains(id) ? "" : Basket ? " · removed from basket" : " · no longer marked";
                return AnalysisNames.Display(name, 256, false) + " · entry " + id.ToString() + state;
            }
        }

        /// <summary>
        /// Backs the saved-analysis dialog. Comparing switches it from opening a saved view to
        /// choosing the previous inventory for a comparison, which also hides pending deletions and
        /// replacements from the choices.
        /// </summary>
        private sealed class SavedAnalysisDialog {
            /// <summary>
            /// True while a catalog read is in progress. It blocks a second browse and turns every
            /// CanUse/CanRestore/CanResolve check false.
            /// </summary>
            private bool _browsing;

            public required SessionView View { get; init; }
            public required bool Comparing { get; init; }
            public SavedAnalysisInspectionPanel Inspection { get; set; } = null!;
            public AnalysisViewWork OpeningWork { get; set; } = null!;
            public CancellationTokenSource BrowseCancel { get; set; } = null!;
            public AnalysisCatalogSnapshot? CatalogLease { get; set; }
            public AnalysisSessionAdmission.Slot? Destination { get; set; }
            public AnalysisSnapshotLease? Captured { get; set; }
            public AnalysisMetric Metric { get; set; }
            public ComboBox Choices { get; set; } = null!;
            public TextBox NameBox { get; set; } = null!;
            public Button Browse { get; set; } = null!;
            public TextBlock CatalogStatus { get; set; } = null!;
            public TextBlock Error { get; set; } = null!;
            public AnalysisSavedEntry? Selected { get; set; }
            public bool Closed { get; set; }

            public Task<OwnedAnalysisInventoryDetails> InspectAsync(Guid id, CancellationToken token) =>
                View.Model.InspectSavedAsync(id, token);

            /// <summary>
            /// Returns the catalog entry only when the typed name still equals the chosen row's
            /// name and the row is not a pending replacement; editing the name drops the
            /// association.
            /// </summary>
            public AnalysisSavedEntry? SelectedEntry() =>
                Choices.SelectedItem is SavedChoice choice && choice.Name == NameBox.Text && choice.Replacement == null
                    ? choice.Entry
                    : null;

            public void OnChoiceChanged(object? sender, SelectionChangedEventArgs e) {
                if (Choices.SelectedItem is SavedChoice choice) {
                    NameBox.Text = choice.Name;
                }
                Inspection.SelectionChanged();
            }

            /// <summary>
            /// Async void event handler. Both work scopes stay entered across the await and are
            /// left when the method completes, so the session and the opening work see the browse
            /// as active for its whole duration.
            /// </summary>
            public async void OnBrowse(object? sender, RoutedEventArgs e) {
                if (View._disposed || _browsing || Closed) {
                    return;
                }
                using var work = View._actualWork.Enter();
                using var opening = OpeningWork.Enter();
                _browsing = true;
                Browse.IsEnabled = false;
                CatalogStatus.Text = "Reading this profile's private catalog…";
                try {
                    try {
                        // Uses BrowseCancel's token, so cancelling that source ends the read with
                        // OperationCanceledException, handled below.
                        AnalysisCatalogSnapshot catalog = await View.Model.ReadSavedCatalogAsync(BrowseCancel.Token);
                        // The dialog may have closed or the view been disposed during the await.
                        // The fresh lease is then disposed instead of stored, so nothing keeps it
                        // alive.
                        if (Closed || View._disposed) {
                            catalog.Dispose();
                            return;
                        }
                        // Releases any lease from an earlier browse before taking the new one, so
                        // at most one catalog lease is held.
                        CatalogLease?.Dispose();
                        CatalogLease = catalog;
                        // Entries that are the incoming side of a pending replacement are left out
                        // here; in open mode they surface as replacement rows labelled with the
                        // previous name.
                        IEnumerable<SavedChoice> saved = catalog.Entries
                            .Where(entry => !catalog.PendingReplacements.Any(p => p.IncomingId == entry.InventoryId))
                            .Select(entry => new SavedChoice(entry.Name, entry, null, null));
                        IEnumerable<SavedChoice> deletions = Comparing
                            ? Enumerable.Empty<SavedChoice>()
                            : catalog.PendingDeletions.Select(p => new SavedChoice(p.Entry.Name, p.Entry, p, null));
                        IEnumerable<SavedChoice> replacements = Comparing
                            ? Enumerable.Empty<SavedChoice>()
                            : catalog.PendingReplacements.Select(p => new SavedChoice(p.Previous.Name, null, null, p));
                        Choices.ItemsSource = saved
                            .Concat(deletions)
                            .Concat(replacements)
                            .Concat(catalog.UnindexedNames.Select(n => new SavedChoice(n, null, null, null)))
                            .ToArray();
                        Choices.IsVisible = true;
                        CatalogStatus.Text = $"{catalog.Entries.Length:N0} named analyses · {catalog.PendingDeletions.Length:N0} pending removals · {catalog.PendingReplacements.Length:N0} pending replacements · {catalog.UnindexedNames.Length:N0} unindexed files. "
                            + (Comparing
                                ? "Select the previous inventory. Comparison uses the captured metric and full inventories."
                                : "Select an analysis to restore its saved view.");
                    } catch (OperationCanceledException) {
                        if (!Closed && !View._disposed) {
                            CatalogStatus.Text = "Catalog browsing canceled.";
                        }
                    } catch (Exception ex) when (InventoryError(ex)) {
                        if (!Closed && !View._disposed) {
                            CatalogStatus.Text = "Catalog unavailable: " + AnalysisNames.Display(ex.Message, 400, false) + " You can still open a known filename.";
                        }
                    }
                } finally {
                    // Runs on every exit, including the early return after closing, so a later
                    // browse is not blocked. The button is only re-enabled while the dialog is
                    // still open.
                    _browsing = false;
                    if (!Closed && !View._disposed) {
                        Browse.IsEnabled = true;
                    }
                }
            }

            public void OnNameChanged(object? sender, TextChangedEventArgs e) {
                // An empty name shows no error text, but CanSubmit still asks InventoryNameError
                // about it.
                Error.Text = string.IsNullOrEmpty(NameBox.Text) ? "" : InventoryNameError(NameBox.Text);
                Inspection.SelectionChanged();
            }

            private SavedChoice? MatchingChoice() =>
                Choices.SelectedItem is SavedChoice choice && choice.Name == NameBox.Text ? choice : null;

            /// <summary>
            /// Submission needs a valid name and no matching pending-replacement row. A comparison
            /// also needs a reserved destination slot; opening needs the window to accept another
            /// session.
            /// </summary>
            public bool CanSubmit() {
                if (InventoryNameError(NameBox.Text) == null && MatchingChoice()?.Replacement == null) {
                    return Comparing ? Destination != null : View._window.CanAddSession;
                }
                return false;
            }

            public bool CanUseEntry() => !_browsing && MatchingChoice()?.Entry != null;

            public bool CanRestorePending() => !_browsing && (MatchingChoice()?.Pending?.PayloadPresent ?? false);

            public bool CanResolveReplacement() => !_browsing && MatchingChoice()?.Replacement != null;

            public Task<DiskSpaceViewModel.ComparisonInputs> PrepareComparisonAsync(CancellationToken token) =>
                View.Model.PrepareComparisonAsync(NameBox.Text, Selected, Captured, Metric, token);

            public Task<DiskSpaceViewModel> OpenSavedAsync(CancellationToken token) =>
                View.Model.OpenSavedAsync(NameBox.Text, Selected, token);
        }

        /// <summary>
        /// Defers the comparison build: nothing runs until the returned function is called with a
        /// token, and the same inputs and mapping are used each time.
        /// </summary>
        private static Func<CancellationToken, Task<DiskSpaceViewModel>> BuildComparison(
            DiskSpaceViewModel.ComparisonInputs inputs,
            ImmutableDictionary<string, string> mapping) =>
            token => inputs.BuildAsync(mapping, token);

        /// <summary>
        /// Previews recipes against an in-memory snapshot lease. The folders recipe is given the
        /// whole tree; every other recipe gets only the tree's metric.
        /// </summary>
        private sealed class RecipeMemorySource {
            public required AnalysisTree Tree { get; init; }
            public required AnalysisSnapshotLease Source { get; init; }
            public required AnalysisSnapshot Snapshot { get; init; }

            public Task<AnalysisRecipePreview> PreviewAsync(AnalysisRecipeRequest choice, CancellationToken token) =>
                choice.Recipe == AnalysisMetadataRecipe.Folders
                    ? AnalysisMemoryRecipes.PreviewFoldersAsync(Source, Tree, choice, token)
                    : AnalysisMemoryRecipes.PreviewAsync(Source, choice, Tree.Metric, token);

            public Task<AnalysisRecipePreview> PreviewSavedAsync(AnalysisSavedRecipe recipe, CancellationToken token) =>
                AnalysisMemoryRecipes.PreviewSavedAsync(Source, recipe, token);

            public Task<AnalysisPathMetadata> ReadPathAsync(ulong id, CancellationToken token) =>
                ReadRecipeMemoryPathAsync(Snapshot, id, token);
        }

        private sealed class RecordedResultRestore {
            public required SessionView View { get; init; }
            public required AnalysisSnapshot Before { get; init; }
            public required string Scope { get; init; }
            public required AnalysisSavedView Saved { get; init; }
            public string? Focus { get; init; }
            public string? ScopeNotice { get; set; }
            public ulong? RestoredFocus { get; private set; }

            /// <summary>
            /// Refuses to restore unless the live dataset has the same session id, epoch and host
            /// profile as the snapshot taken before; otherwise it throws.
            /// </summary>
            public async Task<AnalysisSavedView> RestoreAsync(AnalysisDatasetLease current, CancellationToken token) {
                if (Before.Identity.SessionId != current.Descriptor.Identity.SessionId
                    || Before.Identity.Epoch != current.Descriptor.Identity.Epoch
                    || Before.Identity.HostProfile != current.Descriptor.Identity.HostProfile) {
                    throw new InvalidOperationException("The runtime capture changed before its recorded result was opened.");
                }
                // A nonzero aggregated part means the saved scope pointed at an Other subset; only
                // its parent scope is carried forward.
                var (parentScope, aggregated) = AnalysisSavedCatalog.SplitAggregationScope(Scope);
                string nextScope = parentScope;
                if (aggregated != 0) {
                    ScopeNotice = "The preview's Other subset was cleared because the complete recorded ranking can differ. Showing its captured parent.";
                }
                // Only the captured folder tree verifies its scope; other groupings keep the
                // parent scope unchecked.
                if (AnalysisGroupingRules.UsesNamespaceProjection(Saved.Grouping)) {
                    // In the folder tree the parent scope must verify as a directory. If it fails,
                    // the scope falls back to "scope", and the notice is only set when the saved
                    // scope was not already "scope".
                    ulong? scopeId = await VerifyAsync(current, parentScope, true, token);
                    nextScope = scopeId.HasValue ? AnalysisTree.Key(scopeId.GetValueOrDefault()) : "scope";
                    if (parentScope != "scope" && !scopeId.HasValue) {
                        ScopeNotice = "The preview's folder could not be verified in the recorded result. Showing all captured locations; no selection was transferred.";
                    }
                }
                // Focus is restored only in the folder tree and only when it verifies.
                RestoredFocus = AnalysisGroupingRules.UsesNamespaceProjection(Saved.Grouping)
                    ? await VerifyAsync(current, Focus, false, token)
                    : null;
                // Copies the saved view with only Scope replaced; the rest of the saved view is
                // returned as saved.
                return Saved with { Scope = nextScope };
            }

            public DiskSpaceViewModel.RecordedResultHandoff DetachOwner() =>
                View.Model.DetachRecordedResultOwner(null);

            /// <summary>
            /// Accepts only keys of the form "n:" followed by plain digits, because
            /// NumberStyles.None rejects signs and whitespace. "n:42" yields 42, while "n:-1", "n:
            /// 42" or a null key yield null.
            /// </summary>
            private async Task<ulong?> VerifyAsync(AnalysisDatasetLease current, string? key, bool directory, CancellationToken token) {
                if (key == null
                    || !key.StartsWith("n:", StringComparison.Ordinal)
                    || !ulong.TryParse(key.AsSpan(2), NumberStyles.None, CultureInfo.InvariantCulture, out ulong id)) {
                    return null;
                }
                AnalysisNode? previous = Before.Nodes.FirstOrDefault(node => node.Id == id);
                // The id must have existed in the earlier snapshot and, for a scope check, must
                // have been a directory there.
                if (previous == null || directory && previous.Kind != AnalysisKind.Directory) {
                    return null;
                }
                AnalysisPathMetadata path;
                try {
                    path = await current.ReadPathAsync(id, token);
                } catch (ArgumentOutOfRangeException) {
                    return null;
                }
                return SameObservation(previous, path) ? id : null;
            }

            /// <summary>
            /// Two records match only if root, kind, name, encoding and observed identity agree and
            /// their raw name bytes are equal.
            /// </summary>
            private static bool SameObservation(AnalysisNode previous, AnalysisPathMetadata path) {
                if (previous.RootId != path.RootId
                    || previous.Kind != path.Kind
                    || previous.Name != path.Name
                    || previous.NameEncoding != path.NameEncoding
                    || previous.ObservedIdentity != path.ObservedIdentity) {
                    return false;
                }
                // When raw bytes were not kept, the name is re-encoded with its recorded encoding,
                // so a record with stored bytes can still be compared with one without.
                ReadOnlySpan<byte> previousName = previous.RawName.IsDefaultOrEmpty
                    ? AnalysisRawNames.Encode(previous.NameEncoding, previous.Name)
                    : previous.RawName.AsSpan();
                ReadOnlySpan<byte> currentName = path.RawName.IsDefaultOrEmpty
                    ? AnalysisRawNames.Encode(path.NameEncoding, path.Name)
                    : path.RawName.AsSpan();
                return previousName.SequenceEqual(currentName);
            }
        }

        /// <summary>
        /// Ends the interaction started by a modified pointer press. Release, capture loss and
        /// detach all route to End, and only the first call while the flag is set reports
        /// Interaction(false).
        /// </summary>
        private sealed class ModifiedPressTracker {
            public required SessionView View { get; init; }
            public bool ModifiedPress { get; set; }

            public void End() {
                if (ModifiedPress) {
                    ModifiedPress = false;
                    View.Model.Interaction(false);
                }
            }

            public void OnPointerReleased(object? sender, PointerReleasedEventArgs e) {
                if (ModifiedPress) {
                    // Releasing capture here can also raise capture loss. End clears the flag
                    // before reporting, so the interaction is ended only once either way.
                    e.Pointer.Capture(null);
                    End();
                }
            }

            public void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e) => End();

            public void OnDetached(object? sender, VisualTreeAttachmentEventArgs e) => End();
        }
    }
}
