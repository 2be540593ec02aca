using System.Collections.Immutable;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

// Members of the window and its views that the comparison pieces (.SessionView.ComparisonPersistence,
// .SessionOpening, .IndexedSessionView.InventoryReplaceAndReportExport, .SavedComparisonOpen, .Confirmations,
// .ReportAndPrimaryReads, .DuplicateReadResults, .FilePreview, .View, .IndexedComparisonView) use
// and that no other piece holds.
public sealed partial class DiskSpaceWindow
{
    /// <summary>
    /// Asks for one line of text. The confirm button stays unavailable while validate returns an
    /// error; null means the prompt was dismissed.
    /// </summary>
    private async Task<string?> TextPromptAsync(string title, string initial, string message, string confirm,
        Func<string, string?> validate, string? placeholder = null)
    {
        PromptResult? result = await _dialogs.PromptAsync(new PromptOptions(title, message)
        {
            Text = initial, Validate = validate, ConfirmText = confirm, SelectStem = true, Hint = placeholder is null ? null : "For example: " + placeholder
        });
        return result?.Text;
    }

    /// <summary>
    /// Null for a portable output filename with a supported extension, otherwise the reason it is
    /// refused.
    /// </summary>
    private static string? ExportNameProblem(string? name)
    {
        try { AnalysisExportDestination.ValidateName(name!); return null; }
        catch (ArgumentException error) { return error.Message; }
    }

    /// <summary>
    /// Indexed work that keeps another indexed comparison from opening: preparations in flight and
    /// the comparisons already open.
    /// </summary>
    private int IndexedAnalysisOperations => _pendingIndexed + _sessions.OfType<IndexedComparisonView>().Count();

    /// <summary>
    /// Runs a read of private analysis storage for a dialog that stays open. The dialog cannot
    /// close while the read runs; the read shows its own cancellable progress. A canceled read
    /// throws OperationCanceledException.
    /// </summary>
    private async Task<T> RunIndexedAnalysisMaintenanceAsync<T>(Func<CancellationToken, Task<T>> run, DialogCloser closer,
        string title, string detail, CancellationToken cancellation) where T : class
    {
        closer.CanClose = false;
        T? value = await IndexedComparisonProgressAsync(title, run, cancellation, detail);
        return value ?? throw new OperationCanceledException(title + " was canceled.");
    }

    /// <summary>The profile's saved comparisons: browse, open or delete one.</summary>
    private Task OpenIndexedComparisonAsync(AppServices services, CancellationToken lifetime, AnalysisViewWork owner)
        => RunIndexedComparisonOpenAsync(services, owner, lifetime);

    /// <summary>
    /// Opens a saved or imported indexed comparison in a new tab: both captured inventories are
    /// acquired and compared again by the saved metric and root mapping, and the saved view
    /// (query, ranking, chart and focus) is restored. A null prepared comparison (a canceled
    /// read) opens nothing. reviewLimited is asked before non-comparable totals are shown. A copy
    /// opened by its savedName is remembered as that saved copy once its view is restored.
    /// </summary>
    private async Task AddPreparedIndexedComparisonSessionAsync(AppServices services,
        Func<CancellationToken, Task<AnalysisSavedIndexedComparison?>> prepare, CancellationToken cancellation,
        Func<AnalysisComparisonCompatibility, Task<bool>>? reviewLimited, string? savedName = null)
    {
        if (await prepare(cancellation) is not { } saved) return;
        await using (saved)
        {
            await using AnalysisDatasetLease previous = await saved.Previous.AcquireAsync(cancellation);
            await using AnalysisDatasetLease current = await saved.Current.AcquireAsync(cancellation);
            int before = _sessions.Count;
            if (!await Open(previous, current, saved.View.Metric, saved.PreviousLabel, saved.StructuralRoots,
                    reviewLimited!, null!, services, cancellation)) return;
            if (_sessions.Count > before && _sessions[^1] is IndexedComparisonView view)
            {
                try { await view.RestoreAsync(saved.View, cancellation); if (savedName is not null) view.RememberSavedComparison(saved.ComparisonId, savedName, saved.View); }
                catch (Exception error) when (IndexedExpectedError(error))
                {
                    await _dialogs.ShowMessageAsync("Saved comparison view unavailable",
                        "The comparison opened with its default view. " + AnalysisNames.Display(error.Message), cancellation: cancellation);
                }
            }
        }
    }

    /// <summary>
    /// Awaits a progress dialog until it has closed. A dialog closed by cancellation of its own
    /// token counts as closed.
    /// </summary>
    private static async Task WaitForDialogCloseAsync(Task dialog)
    {
        try { await dialog; }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The cancellation of one cancellable progress dialog and the work it shows: canceling, the
    /// caller's lifetime or disposal stops both. HasStarted tells whether the work was handed the
    /// token, so its outcome must be observed.
    /// </summary>
    private sealed class CancelDialogLifetime(string what, CancellationToken lifetime) : IDisposable
    {
        private readonly CancellationTokenSource _cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        private int _started;

        public string What { get; } = what;

        public CancellationToken Token
        {
            get { Volatile.Write(ref _started, 1); return _cancel.Token; }
        }

        public bool HasStarted => Volatile.Read(ref _started) != 0;

        public void Cancel() => _cancel.Cancel();

        public void Dispose()
        {
            _cancel.Cancel();
            _cancel.Dispose();
        }
    }

    private sealed partial class SessionView
    {
        /// <summary>Opens the full selection details and actions (the selection inspector).</summary>
        private Task InspectAsync() => ShowSelectionDetailsAsync();

        /// <summary>
        /// Lets the user browse this profile's private comparison names and pick one. Returns the
        /// chosen name, or null when the dialog was dismissed.
        /// </summary>
        private async Task<string?> ChooseSavedComparisonAsync()
        {
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(Model.HistoryLifetime, _window._indexedLifetime.Token);
            var state = new OpenComparisonState
            {
                session = this, opening = new AnalysisViewWork(), cancel = cancel,
                choices = new ComboBox { IsVisible = false, MaxWidth = 600 },
                name = new TextBox { Watermark = "Comparison.fcdsc", MaxLength = 120, MinWidth = 220 },
                status = new TextBlock { TextWrapping = TextWrapping.Wrap },
                error = new TextBlock { TextWrapping = TextWrapping.Wrap },
                browse = new Button { Content = "Browse saved comparisons" }
            };
            AutomationProperties.SetName(state.choices, "Saved comparisons");
            AutomationProperties.SetName(state.name, "Saved comparison filename");
            AutomationProperties.SetLiveSetting(state.status, AutomationLiveSetting.Polite);
            AutomationProperties.SetLiveSetting(state.error, AutomationLiveSetting.Assertive);
            state.choices.SelectionChanged += state.ChoiceChanged;
            state.name.TextChanged += state.NameChanged;
            state.browse.Click += state.BrowseAsync;
            var layout = new StackPanel { Spacing = 8 };
            layout.Children.Add(SessionText("Open both captured inventories and the saved comparison settings from this private profile in a new tab. Sources remain disconnected."));
            layout.Children.Add(state.browse);
            layout.Children.Add(state.status);
            layout.Children.Add(state.choices);
            layout.Children.Add(state.name);
            layout.Children.Add(state.error);
            try
            {
                object? answer = await _window._dialogs.ShowCustomAsync("Open saved comparison", layout,
                    new[]
                    {
                        new DialogButton("Cancel", false, IsCancel: true),
                        new DialogButton("Open comparison", true, IsDefault: true) { IsAvailable = state.CanOpen }
                    }, initialFocus: state.name, cancellation: cancel.Token);
                return answer is true && !_disposed && state.CanOpen() ? state.name.Text : null;
            }
            finally
            {
                // A browse still running is stopped and awaited before the dialog's state goes.
                state.closed = true;
                cancel.Cancel();
                await state.opening.CloseAsync();
            }
        }
    }

    private sealed partial class IndexedSessionView
    {
        /// <summary>
        /// Opens a named analysis of this profile in a new tab or, when comparing, compares the whole
        /// current captured inventory (Current) with it (Previous). The catalog is read only when
        /// browsing; a pending replacement is offered for review instead of opening. Recorded
        /// locations stay offline.
        /// </summary>
        private async Task OpenInventoryAsync(bool comparing)
        {
            if (_disposed || _persistenceBusy || !HasInventoryStore || _services is not { } services || _window._dialogs.IsOpen) return;
            if (!_window.CanAddSession)
            {
                _window.ExplainSessionLimit();
                return;
            }
            using var actual = _actualWork.Enter();
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_selectionLifetime.Token);
            AnalysisCatalogSnapshot? catalog = null;
            bool loading = false, closed = false;
            var name = new TextBox { Watermark = "Analysis.fcdsa", MaxLength = 120, MinWidth = 220 };
            AutomationProperties.SetName(name, "Saved analysis filename");
            var choices = new ComboBox { IsVisible = false, MaxWidth = 600 };
            AutomationProperties.SetName(choices, "Saved analyses");
            var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
            AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Polite);
            var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
            var browse = new Button { Content = "Browse saved analyses" };
            var mapStructure = new CheckBox { Content = "Map recorded roots explicitly", IsVisible = comparing };
            // A catalog choice counts only while the typed name still equals its name.
            InventoryChoice? Selected() => choices.SelectedItem is InventoryChoice choice && choice.Name == name.Text ? choice : null;
            bool CanAdd() => InventoryFilenameError(name.Text) is null && !loading && Selected()?.Replacement is null &&
                _window.CanAddSession && (!comparing || AnalysisIndexedComparison.IndexCapacityRefusal is null);
            choices.SelectionChanged += (_, _) => { if (choices.SelectedItem is InventoryChoice choice) name.Text = choice.Name; };
            name.TextChanged += (_, _) => error.Text = string.IsNullOrEmpty(name.Text) ? "" : InventoryFilenameError(name.Text) ?? "";
            browse.Click += async (_, _) =>
            {
                if (loading || closed || _disposed) return;
                using var work = _actualWork.Enter();
                loading = true; browse.IsEnabled = false; message.Text = "Reading this profile's named analyses…";
                try
                {
                    var data = await ReadInventoryCatalogAsync(cancel.Token);
                    if (closed || _disposed) { data.Dispose(); return; }
                    catalog?.Dispose(); catalog = data;
                    // The incoming side of a pending replacement is listed under its previous name.
                    choices.ItemsSource = data.Entries.Where(entry =>
                            !data.PendingReplacements.Any(p => p.IncomingId == entry.InventoryId))
                        .Select(entry => new InventoryChoice(entry.Name, entry))
                        .Concat(data.PendingDeletions.Select(p => new InventoryChoice(p.Entry.Name, p.Entry, p)))
                        .Concat(data.PendingReplacements.Select(p => new InventoryChoice(p.Previous.Name, null!, null, p)))
                        .Concat(data.UnindexedNames.Select(text => new InventoryChoice(text, null!))).ToArray();
                    choices.IsVisible = true;
                    message.Text = $"{data.Entries.Length:N0} named analyses · {data.PendingDeletions.Length:N0} pending removals · {data.PendingReplacements.Length:N0} pending replacements · {data.UnindexedNames.Length:N0} unindexed files.";
                }
                catch (OperationCanceledException) { }
                catch (Exception failure) when (Expected(failure))
                {
                    RememberViewCloseFailure(failure);
                    if (!closed && !_disposed) message.Text = "Catalog unavailable: " + AnalysisNames.Display(failure.Message, 400, false);
                }
                finally { loading = false; if (!closed && !_disposed) browse.IsEnabled = true; }
            };
            var layout = new StackPanel { Spacing = 8 };
            layout.Children.Add(new TextBlock
            {
                Text = comparing
                    ? "Choose a saved analysis as Previous. The entire current captured inventory is Current; the display filter does not restrict either input. Recorded paths remain offline."
                    : "Open a saved analysis of this profile in a new tab. Recorded locations stay offline.",
                TextWrapping = TextWrapping.Wrap
            });
            layout.Children.Add(browse); layout.Children.Add(message); layout.Children.Add(choices);
            layout.Children.Add(name); layout.Children.Add(mapStructure); layout.Children.Add(error);
            object? answer;
            string filename;
            InventoryChoice? chosen;
            try
            {
                answer = await _window._dialogs.ShowCustomAsync(comparing ? "Compare with saved analysis" : "Open saved analysis", layout,
                    new[]
                    {
                        new DialogButton("Cancel", false, IsCancel: true),
                        new DialogButton("Review pending replacement…", SavedAnalysisMaintenanceAction.Replacement)
                        {
                            HelpText = "Review the remaining versions of an interrupted replacement before opening it.",
                            IsAvailable = () => !loading && Selected()?.Replacement is not null
                        },
                        new DialogButton(comparing ? "Compare observations" : "Open observations", true, IsDefault: true) { IsAvailable = CanAdd }
                    }, name, cancellation: cancel.Token);
                filename = name.Text ?? "";
                chosen = Selected();
            }
            finally { closed = true; catalog?.Dispose(); }
            if (_disposed) return;
            if (answer is SavedAnalysisMaintenanceAction.Replacement && chosen?.Replacement is { } replacement)
            {
                await RecoverSavedAsync(replacement.OperationId, cancel);
                return;
            }
            if (answer is not true || !CanAdd()) return;
            AnalysisSavedEntry? entry = chosen?.Entry;
            async Task<AnalysisDatasetLease> LoadAsync(CancellationToken token)
            {
                // Assigned before the inventory and acquisition are released, so a failing release
                // cannot leak the acquired lease.
                AnalysisDatasetLease? retained = null;
                try
                {
                    await using var prepared = await AnalysisIndexedAcquisition.PrepareAsync(services, token);
                    await using var inventory = await prepared.LoadInventoryAsync(filename, entry, token);
                    return retained = await inventory.AcquireAsync(token);
                }
                catch
                {
                    if (retained is not null) await retained.DisposeAsync();
                    throw;
                }
            }
            _persistenceBusy = true; Interaction(true); RefreshIndexedPersistence();
            try
            {
                if (!comparing)
                {
                    var receipt = entry is null ? null : new AnalysisInventoryReceipt(entry.InventoryId, entry.Name, entry.Bytes);
                    await _window.AddPreparedIndexedSessionAsync(LoadAsync, entry?.View.Metric ?? CapturePublishedView().Metric,
                        null, entry?.View, cancel.Token, services, openedInventory: () => receipt,
                        historyNotice: "Saved inventory · offline observations. Recorded locations stay disconnected.", tabRole: "saved");
                    return;
                }
                AnalysisDatasetLease previous = await InventoryProgressAsync("Reading saved analysis", LoadAsync, cancel);
                await using (previous)
                {
                    ImmutableDictionary<string, string>? mapping = null;
                    // When no recorded root pairs automatically, the mapping review opens unasked.
                    bool maps;
                    try { maps = AnalysisComparison.MapRoots(previous.Descriptor.Roots, previous.Descriptor.Identity, _source.Descriptor.Roots, _source.Descriptor.Identity, null).Count > 0; }
                    catch (InvalidOperationException) { maps = false; }
                    if (mapStructure.IsChecked == true || !maps)
                    {
                        mapping = await _window.ReviewRootMappingAsync(previous.Descriptor.Roots, _source.Descriptor.Roots);
                        // A declined mapping review abandons the comparison.
                        if (mapping is null || _disposed) return;
                    }
                    if (!await _window.AddIndexedComparisonSessionAsync(previous, _source, CapturePublishedView().Metric, mapping,
                            filename, cancel.Token, ConfirmLimitedComparisonAsync, null, services) && !_disposed)
                        PersistenceStatus = "The comparison was not opened. Both captured results are kept.";
                    // A shown comparison drops an earlier attempt's failure line.
                    else if (!_disposed) PersistenceStatus = null;
                }
            }
            catch (OperationCanceledException)
            {
                if (!_disposed) PersistenceStatus = comparing ? "Comparison canceled." : "Opening canceled.";
            }
            catch (Exception failure) when (Expected(failure))
            {
                RememberViewCloseFailure(failure);
                if (!_disposed) PersistenceStatus = (comparing ? "Comparison unavailable: " : "Saved analysis unavailable: ") +
                    AnalysisNames.Display(failure.Message, 400, false);
            }
            finally
            {
                _persistenceBusy = false; Interaction(false);
                if (!_disposed) RefreshIndexedPersistence();
            }
        }

        /// <summary>
        /// Asks before showing a comparison whose totals are not comparable; only the differences
        /// of comparable parts stay meaningful.
        /// </summary>
        private Task<bool> ConfirmLimitedComparisonAsync(AnalysisComparisonCompatibility? compatibility) =>
            _window._dialogs.ConfirmAsync("Limited comparison",
                "The two captured inventories were recorded under different scopes, policies or measurement bases, so their totals are not comparable. " +
                "Differences remain qualified metadata observations. Show the comparison anyway?", "Show comparison");
    }

    private sealed partial class IndexedComparisonView
    {
        /// <summary>
        /// Names a row's entity on one side by its first recorded member path, as the table lists
        /// it. No control is touched.
        /// </summary>
        private static async Task<string> EntityLabelAsync(AnalysisIndexedComparison result, bool previous,
            AnalysisComparisonAccountingEntity? entity, CancellationToken cancellation)
        {
            if (entity is null) return "Not observed";
            AnalysisDatasetPage<AnalysisPathMetadata> members =
                await result.ReadMembersAsync(previous, entity.Id, 0, 1, cancellation).ConfigureAwait(false);
            return members.Rows.Length == 0 ? "No representative path" : AnalysisNames.DisplayName(members.Rows[0], 160);
        }
    }
}
