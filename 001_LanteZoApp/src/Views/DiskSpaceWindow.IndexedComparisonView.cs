/*
 * Shows an indexed comparison between a previous and a current disk snapshot for one metric. It
 * pages comparison rows, either straight from the comparison or through a query built from the
 * applied view, and turns each row into display text. A selected row can be inspected through two
 * side panels that page the observed paths on each side. Every user operation goes through
 * RunAsync, which admits one operation at a time through `_busy` and `_work`, reports status, and
 * afterwards starts either a pending metric change or the single queued action. The comparison,
 * query and source resources are owned here: replacements are swapped in only after a page has
 * been read, and Dispose chains their closing after pending work drains.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using LanteZo.Platform.Windows.Analysis;
using System.Collections.Immutable;
using System.Globalization;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
    private sealed partial class IndexedComparisonView : StackPanel, IAnalysisSessionView, IDisposable, IAnalysisSavedReferenceTarget
    {
        /// <summary>
        /// Picks one of four reads: the raw comparison when no query is given, otherwise the query,
        /// each either forward from `offset` or backward ending at `offset` when `before` is set.
        /// Each row is then turned into a DisplayRow with both side labels and three lines of text.
        /// It touches no instance state, so it can run on any context.
        /// </summary>
        internal static async Task<DisplayPage> ReadPageAsync(
            AnalysisIndexedComparison result,
            ulong offset,
            CancellationToken cancellation,
            AnalysisIndexedComparison.Query? query = null,
            bool before = false)
        {
            AnalysisDatasetPage<AnalysisIndexedComparisonRow> page
                = query is null
                    ? before
                        ? await result.ReadBeforeAsync(offset, PageSize, cancellation).ConfigureAwait(false)
                        : await result.ReadAsync(offset, PageSize, cancellation).ConfigureAwait(false)
                    : before
                        ? await query.ReadBeforeAsync(offset, PageSize, cancellation).ConfigureAwait(false)
                        : await query.ReadAsync(offset, PageSize, cancellation).ConfigureAwait(false);
            // The builder's capacity is the page's row count, so adding the rows never grows it.
            var items = ImmutableArray.CreateBuilder<DisplayRow>(page.Rows.Length);
            foreach (AnalysisIndexedComparisonRow row in page.Rows)
            {
                // Labels are resolved one row at a time, with two awaited lookups per row: `true`
                // selects the previous snapshot and `false` the current one.
                var previous = await EntityLabelAsync(result, true, row.Previous, cancellation).ConfigureAwait(false);
                var current = await EntityLabelAsync(result, false, row.Current, cancellation).ConfigureAwait(false);
                // An unknown delta gives "Relative change unknown". A known delta without a
                // percentage gives "New / zero baseline". Otherwise the three-section format gives
                // a sign and up to three decimals, so 12.5 becomes "+12.5%", -3.14159 becomes
                // "-3.142%" and 0 becomes "0%".
                var relative = row.Delta is null
                    ? "Relative change unknown"
                    : row.RelativePercent is { } percent
                        ? percent.ToString("+0.###;-0.###;0", CultureInfo.CurrentCulture) + "%"
                        : "New / zero baseline";
                // The headline uses the current label unless the current side is absent, as with a
                // removed entity, and then falls back to the previous label. Observed path counts
                // for a missing side show as 0.
                items.Add(new(
                    row,
                    previous,
                    current,
                    $"{Change(row.Change)} · {(row.Current is null ? previous : current)}\n" +
                    $"Previous: {Value(row.Previous?.Value, result.Metric)} · Current: {Value(row.Current?.Value, result.Metric)} · Difference: {Delta(row.Delta, result.Metric)} · {relative}\n" +
                    $"{Evidence(row.Evidence)} · observed paths: {row.Previous?.ObservedPaths ?? 0UL:N0} → {row.Current?.ObservedPaths ?? 0UL:N0}"));
            }
            return new(page, items.ToImmutable());
        }

        /// <summary>
        /// Writes rounded totals into the summary and exact amounts into its tooltip. An explicit
        /// mapping always labels the comparison as structural. Without one, the label depends on
        /// whether the identity context was verified. Totals that are not comparable add " ·
        /// limited comparison", and each explanation goes on its own line.
        /// </summary>
        private void ShowTotals(AnalysisIndexedComparison result)
        {
            _summary.Text =
                $"Previous: {Bytes(result.PreviousTotals)}\nCurrent: {Bytes(result.CurrentTotals)}\nObserved net change: {Delta(result.NetChange, result.Metric)}";
            ToolTip.SetTip(_summary, new RichTip(
                "Exact amounts",
                null,
                $"Previous: {Bytes(result.PreviousTotals, exact: true)}\nCurrent: {Bytes(result.CurrentTotals, exact: true)}\nObserved net change: {Delta(result.NetChange, result.Metric, exact: true)}"));
            _compatibility.Text = (_mapping is null
                    ? result.Compatibility.VerifiedIdentityContext ? "Recorded comparison" : "Path-based comparison"
                    : "Explicit structural comparison") +
                (result.Compatibility.ComparableTotals ? "" : " · limited comparison") +
                "\n" + string.Join("\n", result.Compatibility.Explanations);
        }

        /// <summary>
        /// Replaces the displayed page and clears the row selection, the inspected row and the
        /// focused path, because the side panels described rows from the old page.
        /// </summary>
        private void Publish(DisplayPage page)
        {
            // Raised around programmatic changes to ItemsSource and SelectedIndex, and reset in
            // finally even if a step throws.
            _publishing = true;
            try
            {
                _page = page;
                _selected = null;
                _focusedPath = 0;
                _rows.ItemsSource = page.Rows;
                _rows.SelectedIndex = -1;
                DescribeApplied();
                // Offset is zero-based, so a page at offset 0 with NextOffset 50 out of 120 rows
                // shows "1–50 of 120".
                _range.Text = page.Page.Rows.Length == 0
                    ? "No comparison rows"
                    : $"{page.Page.Offset + 1UL:N0}–{page.Page.NextOffset:N0} of {page.Page.Total:N0}";
                ClearSide(_before);
                ClearSide(_after);
            }
            finally
            {
                _publishing = false;
            }
        }

        /// <summary>
        /// Resets a side panel to its empty prompt. ShowMembers with a null page writes "No
        /// observed paths on this side" into Range, so the last step blanks it again.
        /// </summary>
        private static void ClearSide(Side side)
        {
            side.Entity = null;
            side.Heading = "Select a comparison row to inspect this recorded side.";
            ShowMembers(side, null);
            side.Range.Text = "";
        }

        /// <summary>
        /// Uses two levels of availability. `usable` needs the view to be idle, while `controls`
        /// only needs it to be undisposed with no unconfirmed close. As a result, the metric box,
        /// row list and paging buttons stay enabled during an operation, but query editing,
        /// inspection and copying do not.
        /// </summary>
        private void Refresh()
        {
            bool usable = !_disposed && !_busy && !_work.HasUnconfirmedClose;
            bool controls = !_disposed && !_work.HasUnconfirmedClose;
            _metric.IsEnabled = controls;
            // Retry is shown only while no comparison result exists, for example after a metric
            // comparison failed.
            _retry.IsVisible = _result is null;
            _retry.IsEnabled = usable;
            foreach (Control control in new Control[] { _queryText, _querySide, _cohort, _order, _case, _uncertain, _applyView, _resetView })
                control.IsEnabled = usable && _result is not null;
            SetGrowthInsightAvailability(_growth, _result?.Compatibility, usable && _result is not null);
            _rows.IsEnabled = controls && _result is not null;
            _inspect.IsEnabled = usable && _result is not null && _rows.SelectedItem is DisplayRow;
            _copyDetails.IsEnabled = usable && _selected is not null;
            // Backward paging needs a nonzero offset, and forward paging needs HasMore from the
            // last read page.
            _previousPage.IsEnabled = controls && _result is not null && _page.Page.Offset != 0UL;
            _nextPage.IsEnabled = controls && _result is not null && _page.Page.HasMore;
            foreach (Side side in new[] { _before, _after })
            {
                side.Members.IsEnabled = controls && _result is not null;
                // A side with no page counts as offset 0, so its Back button stays disabled.
                side.Back.IsEnabled = controls && _result is not null && (side.Page?.Offset ?? 0UL) != 0UL;
                side.Next.IsEnabled = controls && _result is not null && side.Page?.HasMore == true;
                UpdateComparisonPathCopy(side.CopyPath, side.SelectedDisplayPath, usable);
            }
            RefreshCharts(usable);
            RefreshOutputs(usable);
        }

        /// <summary>
        /// When the view is busy, only the latest action is kept: a newer call replaces an earlier
        /// queued one. The returned task completes at once and does not wait for the queued action
        /// to run.
        /// </summary>
        private Task RunOrQueue(Func<Task> action)
        {
            if (_disposed) return Task.CompletedTask;
            if (_busy)
            {
                _queued = action;
                return Task.CompletedTask;
            }
            return action();
        }

        /// <summary>
        /// Runs one exclusive operation. A call made while busy, disposed or after an unconfirmed
        /// close returns without queuing. Continuations stay on the UI context because status and
        /// controls are written throughout.
        /// </summary>
        private async Task RunAsync(string activity, Func<CancellationToken, Task> run)
        {
            if (_disposed || _busy || _work.HasUnconfirmedClose) return;
            using IDisposable admission = _work.Enter();
            _busy = true;
            _status.Text = activity;
            Refresh();
            try
            {
                await run(_lifetime.Token).ConfigureAwait(true);
                // The generic offline message replaces the activity text only if the operation did
                // not set its own message, such as a copy confirmation.
                if (!_disposed && _status.Text == activity) _status.Text = "Captured observations · offline.";
            }
            catch (OperationCanceledException)
            {
                if (!_disposed) _status.Text = "Canceled. No partial view was applied.";
            }
            catch (Exception error) when (IndexedExpectedError(error))
            {
                // An expected failure is recorded as an unconfirmed close, and the next Refresh
                // then disables the controls that depend on `_work.HasUnconfirmedClose`. The error
                // text is shortened to 400 characters for display.
                _work.RecordUnconfirmedClose(error);
                if (AnalysisCloseUnconfirmedException.IsPresent(error))
                    _window.RecordIndexedCloseFailure(error);
                if (!_disposed)
                    _status.Text = "The requested view is unavailable. " +
                        AnalysisNames.Display(error.Message, 400) +
                        (_result is null
                            ? " The previous displayed page is retained; choose a metric and Retry metric to rebuild its index."
                            : " The previous view is retained.");
            }
            finally
            {
                _busy = false;
                if (!_disposed)
                {
                    // When no result survived, for example because a metric change closed the old
                    // comparison and then failed, the metric box is set back to the published
                    // metric so it matches the rows still shown.
                    if (_result is null)
                    {
                        _publishing = true;
                        try { _metric.SelectedIndex = (int)_publishedMetric; }
                        finally { _publishing = false; }
                    }
                    Refresh();
                    // A metric picked while this operation ran takes precedence. In that branch
                    // `_queued` is left in place instead of being run.
                    if (_result is not null && _metric.SelectedIndex is { } selectedIndex
                        && selectedIndex != (int)_publishedMetric && Enum.IsDefined((AnalysisMetric)selectedIndex))
                    {
                        // A metric selection made while this operation owned the session must
                        // not be dropped. Select it only after exclusive ownership ends.
                        _ = ChangeMetricAsync();
                    }
                    else
                    {
                        // The queued action is cleared before it is invoked, and its task is not
                        // awaited.
                        var next = _queued;
                        if (next is not null)
                        {
                            _queued = null;
                            next();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies through the window's clipboard. When none is available, only the status text
        /// changes.
        /// </summary>
        private Task CopyComparisonTextAsync(string text, string what)
            => RunAsync("Copying captured text…", async token =>
            {
                token.ThrowIfCancellationRequested();
                IClipboard? clipboard = _window.Clipboard;
                if (clipboard is not null)
                {
                    await clipboard.SetTextAsync(text).ConfigureAwait(true);
                    _status.Text = CopiedMessage(what);
                }
                else _status.Text = "The clipboard is unavailable.";
            });

        /// <summary>
        /// Paging reads through `_queryResult`, so it stays inside the applied filter and order.
        /// Going back reads the rows that end at the current offset, and going forward reads from
        /// NextOffset. At either boundary it returns without reading.
        /// </summary>
        private Task PageAsync(bool next)
            => RunAsync("Reading comparison rows…", async token =>
            {
                if (_result is null || !next && _page.Page.Offset == 0UL || next && !_page.Page.HasMore) return;
                ulong offset = next ? _page.Page.NextOffset : _page.Page.Offset;
                DisplayPage page = await ReadPageAsync(_result, offset, token, _queryResult, !next).ConfigureAwait(true);
                token.ThrowIfCancellationRequested();
                Publish(page);
            });

        /// <summary>
        /// Rebuilds the comparison for the selected metric. It closes the chart and the old
        /// comparison and query first, then compares, optionally asks about a limited result,
        /// builds the query for the applied view, reads a page, and only then publishes.
        /// </summary>
        private Task ChangeMetricAsync()
            => RunAsync("Comparing the selected metric…", async token =>
            {
                if (!Enum.IsDefined((AnalysisMetric)_metric.SelectedIndex))
                    throw new ArgumentOutOfRangeException(nameof(_metric));
                var metric = (AnalysisMetric)_metric.SelectedIndex;
                // With a result present, reselecting the published metric does nothing. Without
                // one, the same metric is rebuilt, which is how a failed comparison can be
                // retried.
                if (_result is not null && metric == _publishedMetric) return;
                await CloseChartAsync().ConfigureAwait(true);
                AnalysisIndexedComparison? previous = _result;
                AnalysisIndexedComparison.Query? previousQuery = _queryResult;
                _result = null;
                _queryResult = null;
                // From here until publication `_result` is null, so any failure leaves no
                // comparison, and RunAsync then restores the metric box and shows Retry.
                await AnalysisIndexedComparison.CloseAsync(previousQuery, previous).ConfigureAwait(true);
                AnalysisIndexedComparison? replacement = null;
                AnalysisIndexedComparison.Query? replacementQuery = null;
                try
                {
                    replacement = await _compare(_previousSource, _currentSource, metric, _mapping, token).ConfigureAwait(true);
                    if (!replacement.Compatibility.ComparableTotals)
                    {
                        // Kept in a field so Dispose can answer the dialog with false instead of
                        // waiting for a person.
                        _reviewCloser = new DialogCloser();
                        object? answer = await _window._dialogs.ShowCustomAsync(
                            "Review limited comparison",
                            Text("This metric does not support a qualified combined difference for these inputs. Known side values remain visible; affected differences stay unknown.\n\n" + string.Join("\n", replacement.Compatibility.Explanations)),
                            [new("Keep previous metric", false, true, true), new("Use limited metric", true)],
                            closer: _reviewCloser).ConfigureAwait(true);
                        _reviewCloser = null;
                        token.ThrowIfCancellationRequested();
                        // Any answer other than true, including the dialog being closed by
                        // Dispose, keeps the published metric. The limited replacement is
                        // disposed, the box is reverted, and the published metric is compared
                        // again with the applied view. This branch returns without Publish, so the
                        // rows on screen stay as they were while `_result` and `_queryResult`
                        // point at the rebuilt objects.
                        if (answer is not true)
                        {
                            await replacement.DisposeAsync().ConfigureAwait(true);
                            replacement = null;
                            _publishing = true;
                            try { _metric.SelectedIndex = (int)_publishedMetric; }
                            finally { _publishing = false; }
                            replacement = await _compare(_previousSource, _currentSource, _publishedMetric, _mapping, token).ConfigureAwait(true);
                            replacementQuery = await BuildQueryAsync(replacement, _applied, token, _previousRootIds, _currentRootIds).ConfigureAwait(true);
                            _result = replacement;
                            // Nulling each local after handing it over means the finally below
                            // does not close what is now owned by the fields.
                            replacement = null;
                            _queryResult = replacementQuery;
                            replacementQuery = null;
                            return;
                        }
                    }
                    // The applied filter, order and side carry over, and only the metric changes.
                    AnalysisComparisonView nextView = _applied with { Metric = metric };
                    replacementQuery = await BuildQueryAsync(replacement, nextView, token, _previousRootIds, _currentRootIds).ConfigureAwait(true);
                    // The offset is kept only when rebuilding the published metric. A different
                    // metric starts at the first page.
                    bool samePage = metric == _publishedMetric;
                    DisplayPage page = await ReadPageAsync(replacement,
                        samePage ? _page.Page.Offset : 0UL,
                        token, replacementQuery).ConfigureAwait(true);
                    token.ThrowIfCancellationRequested();
                    _result = replacement;
                    replacement = null;
                    _queryResult = replacementQuery;
                    replacementQuery = null;
                    _publishedMetric = metric;
                    _applied = nextView;
                    Publish(page);
                    ShowTotals(_result);
                }
                finally
                {
                    // Closes whatever replacement was not handed over, for example after a throw,
                    // a cancellation or a failed page read. Handed-over locals are null here.
                    await AnalysisIndexedComparison.CloseAsync(replacementQuery, replacement).ConfigureAwait(true);
                }
            });

        /// <summary>
        /// Returns null for the default view (blank text, all cohorts, metric-impact order, either
        /// side), so callers read the comparison directly. CaseSensitive and ShowUnknown play no
        /// part in this test.
        /// </summary>
        internal static Task<AnalysisIndexedComparison.Query?> BuildQueryAsync(
            AnalysisIndexedComparison result,
            AnalysisComparisonView view,
            CancellationToken token,
            ImmutableDictionary<string, string>? previousRootIds = null,
            ImmutableDictionary<string, string>? currentRootIds = null)
        {
            if (string.IsNullOrWhiteSpace(view.Query) &&
                view.Cohort == AnalysisComparisonCohort.All &&
                view.Order == AnalysisComparisonOrder.MetricImpact &&
                view.QuerySide == AnalysisComparisonSide.Either)
                return Task.FromResult<AnalysisIndexedComparison.Query?>(null);
            return BuildCanonicalQueryAsync();

            async Task<AnalysisIndexedComparison.Query?> BuildCanonicalQueryAsync()
            {
                // A non-default cohort, order or side with an empty text query still needs a
                // query, which then matches anything. The comparison compiles the text for each
                // snapshot, with that snapshot's root-id map.
                return await result.QueryAsync(view,
                    previousRootIds is null ? null : new AnalysisRootDisplayIds(previousRootIds),
                    currentRootIds is null ? null : new AnalysisRootDisplayIds(currentRootIds),
                    token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Builds a view from the controls, keeping the published metric, validates it, builds its
        /// query and reads the first page. Only then does it dispose the old query and publish. On
        /// failure the previous query, applied view and page remain.
        /// </summary>
        private Task ApplyViewAsync()
            => RunAsync("Applying comparison view…", async token =>
            {
                if (_result is null) return;
                // Removing the query may automatically clear the uncertainty
                // toggle; never carry that hidden false value into the applied
                // view even if the toggle's change event has not dispatched yet.
                if (string.IsNullOrWhiteSpace(_queryText.Text)) _uncertain.IsChecked = false;
                // Selected indexes are cast straight to the enums, so each combo box's item order
                // must match its enum's values.
                var view = new AnalysisComparisonView
                {
                    Metric = _publishedMetric,
                    Query = _queryText.Text ?? "",
                    QuerySide = (AnalysisComparisonSide)_querySide.SelectedIndex,
                    Cohort = (AnalysisComparisonCohort)_cohort.SelectedIndex,
                    Order = (AnalysisComparisonOrder)_order.SelectedIndex,
                    CaseSensitive = _case.IsChecked == true,
                    ShowUnknown = _uncertain.IsChecked == true
                };
                // Validation runs before any query is built, so a rejected view changes nothing.
                AnalysisComparisonView.Validate(view);
                AnalysisIndexedComparison.Query? replacement = null;
                try
                {
                    replacement = await BuildQueryAsync(_result, view, token, _previousRootIds, _currentRootIds).ConfigureAwait(true);
                    DisplayPage page = await ReadPageAsync(_result, 0, token, replacement).ConfigureAwait(true);
                    token.ThrowIfCancellationRequested();
                    // The old query is disposed only after the new page was read, and the new one
                    // is detached from `replacement` so the finally leaves it open.
                    if (_queryResult is not null) await _queryResult.DisposeAsync().ConfigureAwait(true);
                    _queryResult = replacement;
                    replacement = null;
                    _applied = view;
                    Publish(page);
                }
                finally
                {
                    if (replacement is not null) await replacement.DisposeAsync().ConfigureAwait(true);
                }
            });

        /// <summary>
        /// Labels come from the combo box items indexed by the applied enum values, which relies on
        /// the same ordering. Definite and uncertain counts appear only when a query is in effect.
        /// </summary>
        private void DescribeApplied()
            => _appliedDescription.Text =
                $"Applied view · {_cohort.Items[(int)_applied.Cohort]} · {_order.Items[(int)_applied.Order]} · {_querySide.Items[(int)_applied.QuerySide]}" +
                (string.IsNullOrWhiteSpace(_applied.Query) ? " · no text query" : $" · {AnalysisNames.Display(_applied.Query, 240)}") +
                (_applied.CaseSensitive ? " · case sensitive" : "") +
                (_queryResult is null ? "" : $"\n{_queryResult.Definite:N0} definite accounting rows · {_queryResult.Unknown:N0} uncertain accounting rows in this change cohort" +
                (_applied.ShowUnknown ? " · showing uncertain rows" : " · showing definite rows"));

        private Task InspectAsync()
            => RunAsync("Reading recorded comparison details…", async token =>
            {
                // Does nothing unless a comparison exists and a row is selected.
                if (_result is null || _rows.SelectedItem is not DisplayRow row) return;
                // Deterministic offscreen tests must cross this async boundary
                // without depending on wall-clock latency. The counter is not a
                // second pass, query, or recomputation path.
                InspectionsStarted++;
                // InspectionsStarted counts started inspections so tests can wait on it.
                await InspectRowAsync(row.Row, token).ConfigureAwait(true);
            });

        /// <summary>
        /// Reads both sides' member pages before changing anything, so a cancellation or failure
        /// during the reads leaves the previous details in place. The null-forgiving `_result!`
        /// relies on InspectAsync having checked it.
        /// </summary>
        private async Task InspectRowAsync(AnalysisIndexedComparisonRow row, CancellationToken token)
        {
            SideRead previous = await ReadSideAsync(_before, row.Previous, token).ConfigureAwait(true);
            SideRead current = await ReadSideAsync(_after, row.Current, token).ConfigureAwait(true);
            token.ThrowIfCancellationRequested();
            _publishing = true;
            try
            {
                _selected = row;
                _focusedPath = 0;
                string more = row.Explanation is { } explanation ? "\n" + explanation : "";
                var relative = row.Delta is null
                    ? "Relative change unknown"
                    : row.RelativePercent is { } percent
                        ? percent.ToString("+0.###;-0.###;0", CultureInfo.CurrentCulture) + "%"
                        : "New / zero baseline";
                _details.Text =
                    $"Change: {Change(row.Change)} · {Evidence(row.Evidence)} · observed paths {row.Previous?.ObservedPaths ?? 0:N0} → {row.Current?.ObservedPaths ?? 0:N0}\n" +
                    $"Previous: {Value(row.Previous?.Value, _result!.Metric)} · Current: {Value(row.Current?.Value, _result.Metric)} · Difference: {Delta(row.Delta, _result.Metric)} · {relative}{more}";
                ApplySide(_before, previous, $"Previous: {Value(row.Previous?.Value, _result.Metric)}");
                ApplySide(_after, current, $"Current: {Value(row.Current?.Value, _result.Metric)}");
                // Focus returns to the row list so Enter can inspect again.
                _rows.Focus();
            }
            finally
            {
                _publishing = false;
            }
        }

        /// <summary>
        /// Joins the side's value line with its details into Heading, which ShowMembers then copies
        /// into the details text.
        /// </summary>
        private static void ApplySide(Side side, SideRead value, string explanation)
        {
            side.Entity = value.Entity;
            side.Heading = explanation + "\n" + value.Details;
            ShowMembers(side, value.Page);
        }

        /// <summary>
        /// A new member page makes any located path stale, so the located path is cleared and the
        /// details go back to the plain heading.
        /// </summary>
        private static void ShowMembers(Side side, AnalysisDatasetPage<AnalysisPathMetadata>? page)
        {
            side.Page = page;
            side.LocatedPath = null;
            side.Details.Text = side.Heading;
            side.Members.ItemsSource = page?.Rows;
            side.Members.SelectedIndex = -1;
            // Offsets are zero-based here too: offset 50 with NextOffset 100 of 230 shows "51–100
            // of 230 observed paths".
            side.Range.Text = page is null || page.Rows.Length == 0
                ? "No observed paths on this side"
                : $"{page.Offset + 1UL:N0}–{page.NextOffset:N0} of {page.Total:N0} observed paths";
        }

        /// <summary>
        /// `side.Previous` selects which snapshot's members are read. It returns without reading
        /// when there is no inspected row or entity, or when already at the boundary in the
        /// requested direction.
        /// </summary>
        private Task MembersAsync(Side side, bool next)
            => RunAsync("Reading observed paths…", async token =>
            {
                if (_result is null || _selected is null || side.Entity is null || side.Page is null ||
                    !next && side.Page.Offset == 0UL || next && !side.Page.HasMore) return;
                AnalysisDatasetPage<AnalysisPathMetadata> page = next
                    ? await _result.ReadMembersAsync(side.Previous, side.Entity.Id, side.Page.NextOffset, PageSize, token).ConfigureAwait(true)
                    : await _result.ReadMembersBeforeAsync(side.Previous, side.Entity.Id, side.Page.Offset, PageSize, token).ConfigureAwait(true);
                token.ThrowIfCancellationRequested();
                _publishing = true;
                try { ShowMembers(side, page); }
                finally { _publishing = false; }
            });

        /// <summary>
        /// Clears any earlier location before reading, so a missing selection or a failed lookup
        /// leaves only the heading shown. The location is resolved against the source for that
        /// side.
        /// </summary>
        private Task LocateAsync(Side side)
            => RunAsync("Reading the recorded location…", async token =>
            {
                side.LocatedPath = null;
                side.Details.Text = side.Heading;
                if (side.Members.SelectedItem is not AnalysisPathMetadata path) return;
                var lineage = new AnalysisReportLineage(side.Previous ? _previousSource : _currentSource);
                string? location = await lineage.ResolveAsync(path, token).ConfigureAwait(true);
                token.ThrowIfCancellationRequested();
                ShowLocatedPath(side, path, location);
            });

        /// <summary>
        /// Records the located path as the focused one, together with which side it came from. A
        /// null location concatenates as empty text, and the id is printed in invariant culture.
        /// </summary>
        private void ShowLocatedPath(Side side, AnalysisPathMetadata path, string? location)
        {
            _focusedPath = path.Id;
            _previousFocus = side.Previous;
            side.LocatedPath = (path.Id, location);
            side.Details.Text = "Selected recorded path: " + location + "\n" +
                "Path " + path.Id.ToString(CultureInfo.InvariantCulture) + "\n" + side.Heading;
        }

        /// <summary>
        /// Disables horizontal scrolling, so the panel's width is limited to the viewport's.
        /// </summary>
        public ScrollViewer CreateViewport()
            => new() { Content = this, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };

        /// <summary>
        /// Enter inspects the selected row only when keyboard focus is within the row list. Keys
        /// are ignored while busy, disposed or while a dialog is open.
        /// </summary>
        public void HandleKeys(KeyEventArgs args)
        {
            if (_disposed || _busy || args.Handled || _window._dialogs.IsOpen) return;
            if (args.Key == Key.Enter && _rows.IsKeyboardFocusWithin)
            {
                _ = InspectAsync();
                args.Handled = true;
            }
        }

        /// <summary>
        /// Idempotent. The lifetime token is cancelled and any review dialog is answered before
        /// draining, so a running operation can finish. The window then tracks the returned close
        /// task together with this view's admission.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            // A modal review is part of the transaction. Respond before
            // draining, otherwise disposal waits for a person to answer a
            // dialog that context-menu removal can no longer reach.
            _disposed = true;
            _lifetime.Cancel();
            _reviewCloser?.Close(false);
            _services?.AnalysisSavedReferences.Untrack(this);
            _chartTreemap.Clear();
            _chartSunburst.Clear();
            _chartProjection = null;
            _rows.ItemsSource = null;
            ClearSide(_before);
            ClearSide(_after);
            _selected = null;
            Task drained = _work.CloseAsync();
            CloseCompletion = CloseAsync(drained);
            _window.TrackIndexedClose(CloseCompletion, _admission);
        }

        /// <summary>
        /// Closes the chart owner, query, comparison and both sources even if draining threw, then
        /// clears the fields and disposes the token source last, after nothing can still observe
        /// it.
        /// </summary>
        private async Task CloseAsync(Task drained)
        {
            try { await drained.ConfigureAwait(false); }
            finally
            {
                try
                {
                    await AnalysisIndexedComparison.CloseAsync(
                        _chartOwner, _queryResult, _result,
                        _currentSource, _previousSource).ConfigureAwait(false);
                }
                finally
                {
                    _result = null;
                    _queryResult = null;
                    _lifetime.Dispose();
                }
            }
        }

        /// <summary>
        /// Adds the bundle controls first, then the report export button below them.
        /// </summary>
        private void AddOutputs()
        {
            AddBundleControls();
            _exportReport = Button(
                "Export comparison report…",
                () => ExportReportAsync(),
                "Export the applied query/cohort/order or entire comparison as Markdown, HTML or spreadsheet-safe CSV. A displayed chart can be exported as SVG or PNG. Names and paths are omitted by default.");
            Children.Add(_exportReport);
        }

        /// <summary>
        /// Exports need an idle view with a result, no chart interaction in progress, and an I/O
        /// service that exists and is not stopped. A null `_services` fails the pattern and
        /// disables them.
        /// </summary>
        private void RefreshOutputs(bool usable)
        {
            bool available = usable && _result is not null && !_chartInteracting && _services?.Io is { IsStopped: false };
            _exportReport.IsEnabled = _exportBundle.IsEnabled = _saveBundle.IsEnabled = available;
            _openBundle.IsEnabled = available;
        }
    }
}
