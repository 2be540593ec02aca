/*
 * Nested records that the indexed session view uses to carry paged group rows, saved-inventory
 * choices with their display text, the ordering a selection range was taken in, and basket
 * entries. Being records, they compare by value, so two anchors or orders match only when every
 * component matches.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Threading.Channels;
using LanteZo.App.Services;
using LanteZo.Core.Analysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class IndexedSessionView : StackPanel, IAnalysisSessionView, IDisposable, IAnalysisSavedReferenceTarget
    {
        private sealed partial record CapturedFolderRequest
        {
        }
        /// <summary>
        /// One page of rows for a group, starting at Offset within Total rows under the given sort
        /// and direction.
        /// </summary>
        internal sealed record GroupPage(AnalysisDatasetGroup Scope, ulong Offset, ulong Total,
            ImmutableArray<object> Rows, AnalysisGroupedChart Chart, AnalysisTableSort Sort, bool Descending)
        {
            internal ulong NextOffset
            {
                get
                {
                    // checked makes an overflowing sum throw instead of wrapping; Offset 100 with
                    // 50 rows gives 150.
                    return checked(Offset + (ulong)Rows.Length);
                }
            }

            internal bool HasMore
            {
                get
                {
                    // With Offset 100, 50 rows and Total 150, NextOffset is 150, so no further
                    // page is reported.
                    return NextOffset < Total;
                }
            }

        }
        private sealed record InventoryChoice(
            string Name,
            AnalysisSavedEntry Entry,
            AnalysisPendingDeletion? Pending = null,
            AnalysisPendingReplacement? Replacement = null)
        {
            public override string ToString()
            {
                string place = AnalysisNames.Display(Name, 200, false);
                // A pending replacement outranks a pending removal, which outranks the saved time;
                // " · unindexed" appears only when Entry is null and nothing is pending.
                string state = Replacement is not null ? " · replacement pending · review remaining versions"
                    : Pending is not null ? " · pending removal · " + (Pending.PayloadPresent ? "saved file present" : "saved file absent")
                    : Entry is not null ? " · " + Entry.SavedUtc.ToLocalTime().ToString("g") : " · unindexed";
                return place + state;
            }
        }
        /// <summary>
        /// Value equality over owner, group, folder, sort, direction and total lets a stored range
        /// be checked against the current ordering.
        /// </summary>
        private sealed record IndexedOrder(object Owner, string? Group, ulong Folder, AnalysisTableSort Sort,
            bool Descending, ulong Total);
        private sealed record RangeAnchor(IndexedOrder Order, ulong Position);
        private sealed record KeyboardRange(IndexedOrder Order, ulong Position, bool Additive);
        private sealed partial record BasketEntry(ulong Id, string Label)
        {
            /// <summary>
            /// Lists showing basket entries display only the label.
            /// </summary>
            public override string ToString()
            {
                return Label;
            }
        }
    }
}
