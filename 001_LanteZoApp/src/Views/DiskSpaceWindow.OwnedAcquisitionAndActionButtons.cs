/*
 * Admits a new analysis into a window tab, builds the toolbar commands and their refusal tooltips,
 * and holds the layout and text helpers for the reading surfaces. AddOwnedAcquisitionAsync is the
 * entry point for a new scan. It reserves an admission slot, tracks pending work in
 * _pendingIndexed and _indexedIdle, and passes the acquisition, admission and model to either an
 * indexed session or an in-memory session. Each panel command follows one pattern: a factory makes
 * a disabled button, a Refusal method returns null when the command may run, and an Update method
 * hands that result to Offer. Longer actions run through IndexedComparisonProgressAsync and throw
 * when the main workspace does not accept the result.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Archives;
using LanteZo.Core;
using LanteZo.Core.Analysis;
using LanteZo.Core.Diagnostics;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    /// <summary>
    /// Lowers a height limit to the bottom of the last row that fits whole. Rows are keyed by the
    /// rounded top of each visible child, or of each visible cell inside a WrapPanel child, and
    /// each row keeps its largest bottom. Example: row bottoms 30, 62 and 94 with a limit of 70
    /// give 62. With a limit of 20 no row fits, so the first row's bottom (30) is returned and at
    /// least one row stays visible. A non-Panel content or a non-finite limit returns the limit
    /// unchanged.
    /// </summary>
    internal static double WholeRows(ScrollViewer viewport, double limit)
    {
        if (viewport.Content is not Panel panel || !double.IsFinite(limit))
            return limit;
        var boundaries = new SortedDictionary<long, double>();
        foreach (var child in panel.Children.Where(child => child.IsVisible))
        {
            IEnumerable<Control> cells = child is WrapPanel wrap
                ? wrap.Children.Where(cell => cell.IsVisible)
                : [child];
            foreach (var cell in cells)
            {
                // A null TranslatePoint or a zero height means the cell has no usable position, so
                // it cannot mark a row.
                if (cell.TranslatePoint(new(), panel) is not { } position || cell.Bounds.Height <= 0)
                    continue;
                // Rounding merges cells whose tops differ only by fractional layout offsets, such
                // as 10.2 and 10.4, into one row.
                var key = (long)Math.Round(position.Y);
                boundaries[key] = Math.Max(boundaries.GetValueOrDefault(key), position.Y + cell.Bounds.Height);
            }
        }
        if (boundaries.Count == 0)
            return limit;
        var complete = 0d;
        var smallestVisible = double.NaN;
        var bottom = 0d;
        // The sorted dictionary visits rows top to bottom. The running maximum keeps a tall
        // earlier row counted when it reaches below a later row's bottom.
        foreach (var (_, end) in boundaries)
        {
            bottom = Math.Max(bottom, end);
            if (double.IsNaN(smallestVisible))
                smallestVisible = bottom;
            // The half-pixel tolerance keeps a row ending at 70.4 inside a limit of 70.
            if (bottom <= limit + .5)
                complete = bottom;
        }
        return complete > 0 ? complete : smallestVisible;
    }
    /// <summary>
    /// Uses half the window height minus the summary and a 4 px gap, but never less than two text
    /// lines plus 12 or 52. Example: at FontSize 14 the floor is max(52, 40) = 52, and a height of
    /// 600 with a 100 summary gives 300 - 100 - 4 = 196.
    /// </summary>
    double ControlsViewportHeight(double height, double summaryHeight) => Math.Max(
        Math.Max(52, FontSize * 2 + 12), height / 2 - summaryHeight - 4);
    /// <summary>
    /// Locals are set to null as soon as ownership passes to another component. The finally block
    /// then cleans up only what this method still owns. Runs only on the UI thread and refuses a
    /// closed window.
    /// </summary>
    internal async Task<AcquiredAnalysisView> AddOwnedAcquisitionAsync(
        AppServices services,
        Func<CancellationToken, Task<AnalysisIndexedAcquisition>> prepare,
        AnalysisSavedView? view = null,
        CancellationToken cancellation = default,
        Func<AnalysisDatasetLease, CancellationToken, Task<AnalysisSavedView>>? prepareIndexedView = null,
        Func<ulong?>? restoredFocus = null,
        string? tabRole = null)
    {
        Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(_closed, this);
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(prepare);
        // Foreground capacity is reserved before a private index can allocate scratch
        // or start a scan. The slot remains held until the runtime and its bounded
        // close operations are finished.
        var admission = _admissionPool.Acquire();
        // The first pending acquisition creates a fresh idle task. Continuations run
        // asynchronously so awaiters do not resume inline inside this method's finally block.
        _pendingIndexed++;
        if (_pendingIndexed == 1)
            _indexedIdle = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancels when the caller cancels or when the window's indexed lifetime ends.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _indexedLifetime.Token);
        AnalysisIndexedAcquisition? acquisition = null;
        DiskSpaceViewModel? model = null;
        try
        {
            acquisition = await prepare(linked.Token);
            // Keep one owner for the whole scan, including a descriptor-only result:
            // workspace close must be able to cancel that result.
            var run = acquisition.RuntimeSession;
            // WaitAsync alone would only stop waiting. This registration also stops the scan
            // itself when the token fires.
            using (linked.Token.Register(run.Stop))
            {
                await run.Completion.WaitAsync(linked.Token);
                // Checked again because cancellation can race with completion.
                linked.Token.ThrowIfCancellationRequested();
                ObjectDisposedException.ThrowIf(_closed, this);
                // A dataset descriptor means an indexed result. The acquisition and admission move
                // to AddPreparedIndexedSessionAsync, and the metric defaults to OnDisk when no
                // saved view is given.
                if (run.DatasetDescriptor is not null)
                {
                    var descriptorSource = acquisition;
                    acquisition = null;
                    var descriptorAdmission = admission;
                    admission = null;
                    var dataset = await AddPreparedIndexedSessionAsync(
                        async token => await run.AcquireDatasetAsync(token)
                            ?? throw new InvalidOperationException("The completed indexed result is unavailable."),
                        view?.Metric ?? AnalysisMetric.OnDisk, null, view, linked.Token, services,
                        null, null, descriptorSource,
                        descriptorAdmission, descriptorSource, prepareIndexedView, restoredFocus, null, tabRole: tabRole);
                    return new AcquiredAnalysisView(dataset, null);
                }
                // Otherwise the model adopts the acquisition for an in-memory session. The
                // acquisition local is cleared because the model now owns it.
                model = DiskSpaceViewModel.AdoptAcquisition(acquisition, services, view);
                acquisition = null;
                await model.RebuildAsync(true, linked.Token);
                linked.Token.ThrowIfCancellationRequested();
                ObjectDisposedException.ThrowIf(_closed, this);
                // If the rebuild gives no tree, the exception still reaches the finally block,
                // which cleans up the model.
                if (model.Tree is null)
                    throw new InvalidOperationException("The memory result could not be prepared.");
                var memoryAdmission = admission;
                admission = null;
                // The admission moves to the new session, so the finally block does not release it
                // here.
                AddReservedSession(model, [], memoryAdmission, tabRole);
                var result = model;
                model = null;
                return new(null, result);
            }
        }
        finally
        {
            try
            {
                // Cleanup receives whatever is still held here, or nulls if everything was handed
                // off. A remaining admission slot is released only after cleanup finishes.
                var cleanup = CleanupPartialTabAsync(acquisition, model);
                if (admission is not null)
                    await admission.CloseAfterAsync(cleanup);
                else
                    await cleanup;
            }
            catch (Exception error)
            {
                // A close failure is recorded and then rethrown. It replaces any exception that
                // was already propagating from the try block.
                RecordIndexedCloseFailure(error);
                throw;
            }
            finally
            {
                // Runs even when cleanup throws. When the count returns to zero, the idle task
                // completes. The lifetime source is then disposed if the window has closed;
                // otherwise CloseIfLeftEmpty runs.
                _pendingIndexed--;
                if (_pendingIndexed == 0)
                {
                    _indexedIdle!.TrySetResult();
                    if (_closed)
                        _indexedLifetime.Dispose();
                    else
                        CloseIfLeftEmpty();
                }
            }
        }
    }
    /// <summary>
    /// True only for an included directory with a node id and known metadata, scanned under a
    /// policy whose basis ids contain the darwin total-blocks basis. The name tried is rawName,
    /// then the captured order name, then the display name, matched case-insensitively against the
    /// suffixes in MacPackageExtensions.
    /// </summary>
    static bool HasMacPackageName(
        AnalysisTreeItem? item,
        ScanPolicy? policy,
        string? rawName = null)
    {
        if (item is null || item.NodeId is null || item.Kind != AnalysisKind.Directory ||
            !item.IncludedByPolicy || item.MetadataState != MeasurementState.Known ||
            policy?.BasisIds.Contains("darwin-stat-total-blocks-v1") != true)
            return false;
        var name = rawName ?? item.CapturedOrderName ?? item.Name;
        return MacPackageExtensions.Any(extension =>
            name.EndsWith(extension, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Only the exact policy value "contents-included" selects the wording that says package
    /// contents were included.
    /// </summary>
    static string MacPackageContents(ScanPolicy policy) => policy.PackagePolicy == "contents-included"
        ? "The name has a standard macOS package extension. The recorded scan policy includes package contents where accessible."
        : "The name has a standard macOS package extension. Check the captured scope for what was included.";
    /// <summary>
    /// ShowOnDisabled lets the refusal tooltip appear while the button is disabled.
    /// </summary>
    static Button ResultsButton()
    {
        var button = new Button { Content = "Show selection in results", IsEnabled = false };
        ToolTip.SetShowOnDisabled(button, true);
        return button;
    }
    /// <summary>
    /// Returns null when the command is allowed. Checks run in order: workspace callback, empty
    /// selection, then count. A count of 4096 passes and 4097 is refused.
    /// </summary>
    static string? PanelResultsRefusal(AppServices services, int selected)
    {
        if (services?.ShowAnalysisPanelFolder is null)
            return "The main LanteZo workspace is unavailable.";
        if (selected == 0)
            return "Mark entries or focus one observed path first.";
        return selected <= 4096 ? null :
            "Select up to 4,096 observed entries and 2 MiB of displayed paths to open them in the workspace.";
    }
    static void UpdateResultsButton(Button button, AppServices services, int selected) =>
        UpdatePanelCommand(button, PanelResultsRefusal(services, selected),
            "Open the marked entries, including those hidden by filters, or the focused entry in a results tab.");
    /// <summary>
    /// Reads the selected paths with a progress dialog. Each item's panel target is captured
    /// against the given revision. A null result returns quietly; a closed window, or a workspace
    /// callback that does not return true, throws.
    /// </summary>
    async Task ShowPanelResultsAsync(
        AppServices services,
        CleanupSelection selection,
        IReadOnlyList<RootBinding> roots,
        AnalysisTaint taint,
        Func<ulong, CancellationToken, Task<AnalysisPathMetadata>> read,
        AnalysisIndexedAcquisition owner,
        SessionIdentity revision,
        CancellationToken cancellation)
    {
        var result = await IndexedComparisonProgressAsync(
            "Reading selected observations", token => AnalysisPanelResults.ReadAsync(
                selection.Paths, selection.Label, roots, taint, read, token,
                (item, itemToken) => owner.CapturePanelTargetAsync(revision, roots, item, read, itemToken)!), cancellation,
            "The results tab checks live files and folders before making file commands available.");
        // Checked after the progress call so a cancellation during reading does not open a tab.
        cancellation.ThrowIfCancellationRequested();
        if (result is null) return;
        if (_closed || services.ShowAnalysisPanelFolder?.Invoke(result) != true)
            throw new InvalidOperationException("The main LanteZo workspace is unavailable.");
    }
    static Button RevealButton()
    {
        var button = new Button { Content = "Reveal in panel", IsEnabled = false };
        ToolTip.SetShowOnDisabled(button, true);
        return button;
    }
    /// <summary>
    /// Checked in order: workspace callback, a runtime with branch context, then a chosen path. The
    /// first failing check gives the message.
    /// </summary>
    static string? PanelRevealRefusal(AppServices services, AnalysisIndexedAcquisition? owner, ulong? path)
    {
        if (services?.ShowAnalysisPanelTarget is null)
            return "The main LanteZo workspace is unavailable.";
        if (owner?.HasRuntimeBranchContext != true)
            return "Reveal needs a finished live analysis. Bind a current source to start a fresh scan from a saved analysis.";
        return path.HasValue ? null : "Select an observed folder or a file within an observed folder.";
    }
    static void UpdateRevealButton(Button button, string? refusal) =>
        UpdatePanelCommand(button, refusal, RevealHelp);
    static void UpdatePanelCommand(Button button, string? refusal, string enabledHelp) =>
        Offer(button, refusal, enabledHelp);
    /// <summary>
    /// Verifies the path against the revision before navigating. selectFolder picks the select
    /// callback instead of the show callback.
    /// </summary>
    async Task RevealPathAsync(
        AppServices services,
        AnalysisIndexedAcquisition owner,
        SessionIdentity revision,
        ulong path,
        CancellationToken cancellation,
        bool selectFolder = false)
    {
        var target = await IndexedComparisonProgressAsync(
            "Verifying the selected entry", token => owner.ReadPanelTargetAsync(
                revision, path, token, selectFolder), cancellation,
            "LanteZo checks the selected entry before opening its current folder in the workspace.");
        cancellation.ThrowIfCancellationRequested();
        if (target is null) return;
        Func<ItemRef, bool>? navigate = selectFolder
            ? services.SelectAnalysisPanelTarget
            : services.ShowAnalysisPanelTarget;
        // A missing callback gives null, which fails the check just as a false result does, so
        // both report the workspace as unavailable.
        if (_closed || navigate?.Invoke(target) != true)
            throw new InvalidOperationException("The main LanteZo workspace is unavailable.");
    }

    static Button PrimaryPreviewButton()
    {
        var button = new Button
        {
            Content = "Preview file",
            IsEnabled = false
        };
        ToolTip.SetShowOnDisabled(button, true);
        return button;
    }
    /// <summary>
    /// A focused path is required first. Off Windows, the refusal comes from the capability table
    /// for PrimaryPreview. On Windows, the runtime must report that content reads can be reviewed.
    /// </summary>
    static string? PreviewRefusal(ulong? path, AnalysisIndexedAcquisition? runtime)
    {
        if (path is null)
            return "Focus a regular file to preview its current primary contents.";
        if (!OperatingSystem.IsWindows())
            return new AnalysisCapabilities().For(AnalysisVerb.PrimaryPreview).Reason;
        return runtime?.CanReviewContentReads == true ? null :
            "Preview requires a finished live local NTFS analysis.";
    }
    static void UpdatePreviewButton(Button button, string? refusal) => Offer(button, refusal,
        "Show a bound, read-only preview of the first 16 KiB of the selected file.");

    /// <summary>
    /// Flow: choose built-in or saved, build a preview, confirm the preview's identity, let the
    /// user pick paths, then qualify those paths against the live source through the runtime. Any
    /// dismissed step, an empty pick or a missing runtime returns null without staging.
    /// </summary>
    async Task<AnalysisRecipeStaging?> ShowCandidateRecipesAsync(
        SessionIdentity identity,
        ImmutableArray<RootBinding> roots,
        AnalysisMetric metric,
        string? seedQuery,
        AppServices services,
        AnalysisIndexedAcquisition? runtime,
        Func<AnalysisRecipeRequest, CancellationToken, Task<AnalysisRecipePreview>> builtIn,
        Func<AnalysisSavedRecipe, CancellationToken, Task<AnalysisRecipePreview>> saved,
        Func<ulong, CancellationToken, Task<AnalysisPathMetadata>> readPath,
        CancellationToken lifetime)
    {
        var choice = await AnalysisRecipeDialog.ChooseAsync(_dialogs, roots, metric,
            services?.Io is { IsStopped: false } _, lifetime);
        lifetime.ThrowIfCancellationRequested();
        AnalysisRecipePreview preview;
        if (choice is AnalysisRecipeDialog.Choice.BuiltIn selected)
            preview = await IndexedComparisonProgressAsync("Reading captured recipe candidates",
                token => builtIn(selected.Request, token), lifetime,
                "Working with captured observations. Cancel requests a stop and waits for outstanding work to finish.");
        else if (choice is AnalysisRecipeDialog.Choice.Saved && services is not null)
        {
            var recipe = await ChooseSavedRecipeAsync(services, identity, roots, metric, seedQuery, lifetime);
            if (recipe is null)
                return null;
            preview = await IndexedComparisonProgressAsync("Reading saved recipe candidates",
                token => saved(recipe, token), lifetime,
                "Working with captured observations. Cancel requests a stop and waits for outstanding work to finish.");
        }
        else
            return null;
        if (preview is null) return null;
        // Refuses a preview built for another observation so staging cannot mix sessions.
        if (!preview.Identity.Equals(identity))
            throw new InvalidOperationException("The preview belongs to another observation.");
        var selectedPaths = await AnalysisRecipeDialog.ShowAsync(
            _dialogs, preview, roots, readPath, runtime?.CanStageRecipe == true, lifetime);
        if (selectedPaths.IsEmpty || runtime is null)
            return null;
        return await IndexedComparisonProgressAsync("Checking included candidates against the live source",
            token => runtime.QualifyRecipeStagingAsync(preview, selectedPaths, readPath, token),
            lifetime,
            "Working with captured observations. Cancel requests a stop and waits for outstanding work to finish.");
    }
    /// <summary>
    /// Each storage step prepares a short-lived non-indexed acquisition and disposes it when the
    /// step ends. Choosing an existing recipe returns it directly. Create opens the editor and
    /// saves the new recipe before returning it.
    /// </summary>
    async Task<AnalysisSavedRecipe?> ChooseSavedRecipeAsync(
        AppServices services,
        SessionIdentity identity,
        ImmutableArray<RootBinding> roots,
        AnalysisMetric metric,
        string? seedQuery,
        CancellationToken lifetime)
    {
        var existing = await IndexedComparisonProgressAsync("Reading saved recipes", async token =>
        {
            await using var prepared = await AnalysisIndexedAcquisition.PrepareAsync(
                services, token, indexedStorage: false);
            return await prepared.ReadRecipesAsync(identity, roots, token);
        }, lifetime,
            "Working with captured observations. Cancel requests a stop and waits for outstanding work to finish.");
        // A default array, rather than an empty one, ends the flow with null.
        if (existing.IsDefault) return null;
        var choice = await AnalysisSavedRecipeDialog.ChooseAsync(_dialogs, existing, lifetime);
        if (choice is null || !choice.Create)
            return choice?.Recipe;
        var recipe = await AnalysisSavedRecipeDialog.CreateAsync(
            _dialogs, identity, roots, metric, seedQuery, lifetime);
        if (recipe is null)
            return null;
        return await IndexedComparisonProgressAsync("Saving private recipe", async token =>
        {
            await using var prepared = await AnalysisIndexedAcquisition.PrepareAsync(
                services, token, indexedStorage: false);
            await prepared.SaveRecipeAsync(recipe, identity, roots, token);
            return recipe;
        }, lifetime,
            "Working with captured observations. Cancel requests a stop and waits for outstanding work to finish.");
    }
    /// <summary>
    /// The tooltip and the automation help text carry the same sentence. The button is added to the
    /// toolbar before it is returned.
    /// </summary>
    static Button CandidateRecipeButton(WrapPanel toolbar)
    {
        var button = new Button { Content = "Candidate recipes…" };
        ToolTip.SetTip(button, new RichTip("Preview candidate recipes", null,
            "Choose captured locations and a versioned rule. Review candidates using recorded metadata.", null, null));
        AutomationProperties.SetHelpText(button, "Choose captured locations and a versioned rule. Review candidates using recorded metadata.");
        toolbar.Children.Add(button);
        return button;
    }

    Button ResourceLimitsButton(string? scratchDirectory, Func<long?> reservedBytes)
    {
        // reservedBytes is evaluated at click time, so the dialog shows the current reservation.
        // The task is discarded, so the click handler does not await it.
        var button = ActionButton("Resource limits…", () => _ = ShowResourceLimitsAsync(
            scratchDirectory, reservedBytes()), "See scratch reservations and the limits that keep analysis work bounded.");
        AutomationProperties.SetAutomationId(button, "OpenAnalysisResourceLimits");
        return button;
    }

    Task ShowResourceLimitsAsync(string? scratchDirectory, long? reservedBytes)
    {
        var body = new StackPanel { Spacing = 10 };
        AddThought(body, "Scratch reserved at open", reservedBytes is null
            ? "This view currently holds no private index reservation."
            : DiskSpaceViewModel.Bytes((UInt128)reservedBytes.Value) + " for this index and its derived data.");
        if (scratchDirectory is not null)
        {
            // The path is displayed with the name rules of the current platform: case-insensitive
            // on Windows, ordinal elsewhere.
            AddThought(body, "Configured private scratch folder", AnalysisNames.DisplayPath(
                scratchDirectory, OperatingSystem.IsWindows()
                    ? AnalysisNameRules.WindowsCaseInsensitive
                    : AnalysisNameRules.Ordinal));
            AddThought(body, "Use another scratch disk", "Close LanteZo and relaunch with --analysis-scratch followed by an existing absolute local folder in quotes. LanteZo creates its own private folder there for index files. When using --data, choose a folder inside that data root.");
        }
        AddThought(body, "Standard scans", "Choose up to 32 locations. Standard scans use bounded memory unless you request a private index and secure scratch is available. " +
            "A scan that reaches its limit can finish early with partial results. For more complete coverage after a limit, scan a smaller folder or exclude folders you do not need.");
        AddThought(body, "Shared capacity", "LanteZo allows up to 8 open analysis tabs and 2 active scans. " +
            "Scans on the same device take turns. Close an analysis to free its capacity.");
        AddThought(body, "Traversal and display", $"The traversal cap is 256 levels. The chart aggregates beyond {5000:N0} leaves. " +
            $"The issue counts include all recorded issues while the detailed list is capped at {10000:N0} rows.");
        // 4UL << 30 and 8UL << 30 are 4 GiB and 8 GiB in bytes, formatted by
        // DiskSpaceViewModel.Bytes.
        AddThought(body, "Private indexes", $"Analyses that use a private index can reserve up to {DiskSpaceViewModel.Bytes(4UL << 30)} of scratch storage per session " +
            $"and {DiskSpaceViewModel.Bytes(8UL << 30)} across the active profile. " +
            "LanteZo checks available space before writing and preserves a free-space reserve.");
        return _dialogs.ShowCustomAsync("Disk usage resource limits", body,
            [new DialogButton("Close", true, true, true, false)], null);
    }

    static TextBlock ReadingLabel(string role = "Text",
        FontWeight weight = FontWeight.Normal)
    {
        var label = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineSpacing = 2,
            FontWeight = weight
        };
        // A dynamic resource binding to "FcAnalysis" + role follows theme changes. For example,
        // role "Accent" resolves FcAnalysisAccent.
        label[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("FcAnalysis" + role);
        return label;
    }
    static Border ReadingSurface(Control content, Thickness padding, Thickness border,
        string line = "Divider")
    {
        var surface = new Border { Child = content, Padding = padding,
            BorderThickness = border };
        // Background and border brushes also bind dynamically, with the border resource chosen by
        // the line name.
        surface[!Border.BackgroundProperty] = new DynamicResourceExtension("FcAnalysisSurface");
        surface[!Border.BorderBrushProperty] = new DynamicResourceExtension("FcAnalysis" + line);
        return surface;
    }
    /// <summary>
    /// Warns when coverage is not complete or when freshness is anything other than Unknown.
    /// </summary>
    static bool HasCoverageWarning(NamespaceCoverage coverage, AnalysisFreshness freshness)
        => coverage != NamespaceCoverage.Complete || freshness != AnalysisFreshness.Unknown;
    static TextBlock MeasureLabel()
    {
        var label = ReadingLabel("Text", FontWeight.Bold);
        label.Bind(TextBlock.FontSizeProperty, ReadingFont(4));
        return label;
    }
    static TextBlock SectionLabel(string text)
    {
        var label = ReadingLabel("Accent", FontWeight.SemiBold);
        label.Text = text;
        label.Bind(TextBlock.FontSizeProperty, ReadingFont(2));
        return label;
    }
}
