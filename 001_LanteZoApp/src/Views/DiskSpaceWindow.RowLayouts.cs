/*
 * Lays out and fills rows of the disk-space window. LocationEditorRow puts a path field and its
 * remove button side by side, or stacks them, depending on the width it is measured at.
 * RankedColumns hides columns 4 to 6 when it is narrower than a width that grows with font size,
 * and only the header instance reports each switch. IndexedComparisonView reads the Previous side,
 * then the Current side, of a comparison row, and only afterwards applies both and focuses the
 * chart while _publishing is set.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    sealed partial class LocationEditorRow : Grid
    {
        readonly TextBox _path;
        /// <summary>
        /// Null until the first measure, so the first pass always applies one layout.
        /// </summary>
        bool? _stacked;

        // The path field alone has a real 12em floor.
        // The row chooses one of its two legal layouts from its own constrained
        // width.
        internal LocationEditorRow(TextBox path, Button remove)
        {
            _path=path;
            _remove=remove;
            ColumnSpacing=8;
            RowSpacing=4;
            ColumnDefinitions=new ColumnDefinitions("*,Auto");
            // Starts side by side, with the second row at zero height.
            RowDefinitions=new RowDefinitions("Auto,0");
            Children.Add(path);
            Children.Add(remove);
            remove.HorizontalAlignment=HorizontalAlignment.Right;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Example: with FontSize 14 the threshold is 168, so a measured width of 160 stacks
            // the row.
            bool stacked=availableSize.Width<12*_path.FontSize;
            // Definitions are rewritten only when the mode flips, not on every measure pass.
            if (_stacked!=stacked)
            {
                _stacked=stacked;
                // When stacked, column 1 collapses and row 1 takes Auto height, and the remove
                // button moves under the path field, still right-aligned.
                ColumnDefinitions[1].Width=stacked?new GridLength(0):GridLength.Auto;
                RowDefinitions[1].Height=stacked?GridLength.Auto:new GridLength(0);
                ColumnSpacing=stacked?0:8;
                RowSpacing=stacked?4:0;
                SetColumn(_remove, stacked?0:1);
                SetRow(_remove, stacked?1:0);
            }
            return base.MeasureOverride(availableSize);
        }
    }

    sealed class RankedColumns : Grid
    {
        readonly bool _header;
        bool? _wide;

        internal RankedColumns(bool header)
        {
            _header=header;
            // A fixed 34-pixel first column followed by six star columns.
            ColumnDefinitions=new ColumnDefinitions("34,5*,3*,3*,3*,2*,3*");
        }

        /// <summary>
        /// Example: font size 14 gives 51*14=714, so the 750 floor wins; font size 16 gives 816.
        /// </summary>
        internal static double WideWidth(double fontSize)
            => Math.Max(750, 51*fontSize);

        protected override Size MeasureOverride(Size availableSize)
        {
            bool wide=availableSize.Width>=WideWidth(GetValue(TextElement.FontSizeProperty));
            if (_wide!=wide)
            {
                _wide=wide;
                // Narrow mode zeroes columns 4 to 6; wide mode gives them back the 3*, 2*, 3* from
                // the constructor.
                for (int column=4; column<ColumnDefinitions.Count; column++)
                    ColumnDefinitions[column].Width=wide
                        ?new GridLength(column==5?2:3, GridUnitType.Star)
                        :new GridLength(0);
                ColumnSpacing=wide?12:6;
                foreach (Control child in Children)
                    child.IsVisible=wide||Grid.GetColumn(child)<4;
                // Only the header instance raises WideChanged.
                if (_header) WideChanged?.Invoke();
            }
            return base.MeasureOverride(availableSize);
        }

        /// <summary>
        /// False until the first measure has run.
        /// </summary>
        internal bool Wide => _wide==true;
        internal event System.Action? WideChanged;
    }

    sealed partial class IndexedComparisonView : StackPanel, IAnalysisSessionView, IDisposable, IAnalysisSavedReferenceTarget
    {
        async Task FocusChartCoreAsync(
            AnalysisIndexedComparisonRow row,
            CancellationToken token)
        {
            // The sides are read one after the other. Cancellation is checked only after both
            // reads, so a cancelled request changes no state.
            var before=await ReadSideAsync(_before, row.Previous, token);
            var after=await ReadSideAsync(_after, row.Current, token);
            token.ThrowIfCancellationRequested();
            _selected=row;
            // The flag stays set while the state is applied and is cleared in finally, even if
            // applying throws.
            _publishing=true;
            try
            {
                ApplySide(_before, before, row.Explanation);
                ApplySide(_after, after, row.Explanation);
                // Focus goes to the Previous side if the chart owner asks for it or the row has no
                // Current side; a null owner counts as false.
                _previousFocus=(_chartOwner?.Previous??false)||row.Current==null;
                // Uses the Id of the first member on the focused side's page, or 0 when that page
                // is null or empty.
                _focusedPath=(_previousFocus?before.Page:after.Page)?.Rows.FirstOrDefault()?.Id??0;
                FocusChart(row, before.Page, after.Page);
            }
            finally { _publishing=false; }
        }

        async Task<SideRead> ReadSideAsync(
            Side side,
            AnalysisComparisonAccountingEntity? entity,
            CancellationToken token)
        {
            // With no entity nothing is read, and the side only gets explanatory text.
            if (entity==null) return new SideRead(null, null, side.Previous?
                "No recorded Previous side. This does not assert a creation date.":"No recorded Current side. Historical paths have no current action target.");
            var selected=await _result.ReadSideAsync(side.Previous, entity.Id, token);
            // Only the first PageSize members, from offset 0, are read.
            var members=await _result.ReadMembersAsync(side.Previous, entity.Id, 0, PageSize, token);
            // The location is resolved from the first member through the lineage of that side's
            // source.
            string location=members.Rows.Length==0?"No representative path":await new AnalysisReportLineage(side.Previous?_previousSource:_currentSource)
                .ResolveAsync(members.Rows[0], token);
            // The elapsed-evidence form is appended in parentheses only when it differs from the
            // measured value.
            string measured=Value(selected.Value, _publishedMetric, false), elapsedEvidence=Value(selected.Value, _publishedMetric, true);
            return new SideRead(selected, members, "Recorded location: "+location+"\nValue: "
                +measured+(elapsedEvidence==measured?"":" ("+elapsedEvidence+")")
                +"\nObserved paths: "+selected.ObservedPaths.ToString("N0")
                +" · "+(selected.DirectorySelf?"Directory self":"File observations")
                +"\nFresh captured evidence: "+(selected.Fresh?"Yes":"No")
                +"\nModified: "+(selected.ModifiedUtc is {}modified?DiskSpaceViewModel.LocalTime(modified):"Unavailable")
                +"\nObserved identity: "+AnalysisNames.Display(selected.ObservedIdentity??"Unavailable")
                +"\nVersion evidence: "+AnalysisNames.Display(selected.VersionEvidence??"Unavailable")
                +"\nAttribution parent: "+(selected.AttributionParent is {}parent?parent.ToString(System.Globalization.CultureInfo.InvariantCulture):"Unavailable")
                +"\nThis is captured metadata, not proof of unchanged content or reclaimable physical space.");
        }
    }
}
