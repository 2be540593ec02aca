/*
 * Provides three static helpers for the disk-space window. One runs an export so that a failure
 * after publication is reported as uncertain. One shows a paged review of duplicate candidates
 * that can hand off to a safe-read window. One closes a comparison model and folds every close
 * failure into one exception. The review dialog shares a cancellation source with its path lookups
 * and cancels it once the dialog closes, so no lookup updates the dialog after that. Closing
 * disposes the model first and then awaits its close completion.
 */
using System.Collections.Immutable;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    /// <summary>
    /// The only step after the export delegate returns a receipt is disposing the prepared
    /// acquisition, so a failure caught with a receipt in hand comes from that disposal. It is
    /// rethrown as uncertain because the export was already published. Failures before publication,
    /// including cancellation, propagate unchanged.
    /// </summary>
    private static async Task<AnalysisExportReceipt> ExportContainedAsync(
        AppServices services,
        Func<AnalysisIndexedAcquisition, string, string, CancellationToken, Task<AnalysisExportReceipt>> export,
        string folder,
        string name,
        CancellationTokenSource cancel)
    {
        AnalysisExportReceipt? published = null;
        try
        {
            await using var prepared = await AnalysisIndexedAcquisition.PrepareExportAsync(services, cancel.Token);
            published = await export(prepared, folder, name, cancel.Token);
            return published;
        }
        catch (Exception cause) when (published is not null && cause is not AnalysisExportUncertainException)
        {
            throw new AnalysisExportUncertainException(name, cause);
        }
    }

    private static async Task RunReviewedExportAsync(
        Window owner,
        AppServices services,
        AnalysisIndexedAcquisition runtime,
        AnalysisSelection marks,
        Func<ulong, CancellationToken, Task<AnalysisPathMetadata?>> readPath,
        ImmutableArray<RootBinding> roots,
        CancellationTokenSource dialogLifetime)
    {
        // Each distinct non-null root id maps to its location label. Single throws if an id
        // matches no binding or more than one.
        var captured = await runtime.CollectDuplicateCandidatesAsync(marks, dialogLifetime.Token);
        var locations = captured.Select(row => row.RootId).OfType<string>().Distinct(StringComparer.Ordinal)
            .ToDictionary(id => id, id => AnalysisRecipeDialog.LocationLabel(roots.Single(r => r.Id == id)), StringComparer.Ordinal);
        int offset = 0;
        var list = new ListBox { Height = 360 };
        var page = new TextBlock();
        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // Pages hold 128 rows. With 300 candidates the offsets are 0, 128 and 256, and Next at 256
        // does nothing because 384 is not below 300.
        var previous = Link("Previous entries"); previous.Click += (_, _) => Update(Math.Max(0, offset - 128));
        var next = Link("Next entries"); next.Click += (_, _) => { if (offset + 128 < captured.Length) Update(offset + 128); };
        void Update(int start)
        {
            offset = start;
            list.ItemsSource = captured.Skip(offset).Take(128)
                .Select(row => row.Name + " · " + DiskSpaceWindow.DuplicateStateLabel(row.State)
                    + "\n" + (row.RootId is null ? "" : locations.GetValueOrDefault(row.RootId, "Location unavailable") + " · ")
                    + $"captured entry {row.PathId:N0}" + (row.Bytes is null ? "" : " · " + DiskSpaceViewModel.Bytes(row.Bytes.Value))).ToArray();
            previous.IsEnabled = offset > 0;
            next.IsEnabled = offset + 128 < captured.Length;
            // At offset 256 with 44 rows shown, this reads "Entries 257–300 of 300". With no
            // candidates it reads "Entries 1–0 of 0".
            page.Text = $"Entries {offset + 1:N0}–{offset + list.ItemCount:N0} of {captured.Length:N0}";
        }
        string Next(AnalysisDuplicateCandidate row) => row.Name + " · " + DiskSpaceWindow.DuplicateStateLabel(row.State) + "\n"
            + (row.RootId is null ? "" : locations.GetValueOrDefault(row.RootId, "Location unavailable") + " · ") + $"captured entry {row.PathId:N0}"
            + (row.Bytes is null ? "" : " · " + DiskSpaceViewModel.Bytes(row.Bytes.Value));
        var inspect = Link("Open selected item");
        Task? inspection = null;
        // The index is absolute into captured, not relative to the page. Detail text is written
        // only if the dialog is still open and that same row is still selected on the current
        // page. This stops a slow lookup from overwriting details of a later selection.
        async Task InspectAsync(int index)
        {
            var row = captured[index];
            var token = dialogLifetime.Token;
            try
            {
                var path = await AnalysisRecipeDialog.RecordedPathAsync(row.PathId, row.RootId, readPath, token);
                if (!token.IsCancellationRequested && list.SelectedIndex >= 0 && index == offset + list.SelectedIndex)
                {
                    detail.Text = AnalysisRecipeDialog.LocationLabel(roots.Single(location => location.Id == row.RootId)) + "\n"
                        + path;
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception inspectError) when (DiskSpaceWindow.IndexedExpectedError(inspectError) && !AnalysisCloseUnconfirmedException.IsPresent(inspectError))
            {
                if (!token.IsCancellationRequested && list.SelectedIndex >= 0 && index == offset + list.SelectedIndex)
                {
                    detail.Text = "Recorded path unavailable. " + AnalysisNames.Display(inspectError.Message, 240, false);
                }
            }
            finally
            {
                // This re-enables the button without checking the inspection task, because that
                // task is the one still running here.
                if (!token.IsCancellationRequested)
                {
                    inspect.IsEnabled = list.SelectedIndex >= 0 && offset + list.SelectedIndex < captured.Length
                        && captured[offset + list.SelectedIndex].RootId is not null;
                }
            }
        }
        // Requiring a finished inspection keeps the button disabled when the selection changes
        // during a lookup, so only one lookup runs at a time.
        void UpdateInspect()
        {
            inspect.IsEnabled = list.SelectedIndex >= 0 && offset + list.SelectedIndex < captured.Length && captured[offset + list.SelectedIndex].RootId is not null
                && (inspection is null || inspection.IsCompleted);
        }
        list.SelectionChanged += (_, _) => { detail.Text = ""; UpdateInspect(); };
        inspect.Click += (_, _) =>
        {
            if (inspect.IsEnabled && list.SelectedIndex >= 0)
            {
                // The button is disabled before the lookup starts, so a second click cannot start
                // a parallel inspection.
                inspect.IsEnabled = false;
                inspection = InspectAsync(offset + list.SelectedIndex);
            }
        };
        bool openReadReview = false;
        var closer = new DialogCloser();
        var useForRead = Link("Use for safe read");
        // Only a flag is set here. The safe-read window opens after the review dialog has fully
        // closed.
        useForRead.Click += (_, _) => { openReadReview = true; closer.Close(null); };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = "Review Matching items", Classes = { "dialogTitle" } });
        panel.Children.Add(new TextBlock { Text = "Each row selects one complete item, including contents, properties, extended details, and alt-streams. The two items must match on your server or in the saved work before Use for safe read is available.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "Matching treats identical file bytes, identical non-contents properties and alt-streams, and file or directory as duplicates. Per-file extended details remain separate evidence and do not affect the Matching relationship. Directories match only when every direct child obtains the same exact result.", TextWrapping = TextWrapping.Wrap, Classes = { "dialogNote" } });
        panel.Children.Add(page);
        panel.Children.Add(list);
        panel.Children.Add(Inset(detail));
        panel.Children.Add(new DockPanel { Children = { previous, next }, LastChildFill = false });
        panel.Children.Add(new DockPanel { Children = { inspect, useForRead }, LastChildFill = false });
        // The first page is filled before the dialog is shown.
        Update(0);
        try
        {
            await closer.ShowDialogAsync(owner, "Review Matching items", panel);
        }
        finally
        {
            // Cancelling in finally stops pending lookups even if showing the dialog throws. The
            // token is already cancelled when the safe-read window opens, so the read plan runs
            // with that window's own token.
            dialogLifetime.Cancel();
        }
        if (openReadReview)
        {
            await AnalysisSafeReadWindow.RunAsync(owner, services, token => runtime.PrepareDuplicateReadPlanAsync(marks, token));
        }
    }

    /// <summary>
    /// The unconfirmed exception passed in is combined with any dispose or close-completion
    /// failure, nesting one AggregateException per extra failure. With a null model and no
    /// exception the method returns quietly. With a null model and an exception, that exception is
    /// still rethrown.
    /// </summary>
    private static async Task CloseComparisonAsync(DiskSpaceViewModel? model, Exception? unconfirmed)
    {
        var failure = unconfirmed;
        try
        {
            model?.Dispose();
        }
        catch (Exception error)
        {
            failure = failure is null ? error : new AggregateException(failure, error);
        }
        try
        {
            if (model is not null)
            {
                // Close completion is awaited even when Dispose threw, so both failures can be
                // reported together.
                await model.CloseCompletion;
            }
        }
        catch (Exception error)
        {
            failure = failure is null ? error : new AggregateException(failure, error);
        }
        if (failure is not null)
        {
            throw AnalysisCloseUnconfirmedException.From(failure);
        }
    }
}
