/*
 * Exports captured analysis output, imports offline inventories and comparisons into new tabs, and
 * manages the accessibility state of the comparison-tab controls. An export picks a local folder
 * and then loops: review a name, run the export on the thread pool with a cancellable progress
 * dialog, and reprompt whenever the target already exists. Imports validate the chosen path,
 * confirm with the user, and build a lease-producing delegate. The tab builders then own that
 * delegate, together with the admission slot and any extra owner. Comparison maintenance runs its
 * steps through a shared progress helper. That helper waits for background work to finish and
 * disposes late results. The selection properties read `_tabs.SelectedIndex` as an index into the
 * parallel `_sessions` list.
 */
using System.Text;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LanteZo.App.Controls;
using LanteZo.Core.Analysis;
using LanteZo.Recovery;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    /// <summary>
    /// Passes no report options, so the extension falls back to .fcdsa and the prompt title says
    /// inventory.
    /// </summary>
    internal static async Task<string?> ReviewExternalExportAsync(IDialogService dialogs, string folder, string observed, string initialName, CancellationToken cancellation)
        => await ReviewExternalOutputAsync(dialogs, folder, observed, initialName, null, cancellation);

    /// <summary>
    /// Prompts until the user gives a valid name that is not in use in the folder. Returns null if
    /// the input dialog returns null or the user declines to retry after a collision. Exceptions
    /// other than the target-exists one, such as a failed name validation, propagate to the caller.
    /// </summary>
    internal static async Task<string?> ReviewExternalOutputAsync(IDialogService dialogs, string folder, string observed, string initialName, ReportOptions? report, CancellationToken cancellation)
    {
        // After a collision the loop prompts again, prefilled with the text the user last entered
        // rather than this initial name.
        string name = initialName.Trim();
        while (true)
        {
            // Example: with no report, typing "June" yields "June.fcdsa". Typing "June.FCDSA" is
            // kept unchanged, because the suffix check ignores case.
            string extension = report?.Extension ?? ".fcdsa";
            string? entered = await dialogs.ShowInputAsync("Export captured " + (report is null ? "inventory" : report.ComparisonBundle ? "comparison" : "report"), "Name fixed by security: " + extension, name, cancel: cancellation);
            if (entered == null) return null;
            try
            {
                // The extension is fixed by the output kind; a typed stem gets it appended. The
                // caller writes the reviewed name, and an existing target surfaces here.
                string chosen = entered.Trim().EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? entered.Trim() : entered.Trim() + extension;
                // Validation runs on the completed name, so the appended extension is checked too.
                AnalysisExportDestination.ValidateName(chosen);
                // Path.Exists is true for a file or a directory. Raising the same exception type
                // that the export itself throws lets both collision routes reach the same retry
                // prompt.
                if (Path.Exists(Path.Combine(folder, chosen)))
                    throw new AnalysisExportTargetExistsException(chosen, new IOException(chosen + " already exists."));
                return chosen;
            }
            catch (LanteZo.Core.Analysis.AnalysisExportTargetExistsException)
            {
                // Retry loops back with the colliding name; Cancel ends the review with null.
                if (!await ReviewExistingExternalExportAsync(dialogs, entered, cancellation)) return null;
                name = entered;
            }
        }
    }

    /// <summary>
    /// Returns true only when the dialog result is Ok. Any other result, including a dismissal,
    /// means leave the existing file and stop.
    /// </summary>
    internal static async Task<bool> ReviewExistingExternalExportAsync(IDialogService dialogs, string name, CancellationToken cancellation)
    {
        MessageBoxResult response = await dialogs.ShowMessageAsync("External output changed", name + " already exists and was not replaced. Choose Retry to choose a new name, or Cancel to leave that file in place.", "&Retry", "&Cancel", cancellation: cancellation);
        return response == MessageBoxResult.Ok;
    }

    /// <summary>
    /// Returns a status message for the tab, or null when the user backs out of the picker or the
    /// name review. The caller supplies the actual writer as `export` and receives failures through
    /// `rememberFailure`.
    /// </summary>
    private async Task<string?> ExportExternalInventoryAsync(AppServices services, string observed, CancellationToken lifetime, Func<AnalysisIndexedAcquisition, string, string, CancellationToken, Task<AnalysisExportReceipt>> export, Action<Exception> rememberFailure, ReportOptions? report = null)
            {
                // Cancels when either the caller's lifetime or the window's indexed lifetime ends;
                // the linked source is disposed on exit.
                using var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime, _indexedLifetime.Token);
                // Failures become status strings. Cancellation reports a canceled export, and an
                // uncertain publication is remembered with a warning. An AggregateException is
                // remembered wrapped as a close-unconfirmed failure, and the listed ordinary
                // exceptions are remembered with their message. Anything else propagates.
                try
                {
                    // A refusal becomes an InvalidOperationException, which the handler below
                    // reports as "Output was not exported".
                    if (AnalysisAdmission.Refusal() is { } refusal) throw new InvalidOperationException(refusal);
                    IReadOnlyList<IStorageFolder>? folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = report == null ? "Choose inventory export folder" : report.ComparisonBundle ? "Choose comparison export folder" : "Choose report export folder", AllowMultiple = false });
                    // Disposed when the method leaves, on every return or throw.
                    using var pickedFolders = new PickedStorageItems(folders);
                    // The picker is not given the token, so cancellation is checked once it
                    // returns.
                    cancel.Token.ThrowIfCancellationRequested();
                    if (folders.Count == 0) return null;
                    // Only a folder that exposes a local filesystem path is accepted.
                    string folder = folders[0].TryGetLocalPath() ?? throw new NotSupportedException("Choose a directly accessible local output folder.");
                    AnalysisExportDestination.ValidateFolder(folder);
                    // Default name is "Analysis " plus the current local time stamp plus the
                    // extension, for example "Analysis <stamp>.fcdsa".
                    string name = "Analysis " + DiskSpaceViewModel.FileStamp(DateTime.Now) + (report?.Extension ?? ".fcdsa");
                    // Each call prepares a fresh acquisition on the thread pool and disposes it
                    // once the export finishes. Passing CancellationToken.None lets the lambda
                    // always start, so cancellation is observed inside the export instead of by
                    // Task.Run.
                    Task<AnalysisExportReceipt> startExport() => Task.Run(async () =>
                    {
                        await using AnalysisIndexedAcquisition indexed = await AnalysisIndexedAcquisition.PrepareAsync(services, cancel.Token);
                        return await export(indexed, folder, name, cancel.Token);
                    }, CancellationToken.None);
                    while (true)
                    {
                        // Runs again after a collision raised by the export itself, so the user
                        // can pick another name in the same folder.
                        string? chosenName = await ReviewExternalOutputAsync(_dialogs, folder, observed, name, report, cancel.Token);
                        if (chosenName == null) return null;
                        name = chosenName;
                        cancel.Token.ThrowIfCancellationRequested();
                        try
                        {
                            // The export starts before any dialog, so work that is already
                            // complete skips the progress dialog entirely.
                            Task<AnalysisExportReceipt> task = startExport();
                            var closeProgress = new DialogCloser();
                            using CancellationTokenRegistration close = cancel.Token.Register(() => Dispatcher.UIThread.Post(() => closeProgress.Close(false)));
                            try
                            {
                                if (!task.IsCompleted)
                                {
                                    Task<object?> dismissed = _dialogs.ShowCustomAsync(report == null ? "Exporting captured inventory" : report.ComparisonBundle ? "Exporting comparison bundle" : "Exporting captured report", new TextBlock { Text = "Writing the reviewed captured scope. Cancel requests a stop and waits for outstanding work to release its private staging.", TextWrapping = Avalonia.Media.TextWrapping.Wrap }, [new DialogButton("Cancel", false, true, true, false)], auxiliaryCloser: closeProgress);
                                    // If the dialog finishes first, through Cancel or the closer,
                                    // cancellation is requested. The task is still awaited below,
                                    // so outstanding work completes before this method returns.
                                    if (ReferenceEquals(await Task.WhenAny(task, dismissed), dismissed)) cancel.Cancel();
                                }
                                var receipt = await task;
                                // The byte count uses group separators, for example 1234567
                                // becomes "1,234,567".
                                return (report == null ? "Exported entire captured inventory as " : report.ComparisonBundle ? "Exported comparison bundle as " : "Exported captured report as ") + AnalysisNames.Display(receipt.Name, 240) + " · " + receipt.Bytes.ToString("N0") + " bytes. The tab's named-save and history state did not change.";
                            }
                            finally { closeProgress.Close(null); }
                        }
                        catch (AnalysisExportTargetExistsException)
                        {
                            // Retry continues the loop with a new name review; Cancel breaks out
                            // to the null return.
                            if (!await ReviewExistingExternalExportAsync(_dialogs, name, cancel.Token)) break;
                        }
                    }
                    return null;
                }
                catch (OperationCanceledException) { return "Export canceled. No successful full output is claimed."; }
                catch (AnalysisExportUncertainException error) { rememberFailure(error); return "Output publication or release is uncertain. Keep existing files and inspect the destination before choosing a new name."; }
                catch (AggregateException error) { rememberFailure(new AnalysisCloseUnconfirmedException(error)); return "Output or picker cleanup is unconfirmed. Inspect the destination before starting another export."; }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException or FormatException or OverflowException) { rememberFailure(exception); return "Output was not exported: " + AnalysisNames.Display(exception.Message, 600); }
    }

    /// <summary>
    /// Example: for a complete traversal with the Elevated flag, the result is "Observed
    /// &lt;interval&gt;. Traversal complete under captured policy. Includes privileged-derived
    /// observations."
    /// </summary>
    private static string ExportObservation(SessionIdentity identity, NamespaceCoverage coverage, AnalysisTaint taint)
        => "Observed " + DiskSpaceViewModel.LocalInterval(identity.StartedUtc, identity.ObservedUtc) + ". " +
           (coverage == NamespaceCoverage.Complete ? "Traversal complete under captured policy." : "Partial observations remain partial.") +
           (taint.HasFlag(AnalysisTaint.Elevated) ? " Includes privileged-derived observations." : "");

    /// <summary>
    /// The method is not async, so an invalid path throws to the caller synchronously rather than
    /// arriving as a faulted task.
    /// </summary>
    internal Task<AnalysisDatasetExplorer> AddExternalIndexedSessionAsync(AppServices services, string path, CancellationToken cancellation)
    {
        AnalysisInventoryInput.ValidateChosenPath(path, false);
        // The acquisition and the imported inventory are disposed when this scope ends; only the
        // acquired lease is returned to the tab.
        async Task<AnalysisDatasetLease> prepareSource(CancellationToken token)
        {
            // Tracked so that a failure after acquisition, including a throwing disposal of the
            // inventory or the acquisition, disposes the lease before the exception is rethrown.
            AnalysisDatasetLease? retained = null;
            try
            {
                await using AnalysisIndexedAcquisition prepared = await AnalysisIndexedAcquisition.PrepareAsync(services, token);
                await using AnalysisIndexedInventory imported = await prepared.LoadExternalInventoryAsync(path, token);
                return retained = await imported.AcquireAsync(token);
            }
            catch { if (retained is not null) await retained.DisposeAsync(); throw; }
        }
        // Imported inventories always open on the on-disk metric, with no filter and no saved
        // view.
        return AddPreparedIndexedSessionAsync(prepareSource, AnalysisMetric.OnDisk, null, null, cancellation, services,
            historyNotice: "Imported inventory · offline observations. Recorded locations stay disconnected; source actions require a separate current-source binding and review.");
    }

    /// <summary>
    /// Returns false unless the user chooses "Observe offline". The comparison flag changes only
    /// the first paragraph of the warning.
    /// </summary>
    internal static async Task<bool> ConfirmExternalInventoryAsync(IDialogService dialogs, string path, CancellationToken cancellation, bool comparison = false)
    {
        if (await dialogs.ShowMessageAsync("Import captured offline scope", (comparison ? "The selected comparison artifact is untrusted and its paths are displayed as recorded.\n\n" : "The selected inventory is untrusted and its paths are displayed as recorded.\n\n") + "• It cannot open the displayed paths as local file or history sources.\n• The scope is observed once; this tab has no live source connection to refresh.\n• A readable old scope is not current proof that those paths still exist, name the same object, or are safe to inspect.\n• Treat the file location and names as disclosed; inspect it before backup or export.\n\nDisplay this imported observation offline?", "&Observe offline", "Cancel", cancellation: cancellation) != MessageBoxResult.Ok) return false;
        // The one-second wait observes the token, so a confirmed import can still end in
        // cancellation here.
        await Task.Delay(TimeSpan.FromSeconds(1), cancellation);
        return true;
    }

    /// <summary>
    /// Repeats the file picker while the user declines the confirmation. Cancellation ends the loop
    /// silently, and errors that IndexedExpectedError accepts are remembered and shown in a dialog.
    /// </summary>
    private async Task ImportExternalInventoryAsync(AppServices services, CancellationToken lifetime, Action<Exception> rememberFailure)
            {
                // Returns true to reopen the picker and false to stop, either because the picker
                // came back empty or because the import finished.
                async Task<bool> choose(CancellationToken cancellation)
                {
                    IReadOnlyList<IStorageFile>? files = await this.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Observe offline inventory", AllowMultiple = false, FileTypeFilter = [new FilePickerFileType("LanteZo inventory") { Patterns = ["*.fcdsa"], MimeTypes = ["application/vnd.lantezo.analysis-snapshot+json"] }] });
                    using var pickedFiles = new PickedStorageItems(files);
                    cancellation.ThrowIfCancellationRequested();
                    if (files.Count == 0) return false;
                    string path = files[0].TryGetLocalPath() ?? throw new NotSupportedException("Choose a directly accessible local file.");
                    // Declining returns true, which sends the loop back to the picker.
                    if (!await ConfirmExternalInventoryAsync(_dialogs, path, cancellation)) return true;
                    await AddExternalIndexedSessionAsync(services, path, cancellation);
                    return false;
                }
                // The whole loop shares one lifetime token; each pass runs one picker and at most
                // one import.
                try { while (await choose(lifetime)) { } }
                catch (OperationCanceledException) { }
                catch (Exception error) when (IndexedExpectedError(error)) { rememberFailure(error); await _dialogs.ShowMessageAsync("Import failed", AnalysisNames.Display(error.Message), cancellation: lifetime); }
    }
    /// <summary>
    /// The button sits in a Border so that the accessible name, help text and tooltip can live on
    /// an element that stays available while the button is disabled.
    /// </summary>
    private static Border CreateGrowthInsight()
    {
        var button = new Button { Content = "View observed growth" };
        var host = new Border { Child = button };
        AutomationProperties.SetName(host, GrowthRecipe.Title);
        return host;
    }
    private static void SetGrowthInsightAvailability(Border host, AnalysisComparisonCompatibility? compatibility, bool ready)
    {
        // Null compatibility counts as incompatible.
        bool compatible = compatibility?.ComparableValues == true;
        ((Button)host.Child!).IsEnabled = compatible && ready;
        // The host takes focus only while the button is disabled, so keyboard users can still
        // reach the explanation.
        host.Focusable = !compatible || !ready;
        // Readiness is reported before compatibility: an unfinished comparison always shows the
        // wait message.
        string detail = !ready ? "Wait for the captured comparison to finish."
            : !compatible ? "Growth needs compatible recorded scopes, policies, and measurement bases. Open comparison details for the reason."
            : GrowthRecipe.Rule + " " + GrowthRecipe.Limitations;
        // Avalonia composes applied tip sections into its backing text; read
        // the explicit semantic text back instead of the transient section.
        if (AutomationProperties.GetHelpText(host) == detail) return;
        // The host and the button both carry the text, and the tooltip is rebuilt only when the
        // text changes.
        AutomationProperties.SetHelpText(host, detail);
        AutomationProperties.SetHelpText((Button)host.Child, detail);
        ToolTip.SetTip(host, new RichTip(GrowthRecipe.Title, null, detail, null, null));
    }

    /// <summary>
    /// The history source becomes the tab's additional owner on success. If opening throws, the
    /// source is disposed here before the exception is rethrown.
    /// </summary>
    internal async Task<AnalysisDatasetExplorer> AddHistorySessionAsync(AppServices services, AnalysisHistoryOpenSource source, CancellationToken cancellation)
    {
        try
        {
            return await AddPreparedIndexedSessionAsync(ct => source.AcquireAsync(ct), source.Entry.View.Metric, null, source.Entry.View, cancellation, services,
                historyNotice: "Historical observations · protected from automatic retention while this view is open. Save a named copy to keep them independently.",
                additionalOwner: source, tabRole: "history");
        }
        catch { await source.DisposeAsync(); throw; }
    }
    /// <summary>
    /// Null when nothing is selected (index -1), when the index is past `_sessions`, or when the
    /// selected tab is not an indexed session.
    /// </summary>
    internal int? SelectedIndexedInspections
    {
        get
        {
            int index = _tabs.SelectedIndex;
            return index >= 0 && index < _sessions.Count && _sessions[index] is IndexedSessionView view ? view.InspectionsStarted : null;
        }
    }
    /// <summary>
    /// Each start retains the caller's lease again, so the caller keeps and still disposes its own
    /// lease.
    /// </summary>
    internal Task<AnalysisDatasetExplorer> AddIndexedSessionAsync(AnalysisDatasetLease source, AnalysisMetric metric = AnalysisMetric.OnDisk,
        AnalysisFilterRequest? filter = null, CancellationToken cancellation = default, AppServices? services = null, string? historyNotice = null)
        => AddPreparedIndexedSessionAsync(token => source.RetainAsync(token), metric, filter, null, cancellation, services, historyNotice: historyNotice);

    /// <summary>
    /// Reorders the optional arguments for StartIndexedSessionAsync. The `!` operators only silence
    /// nullable warnings, so null values still reach the builder.
    /// </summary>
    internal async Task<AnalysisDatasetExplorer> AddPreparedIndexedSessionAsync(
        Func<CancellationToken, Task<AnalysisDatasetLease>> prepareSource,
        AnalysisMetric metric, AnalysisFilterRequest? filter, AnalysisSavedView? saved,
        CancellationToken cancellation, AppServices? services = null,
        Func<AnalysisInventoryReceipt?>? openedInventory = null, string? historyNotice = null,
        IAsyncDisposable? additionalOwner = null, AnalysisSessionAdmission.Slot? reservedAdmission = null,
        AnalysisIndexedAcquisition? runtimeAcquisition = null,
        Func<AnalysisDatasetLease, CancellationToken, Task<AnalysisSavedView>>? prepareView = null,
        Func<ulong?>? restoredFocus = null, Func<DiskSpaceViewModel.RecordedResultHandoff?>? runtimeHandoff = null,
        Func<string?>? preparedViewNotice = null, AnalysisSelection? reviewedMarks = null,
        string? tabRole = null)
    {
        // The tab is built by StartIndexedSessionAsync, which owns the lease, the admission slot and
        // the runtime handoff from here on.
        return await StartIndexedSessionAsync(prepareSource, prepareView is null ? null : async (lease, token) => await prepareView(lease, token),
            preparedViewNotice, additionalOwner, runtimeHandoff!, runtimeAcquisition, reservedAdmission, saved, metric, filter,
            restoredFocus, reviewedMarks, historyNotice, openedInventory!, tabRole!, services!, cancellation);
    }
    /// <summary>
    /// Covers the failures an import reports to the user. Cancellation is included, although
    /// ImportExternalInventoryAsync catches it first.
    /// </summary>
    private static bool IndexedExpectedError(Exception error) => AnalysisCloseUnconfirmedException.IsPresent(error) || error is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException or FormatException or OverflowException or OperationCanceledException or KeyNotFoundException;
    /// <summary>
    /// Same index checks as SelectedIndexedInspections, but for comparison tabs.
    /// </summary>
    internal int? SelectedComparisonInspections
    {
        get
        {
            int index = _tabs.SelectedIndex;
            return index >= 0 && index < _sessions.Count && _sessions[index] is IndexedComparisonView view ? view.InspectionsStarted : null;
        }
    }
    /// <summary>
    /// True while any open comparison tab is reading, not only the selected one.
    /// </summary>
    internal bool ComparisonReading => _sessions.OfType<IndexedComparisonView>().Any(view => view.Reading);
    /// <summary>
    /// Null unless the selected tab is a comparison view.
    /// </summary>
    internal AnalysisMetric? SelectedComparisonMetric
    {
        get
        {
            int index = _tabs.SelectedIndex;
            return index >= 0 && index < _sessions.Count && _sessions[index] is IndexedComparisonView view ? view.PublishedMetric : null;
        }
    }

    /// <summary>
    /// Rejects null or empty text, the placeholder for over-long locations, and text above 262,144
    /// UTF-8 bytes. Example: 100,000 three-byte characters encode to 300,000 bytes, so the path is
    /// refused.
    /// </summary>
    private static bool CanCopyDisplayedComparisonPath(string? path)
    {
        const int maximumClipboardTextBytes = 256 * 1024;
        return path is { Length: > 0 }
            && path != "[Displayed location exceeds the report bound; use the full inventory for raw names.]"
            && Encoding.UTF8.GetByteCount(path) <= maximumClipboardTextBytes;
    }

    /// <summary>
    /// When `ready` is false but the path is copyable, the button is disabled yet keeps the copy
    /// description.
    /// </summary>
    private static void UpdateComparisonPathCopy(Button button, string? path, bool ready = true)
    {
        bool canCopy = CanCopyDisplayedComparisonPath(path);
        button.IsEnabled = ready && canCopy;
        string detail = canCopy ? "Copy the displayed recorded path, including any filename escapes."
            : path is null ? "Select an observed path to copy its displayed text."
            : "The displayed path exceeds the clipboard limit. The inventory retains its raw names.";
        // Tag caches the last detail so the help text and tooltip are rebuilt only when the text
        // changes.
        if (Equals(button.Tag, detail)) return;
        button.Tag = detail;
        AutomationProperties.SetHelpText(button, detail);
        ToolTip.SetTip(button, new RichTip("Copy displayed path", null, detail, null, null));
    }

    /// <summary>
    /// Forwards to Open with a missing previous name replaced by an empty string.
    /// </summary>
    internal async Task<bool> AddIndexedComparisonSessionAsync(AnalysisDatasetLease previous, AnalysisDatasetLease current, AnalysisMetric metric,
        IReadOnlyDictionary<string, string>? structuralRoots = null, string? previousName = null, CancellationToken cancellation = default,
        Func<AnalysisComparisonCompatibility?, Task<bool>>? reviewLimited = null, IndexedComparisonBuilder? compare = null, AppServices? services = null)
    {
        // The comparison tab is built by Open, which holds the admission, the leases and the view.
        return await Open(previous, current, metric, previousName ?? "", structuralRoots!, reviewLimited!, compare!, services!, cancellation);
    }

    /// <summary>
    /// Null means the name is valid. A null name is checked as empty.
    /// </summary>
    private static string? IndexedComparisonNameError(string name)
    {
        try { AnalysisPrivateInventoryStore.ValidateComparisonName(name ?? ""); return null; }
        catch (ArgumentException) { return "Use a portable filename ending in .fcdsc (up to 120 characters)."; }
    }

    /// <summary>
    /// Runs `run` on the thread pool beside a Cancel message box. It waits for the work whether or
    /// not the user cancels, then always closes the box. A user cancel returns default. A cancelled
    /// lifetime disposes any disposable result and throws.
    /// </summary>
    private async Task<T?> IndexedComparisonProgressAsync<T>(string title, Func<CancellationToken, Task<T>> run, CancellationToken lifetime, string detail = "Working with captured observations. Cancel requests a stop and waits for outstanding work to finish.")
    {
        using var progress = new CancelDialogLifetime(detail, lifetime);
        Task<T> task = Task.Run(() => run(progress.Token), CancellationToken.None);
        Task<MessageBoxResult> dismissed = _dialogs.ShowMessageAsync(title, detail, "&Cancel", cancellation: progress.Token);
        try
        {
            // Only a dialog that completed successfully counts as the user pressing Cancel; a box
            // ended by the token does not.
            if (ReferenceEquals(await Task.WhenAny(task, dismissed), dismissed) && dismissed.IsCompletedSuccessfully)
            {
                progress.Cancel();
            }
            T value = await task;
            // A disposable result produced after the lifetime ended is disposed here, so nothing
            // is handed out for a closed window.
            if (lifetime.IsCancellationRequested && value is IAsyncDisposable value_)
            {
                await value_.DisposeAsync();
                lifetime.ThrowIfCancellationRequested();
            }
            return value;
        }
        catch (OperationCanceledException) when (progress.HasStarted)
        {
            // Waits for the work again so that a result completed during cancellation is still
            // disposed. Lifetime cancellation is then rethrown; otherwise default is returned.
            await ObserveCancellationCleanupAsync(task);
            lifetime.ThrowIfCancellationRequested();
            return default;
        }
        catch (Exception) when (progress.HasStarted)
        {
            await ObserveCancellationCleanupAsync(task);
            throw;
        }
        finally { progress.Cancel(); await WaitForDialogCloseAsync(dismissed); }
        // Swallows cancellation only when the progress token was the one cancelled; any other
        // failure from the work propagates.
        async Task ObserveCancellationCleanupAsync<TProgress>(Task<TProgress> task)
        {
            try
            {
                TProgress value = await task;
                if (value is IAsyncDisposable resource) await resource.DisposeAsync();
            }
            catch (OperationCanceledException) when (progress.Token.IsCancellationRequested) { }
        }
    }
    /// <summary>
    /// Prepares the comparison under progress, asks for confirmation, then deletes under progress.
    /// The prepared capture is disposed whether the user confirms or not.
    /// </summary>
    private async Task DeleteIndexedComparisonAsync(AppServices services, string name, AnalysisViewWork owner, CancellationToken cancellation)
    {
        try
        {
            var captured = await IndexedComparisonProgressAsync(
                "Checking saved comparison",
                token => AnalysisOwnedStoreAccess.PrepareComparisonAsync(services, name, owner, token),
                cancellation);
            // Null when the user cancelled the check.
            if (captured is null) return;
            OwnedAnalysisComparisonDeletionOutcome? outcome;
            try
            {
                if (!await SavedComparisonMaintenanceDialog.ConfirmAsync(_dialogs, captured.Review, services.Paths.AnalysisSnapshotsDirectory, cancellation))
                    return;
                cancellation.ThrowIfCancellationRequested();
                outcome = await IndexedComparisonProgressAsync(
                    "Deleting saved comparison",
                    captured.DeleteAsync,
                    cancellation);
            }
            finally { await captured.DisposeAsync(); }
            // Checked after the capture is released, so a cancellation during deletion ends
            // without showing an outcome.
            cancellation.ThrowIfCancellationRequested();
            if (outcome is null) return;
            await ShowComparisonMaintenanceOutcomeAsync("Saved comparison", outcome.Detail, cancellation);
        }
        catch (OwnedAnalysisComparisonDeletionException error)
        {
            // Records the unconfirmed removal on the owner, shows its detail unless cancelled, and
            // rethrows it to the caller.
            owner.RecordUnconfirmedClose(error);
            if (!cancellation.IsCancellationRequested)
                await ShowComparisonMaintenanceOutcomeAsync("Saved comparison removal", error.Outcome.Detail, cancellation);
            throw;
        }
    }

    private async Task ShowComparisonMaintenanceOutcomeAsync(string title, string detail, CancellationToken cancellation)
    {
        // The dialog result is discarded; the box is informational only.
        _ = await _dialogs.ShowMessageAsync(title, detail, "&OK", cancellation: cancellation);
    }

    /// <summary>
    /// Path validation runs synchronously. The imported comparison is disposed if anything fails
    /// after it loads, including disposal of the acquisition.
    /// </summary>
    internal Task AddExternalIndexedComparisonSessionAsync(AppServices services, string path, CancellationToken cancellation)
    {
        AnalysisInventoryInput.ValidateChosenPath(path, comparison: true);
        return AddPreparedIndexedComparisonSessionAsync(services, async token =>
        {
            AnalysisSavedIndexedComparison? imported = null;
            try
            {
                await using AnalysisIndexedAcquisition indexed = await AnalysisIndexedAcquisition.PrepareAsync(services, token);
                return imported = await indexed.LoadExternalComparisonAsync(path, token);
            }
            catch { if (imported is not null) await imported.DisposeAsync(); throw; }
        }, cancellation, null);
    }
}
