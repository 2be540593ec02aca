/*
 * Holds the per-snapshot state of the indexed comparison view and applies a comparison query. Each
 * Side pairs a read-only details box, a paged member list, range text and navigation buttons for
 * either the previous or current side. ApplyAsync copies the filter controls into a view,
 * validates it, builds a query over both root id sets and reads its first page, and only then
 * disposes the earlier query and publishes. Member browsing and location requests are passed to
 * RunOrQueue.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using LanteZo.App.Services;
using LanteZo.Core.Analysis;
using System;
using System.Globalization;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

namespace LanteZo.App.Views;

    public sealed partial class DiskSpaceWindow : Window
    {
        private sealed partial class IndexedComparisonView : StackPanel, IAnalysisSessionView, IDisposable, IAnalysisSavedReferenceTarget
        {
            internal sealed partial record DisplayRow(AnalysisIndexedComparisonRow Row, string PreviousName, string CurrentName, string Text);
            internal sealed record DisplayPage(AnalysisDatasetPage<AnalysisIndexedComparisonRow> Page, ImmutableArray<DisplayRow> Rows);
            private sealed class Side {
                internal readonly bool Previous; internal readonly TextBox Details = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 100, MaxHeight = 260 }; internal readonly ListBox Members = new() { MinHeight = 90, MaxHeight = 220 }; internal readonly TextBlock Range = Text(string.Empty);
                internal AnalysisDatasetPage<AnalysisPathMetadata> Page; internal AnalysisComparisonAccountingEntity? Entity; internal string Heading = string.Empty; internal (ulong Id, string Display)? LocatedPath; internal readonly Button Back = new() { Content = "Previous members" }; internal readonly Button Next = new() { Content = "Next members" }; internal readonly Button CopyPath = new() { Content = "Copy recorded path" };
                public Side(bool previous) => Previous = previous;
                /// <summary>
                /// Yields the located display path only while the selected member has the same path
                /// id as the located one, and null otherwise, so a location never shows against a
                /// different selection.
                /// </summary>
                internal string? SelectedDisplayPath => LocatedPath is { } located && Members.SelectedItem is AnalysisPathMetadata path && path.Id == located.Id ? located.Display : null;
            }
            private sealed record SideRead(AnalysisComparisonAccountingEntity Entity, AnalysisDatasetPage<AnalysisPathMetadata> Page, string Details);
            /// <summary>
            /// Renders a member as root label (up to 64), display name (up to 160), its id and
            /// parent id in invariant digits; a null item becomes empty text.
            /// </summary>
            private static readonly Func<AnalysisPathMetadata?, INameScope, Control> MemberItem = (path, _) => Text(path is null ? string.Empty : "[" + AnalysisNames.Display(path.RootId, 64, false) + "] " + AnalysisNames.DisplayName(path, 160) + " · path " + path.Id.ToString(CultureInfo.InvariantCulture) + " · parent " + path.ParentId.ToString(CultureInfo.InvariantCulture));
            private async Task BrowseMembersAsync(Side side, bool next) => await RunOrQueue(() => MembersAsync(side, next));
            private async Task AcceptLocationAsync(Side side) => await RunOrQueue(() => LocateAsync(side));
            private async Task ApplyAsync(CancellationToken token)
            {
                if (_result is null) { return; }
                // A blank query always clears the show-unknown box before it is read into the
                // snapshot.
                if (string.IsNullOrWhiteSpace(_queryText.Text)) { _uncertain.IsChecked = false; }
                // Combo indices are cast straight to enums, so item order must match the enum
                // values.
                var viewSnapshot = new AnalysisComparisonView { Query = _queryText.Text ?? string.Empty, QuerySide = (AnalysisComparisonSide)_querySide.SelectedIndex, Cohort = (AnalysisComparisonCohort)_cohort.SelectedIndex, Order = (AnalysisComparisonOrder)_order.SelectedIndex, CaseSensitive = _case.IsChecked == true, Metric = _publishedMetric, ShowUnknown = _uncertain.IsChecked == true };
                AnalysisComparisonView.Validate(viewSnapshot);
                AnalysisIndexedComparison.Query? query = null;
                // On any failure, a query that was built but not handed over is disposed, then the
                // exception is rethrown with its original stack trace.
                try {
                    query = await BuildQueryAsync(_result, viewSnapshot, token, _previousRootIds, _currentRootIds);
                    var page = await ReadPageAsync(_result, 0, token, query);
                    // Checked after the read so a cancelled apply leaves the existing query and
                    // published page in place.
                    token.ThrowIfCancellationRequested();
                    if (_queryResult is not null) { await _queryResult.DisposeAsync(); }
                    // Nulling the local after handover keeps the catch from disposing the query
                    // now owned by _queryResult.
                    _queryResult = query; query = null; _applied = viewSnapshot; Publish(page);
                } catch (Exception exception) { if (query is not null) { await query.DisposeAsync(); } System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw(); }
            }
        }
    }
