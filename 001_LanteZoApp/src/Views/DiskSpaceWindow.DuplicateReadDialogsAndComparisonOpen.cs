/*
 * Code behind two duplicate-read dialogs, plus two entry points that open comparison work under an
 * admission slot. DuplicateReadReview keeps an immutable set of chosen path ids and asks the read
 * plan for a scope each time that set changes, then rebuilds the rows and the summary. Pressing
 * Read stores the set as consent, which ReadAsync then passes to the plan. ImportComparisonAsync
 * and Open follow one pattern. They acquire a slot, raise a shared pending counter and link
 * cancellation to the window lifetime. On success they hand their resources to the window by
 * nulling cleanup fields, and in finally they close whatever is still held before lowering the
 * counter.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LanteZo.Core.Analysis;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    /// <summary>
    /// Its fields are public and no constructor sets them, so they must be assigned before any
    /// handler runs. Because the sets are immutable, assigning consent from selected takes a
    /// snapshot that later toggles cannot change.
    /// </summary>
    private sealed class DuplicateReadReview
    {
        public ListBox list;
        public ImmutableHashSet<ulong> selected;
        public AnalysisDuplicateReadScope reviewScope;
        public ImmutableHashSet<ulong> consent;
        public DialogCloser closer;
        public AnalysisDuplicateReadPlan plan;
        public TextBlock summary;
        public TextBox details;
        public Button read;
        public Button toggle;
        public Action closeAction;
        public DuplicateReadReview()
        {
        }
        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelection();
        }
        internal void OnToggleClick(object sender, RoutedEventArgs e)
        {
            // Toggling does nothing when no row is selected.
            if (list.SelectedItem is not DuplicateReadDisplay display)
                return;
            int index = list.SelectedIndex;
            var item = display.Item;
            ulong id = item.Target.PathId;
            // The index is saved first because Refresh replaces ItemsSource and then restores
            // SelectedIndex from it.
            selected = selected.Contains(id) ? selected.Remove(id) : selected.Add(id);
            Refresh(index);
        }
        internal void OnReadClick(object sender, RoutedEventArgs e)
        {
            // Consent is set only while the current scope can be read. The dialog closes with a
            // null result either way, so consent alone carries the choice.
            if (!reviewScope.CanRead)
                return;
            consent = selected;
            closer.Close(null);
        }
        internal void PostClose()
        {
            // Posts the close to the UI thread and caches the delegate in closeAction, so repeated
            // calls reuse one Action.
            Dispatcher.UIThread.Post(
          closeAction ??= new(
        CloseDialog));
        }
        internal void CloseDialog()
        {
            closer.Close(null);
        }
        internal Task<AnalysisDuplicateReadResult> ReadAsync(CancellationToken token)
        {
            return plan.ReadAsync(consent, token);
        }
        internal void Refresh(int index)
        {
            // The plan decides the scope. Ids in the scope are collected into a set so each row
            // can be checked against it without a linear search.
            reviewScope = plan.Select(selected);
            var changed = reviewScope.Items.Select(
         static item => item.Target.PathId).ToHashSet();
            // 8589934592 is 8 × 1024³, or 8 GiB. The size limit is tested first, so a single 9 GiB
            // file shows only the narrowing hint and not the two-files hint.
            string scopeMarker = reviewScope.Bytes > 8589934592L
        ? " Narrow the selection to at most 8 GiB."
        : reviewScope.Items.Length < 2 ? " Select at least two files of the same size."
        : "";
            summary.Text = $"Read {reviewScope.Bytes:N0} B from {reviewScope.Items.Length:N0} files. " +
          $"{reviewScope.WithoutSizePeer:N0} included files lack a selected size peer.{scopeMarker}";
            list.ItemsSource = plan.Items.Select(
          item =>
          {
              ulong id = item.Target.PathId;
              // A selected id that the scope left out is labelled as lacking a selected size peer.
              // Ids never selected are labelled Excluded.
              string status = changed.Contains(id) ? "Include in read"
            : selected.Contains(id) ? "No selected size peer" : "Excluded";
              return new DuplicateReadDisplay(item,
            $"{status} · {ShortDuplicatePath(item)} · {item.Target.Bytes:N0} B",
            ExactDuplicatePath(item));
          }).ToArray();
            // The rows were just rebuilt, so the Read button, toggle label and details are
            // refreshed to match the restored index.
            list.SelectedIndex = index;
            read.IsEnabled = reviewScope.CanRead;
            UpdateSelection();
        }
        internal void UpdateSelection()
        {
            var item = list.SelectedItem as DuplicateReadDisplay;
            toggle.IsEnabled = item is not null;
            details.Text = item?.Details ?? "";
            // The toggle label shows the action a click would take on the selected row.
            toggle.Content = item is not null && selected
            .Contains(item.Item.Target.PathId) ? "Exclude selected file"
            : "Include selected file";
        }
    }
    /// <summary>
    /// Read-only companion dialog: it only mirrors the selected row's details and closes the same
    /// way.
    /// </summary>
    private sealed class DuplicateReadDetails
    {
        public TextBox details;
        public ListBox list;
        public DialogCloser closer;
        public Action closeAction;
        public DuplicateReadDetails()
        {
        }
        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            details.Text = (list.SelectedItem as DuplicateReadDisplay)?.Details ?? "";
        }
        internal void PostClose()
        {
            Dispatcher.UIThread.Post(
          closeAction ??= new(
        CloseDialog));
        }
        internal void CloseDialog()
        {
            closer.Close(null);
        }
    }
    private async Task<DiskSpaceViewModel> ImportComparisonAsync(
        string path,
        CancellationToken cancellation,
        AppServices services
    ) {
        // The cleanup object owns the imported model until the window accepts it. Anything it
        // still holds in finally is closed there.
        var cleanup = new ImportedSessionCleanup();
        Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(_closed, this);
        AnalysisInventoryInput.ValidateChosenPath(path, true);
        // The slot is released in finally unless it has been handed to the window.
        var slot = _admissionPool.Acquire();
        // The first pending operation creates a fresh idle task. RunContinuationsAsynchronously
        // keeps its awaiters from running inline inside the finally block below.
        if (_pendingIndexed++ == 0)
            _indexedIdle = new TaskCompletionSource(
          TaskCreationOptions.RunContinuationsAsynchronously);
        using CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(
            cancellation, _indexedLifetime.Token);
        try
        {
            try
            {
                cleanup.model = await DiskSpaceViewModel.ImportExternalComparisonAsync(
                    services, path, source.Token);
                // Cancellation and window close are checked again after the await, because either
                // may have happened while importing.
                source.Token.ThrowIfCancellationRequested();
                ObjectDisposedException.ThrowIf(_closed, this);
                // Ownership moves here: nulling slot and cleanup.model stops finally from
                // releasing the slot and closing the session now owned by the window.
                var acceptedSlot = slot;
                slot = null;
                AddReservedSession(cleanup.model, [], acceptedSlot);
                var accepted = cleanup.model;
                cleanup.model = null;
                return accepted;
            }
            catch (Exception e) when (AnalysisCloseUnconfirmedException.IsPresent(e))
            {
                // A close whose outcome could not be confirmed is noted on the cleanup object and
                // recorded for the window, then rethrown.
                cleanup.unconfirmed = e;
                RecordIndexedCloseFailure(e);
                throw;
            }
        }
        finally
        {
            try
            {
                // If the slot is still held, it is released only after the cleanup close has
                // finished, so capacity is not freed while resources are still closing.
                Task close = cleanup.CloseAsync();
                try
                {
                    if (slot is null)
                        await close;
                    else
                        await slot.CloseAfterAsync(close);
                }
                catch (Exception e) when (AnalysisCloseUnconfirmedException.IsPresent(e))
                {
                    RecordIndexedCloseFailure(e);
                    throw;
                }
            }
            finally
            {
                // When the last pending operation ends, the idle task completes. A closed window
                // then disposes its lifetime source, and an open one may close itself if empty.
                if (--_pendingIndexed == 0)
                {
                    _indexedIdle.TrySetResult();
                    if (_closed) _indexedLifetime.Dispose();
                    else
                        CloseIfLeftEmpty();
                }
            }
        }
    }
    private async Task<bool> Open(
        AnalysisDatasetLease previous,
        AnalysisDatasetLease current,
        AnalysisMetric metric,
        string previousName,
        IReadOnlyDictionary<string, string> structuralRoots,
        Func<AnalysisComparisonCompatibility, Task<bool>> reviewLimited,
        IndexedComparisonBuilder compare,
        AppServices services,
        CancellationToken cancellation)
    {
        var cleanup = new IndexedComparisonCleanup();
        Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(_closed, this);
        // A capacity refusal is thrown before any slot is acquired or the counter changes.
        if (AnalysisIndexedComparison.IndexCapacityRefusal
            is { } refusal)
            throw new InvalidOperationException(refusal);
        var slot = _admissionPool.Acquire();
        if (_pendingIndexed++ == 0)
            _indexedIdle = new TaskCompletionSource(
          TaskCreationOptions.RunContinuationsAsynchronously);
        using var source = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _indexedLifetime.Token);
        try
        {
            try
            {
                // Without a builder, the current lease compares itself against the previous one.
                compare ??= static (old, now, selected, roots, token) =>
                    now.CompareIndexedAsync(old, selected, roots, token);
                // The roots are copied with ordinal keys, and null stays null.
                ImmutableDictionary<string, string> roots =
             structuralRoots?.ToImmutableDictionary(
               StringComparer.Ordinal);
                // Each retained lease is stored on cleanup at once, so a later failure releases
                // only those already retained.
                cleanup.previous = await previous.RetainAsync(
              source.Token);
                cleanup.current = await current.RetainAsync(
                    source.Token);
                cleanup.result = await compare(cleanup.previous, cleanup.current, metric, roots,
                    source.Token);
                // Totals that cannot be compared go to reviewLimited, if one is given. Declining
                // returns false, and finally closes both leases and the result.
                if (!cleanup.result.Compatibility.ComparableTotals &&
                    reviewLimited is not null && !await reviewLimited(
                        cleanup.result.Compatibility))
                    return false;
                // The first page is read before the view exists, so a failure here leaves nothing
                // to undo in the window.
                var page = await IndexedComparisonView.ReadPageAsync(
         cleanup.result, 0, source.Token);
                source.Token.ThrowIfCancellationRequested();
                ObjectDisposedException.ThrowIf(_closed, this);
                var view = new IndexedComparisonView(this, slot,
           cleanup.previous, cleanup.current, cleanup.result, roots, previousName, page,
           compare, services);
                // The view now owns the leases, the result and the slot. Clearing them leaves
                // finally with nothing to close for this success path.
                cleanup.previous = cleanup.current = null;
                cleanup.result = null;
                slot = null;
                // If AddView throws, the view is disposed so that the resources it now owns are
                // closed.
                try { AddView(view); } catch
                {
                    view.Dispose();
                    throw;
                }
                return true;
            }
            catch (Exception e) when (AnalysisCloseUnconfirmedException.IsPresent(e))
            {
                // The unconfirmed close is kept on cleanup for its close step and rethrown. It is
                // recorded only when the finally close itself fails.
                cleanup.unconfirmed = e;
                throw;
            }
        }
        finally
        {
            try
            {
                Task close = cleanup.CloseAsync();
                try
                {
                    if (slot is null)
                        await close;
                    else
                        await slot.CloseAfterAsync(close);
                }
                catch (Exception e) when (AnalysisCloseUnconfirmedException.IsPresent(e))
                {
                    RecordIndexedCloseFailure(e);
                    throw;
                }
            }
            finally
            {
                if (--_pendingIndexed == 0)
                {
                    _indexedIdle.TrySetResult();
                    if (_closed) _indexedLifetime.Dispose();
                    else CloseIfLeftEmpty();
                }
            }
        }
    }
}
