/*
 * Runs the grouped (accounting-group) mode of an indexed analysis view: it handles selecting,
 * opening and navigating group rows and member rows, publishes a page of groups into the list,
 * charts, breadcrumbs and status lines, and shows a group's totals in the inspector. Movement
 * between groups goes through NavigateGroupAsync, and back/forward history is two bounded stacks
 * of (key, offset, skipped) tuples that shift only after the target page publishes. The shared
 * _inspection counter versions every inspection so that late async results can be dropped. The
 * _publishing flag mutes selection handling while the list is rewritten by code.
 */
using System.Collections.Immutable;
using System.Globalization;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using Avalonia.Collections;
using Avalonia.Controls;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
    private sealed partial class IndexedSessionView : StackPanel, IAnalysisSessionView, IAnalysisSavedReferenceTarget
    {
        /// <summary>
        /// Under a Reference-kind scope the member's key is prefixed with "group-reference:", the
        /// group key and a colon, so group "g1" turns key K into "group-reference:g1:K". A null
        /// _groupKey concatenates as empty, giving "group-reference::K".
        /// </summary>
        AnalysisTreeItem GroupMemberItem(AnalysisDatasetGroupRow member,AnalysisMetric metric)
        { var item=AnalysisGroupedChart.MemberItem(member,_groupKey??"scope",metric);return _groupPage?.Scope?.Kind==AnalysisGroupKind.Reference?item with{Key="group-reference:"+_groupKey+":"+item.Key}:item; }
        void SelectEntry()
        {
            // Selection changes raised during publishing or after disposal are ignored.
            if(_publishing||_disposed)return;
            _chartFocusKey=null;
            _basketInspection=null;
            // A new single selection cancels any table range and becomes the new range anchor.
            // This is skipped while a range is being extended, so extending keeps the anchor.
            if(!_rangeSelectionChanging&&_list.SelectedItem is{} anchored){CancelTableRange();SetRangeAnchor(anchored);}
            // Group inspection runs synchronously, so _inspecting is set to an already completed
            // task.
            if(_list.SelectedItem is AnalysisDatasetGroup group){InspectGroup(group);_inspecting=Task.CompletedTask;return;}
            if(_list.SelectedItem is AnalysisDatasetGroupRow groupedRow)
            {
                // A member row clears the group focus and keeps its display item for chart
                // highlighting. It narrows charges to this member within the current group, then
                // starts an inspection without awaiting it.
                _groupFocus=null;_selectedGroupedItem=DisplayItem(groupedRow);ResetCharges(_groupKey,groupedRow.Member.Path.Id);_=InspectAsync(groupedRow.Member.Path.Id);return;
            }
            // Rows of any other type are left unhandled.
            if(_list.SelectedItem is not AnalysisHierarchyRow row)return;
            _selectedGroupedItem=null;_=InspectAsync(row.Path.Id);
        }
        void OpenEntry()
        {
            // Groups are entered, member directories open their captured folder, and hierarchy
            // directories are navigated into; anything else falls back to plain selection.
            if(_list.SelectedItem is AnalysisDatasetGroup group){_=NavigateGroupAsync(group.Definition.Key);return;}
            if(_list.SelectedItem is AnalysisDatasetGroupRow{Member.Path.Kind:AnalysisKind.Directory} gathered) _=ShowCapturedFolderAsync(gathered.Member.Path.Id);
            else if(_list.SelectedItem is AnalysisHierarchyRow{Path.Kind:AnalysisKind.Directory} directory) _=NavigateAsync(directory.Path.Id);
            else SelectEntry();
        }
        void ExploreGroup(){if(_list.SelectedItem is AnalysisDatasetGroup group)_=NavigateGroupAsync(group.Definition.Key);}
        /// <summary>
        /// In grouped mode, leaving an Other subset (GeometrySkipped &gt; 0) returns to the same
        /// group at skip 0; otherwise it goes to the top level (null key). In hierarchy mode a
        /// skipped subset returns to _scope, otherwise the shown scope's parent id, or 0 when none
        /// is known.
        /// </summary>
        Task<bool> ParentAsync()=>_grouping is {} grouping
            ? NavigateGroupAsync(grouping.GeometrySkipped==0?null:_groupKey,geometrySkipped:0)
            : NavigateAsync(_explorer.GeometrySkipped==0 ? _shownPage?.Scope?.Path.ParentId ?? 0 : _scope,0,true,null,null,default,0);
        async Task GroupHistoryAsync(bool forward)
        {
            var source=forward?_groupFuture:_groupPast;if(source.Count==0)return;
            var target=source[^1];int count=source.Count;
            // The current position is captured before navigating so it can be pushed onto the
            // opposite stack; _grouping is assumed non-null here.
            var old=(_groupKey,_offset,_grouping!.GeometrySkipped);
            await NavigateGroupAsync(target.Key,target.Offset,false,geometrySkipped:target.Skipped,onPublished:()=>
            {
                // The target is popped only if the stack still has the same count and top entry.
                // If other navigation changed the history before publishing, neither stack is
                // touched.
                if(source.Count==count&&source[^1]==target)
                {
                    source.RemoveAt(source.Count-1);PushGroup(forward?_groupPast:_groupFuture,old);
                }
            });
        }
        static void PushGroup(List<(string? Key,ulong Offset,int Skipped)> history,(string? Key,ulong Offset,int Skipped) value)
        {
            // History holds at most 128 entries; the oldest is dropped first.
            if(history.Count==128)history.RemoveAt(0);history.Add(value);
        }
        void GroupButtons()
        {
            _previous.IsEnabled=_offset!=0;
            _next.IsEnabled=_groupPage?.HasMore==true;
            // Parent is shown only inside a group or inside an Other subset of the top level.
            bool local=_groupKey is not null||_grouping?.GeometrySkipped>0;
            _parent.IsVisible=local;_parent.IsEnabled=local;
            _back.IsEnabled=_groupPast.Count!=0;
            _forward.IsEnabled=_groupFuture.Count!=0;
            _back.IsVisible=_forward.IsVisible=_groupPast.Count!=0||_groupFuture.Count!=0;
            // Exploring a group is offered only from the top-level list, where group rows appear.
            _exploreGroup.IsEnabled=_groupKey is null;
        }
        void PublishGroup(AnalysisDatasetGroupExplorer groups,GroupPage page)
        {
            // Hierarchy-mode page, chart and inspection state are cleared so they are not shown
            // alongside group data.
            _shownPage=null;_shownChart=null;_shownInspection=null;
            // Keyboard focus is noted so it can be restored after ItemsSource is replaced.
            // _publishing keeps SelectEntry from reacting to these programmatic changes.
            bool restore=_list.IsKeyboardFocusWithin;_publishing=true;
            try
            {
                // The second argument is true only when this page holds every row, meaning offset
                // 0 with no further page.
                RefreshListShares(page.Rows.Select(DisplayItem).OfType<AnalysisTreeItem>(),
                    page.Offset==0&&!page.HasMore,Array.Empty<AnalysisTreeItem>(),
                    AnalysisGroupedChart.Area(page.Scope?.Totals??groups.Totals,groups.Metric));
                _list.ItemsSource=page.Rows;
                // The previous selection is restored by matching _groupFocus for group rows or
                // _focus for member rows; it is null when neither is on this page.
                _list.SelectedItem=page.Rows.FirstOrDefault(row=>row is AnalysisDatasetGroup group
                        ?group.Definition.Key==_groupFocus:row is AnalysisDatasetGroupRow gathered&&gathered.Member.Path.Id==_focus);
            }
            finally{_publishing=false;}
            if(restore)_list.Focus();
            // Scope totals are preferred; the whole grouping's totals apply at the top level.
            AnalysisTotals totals=page.Scope?.Totals??groups.Totals;
            AnalysisLogicalTotals logical=page.Scope?.MemberLogical??groups.LogicalTotals;
            string basis=AnalysisGroupingRules.Title(groups.Dimension);
            var (reading,note)=PlainReading(totals,logical,groups.Metric,page.Scope?.Kind==AnalysisGroupKind.Reference?"reference paths":"files",MeasureUnknown(totals,groups.Metric));
            if(totals.IdentityUnverified!=0)note+=" · "+DiskSpaceViewModel.IdentityNote(totals.IdentityUnverified,groups.Metric);
            string boundary=page.Scope is {} shown?shown.Definition.Label+" · "+basis:basis;
            if(groups.GeometrySkipped!=0)boundary="Other small items · "+boundary;
            UpdateIndexedReading(boundary,reading,note,groups.Descriptor.Coverage,groups.Descriptor.Freshness,groups.Filter?.Request.UnknownOnly??false);
            _status.Text="Grouped view ready.";
            _coverageLine.Text=CoverageHeadline(groups.Descriptor.Coverage,groups.Descriptor.Freshness,false)+".";
            if(groups.Filter is {} gathered)_coverageLine.Text+=$" {gathered.DefinitePaths:N0} definite matches; {gathered.UnknownPaths:N0} uncertain results.";
            _coverageDetail="Missing measurements: "+(totals.Missing.Count==0?"0":Missing(totals))+"."+
                (page.Chart.DetailLimited?" Chart detail is summarized; every captured member remains in the paged table.":"");
            if(groups.Filter?.Request.UnknownOnly==true)_coverageLine.Text+=" Showing uncertain filter results.";
            if(groups.Filter?.Request.PanelFilter is not null)_coverageLine.Text+=" Panel filter applied to results.";
            // For example, offset 0, NextOffset 50 and Total 120 with a Name sort ascending give
            // "Entries 1–50 of 120 · Name · Ascending". Unlisted sorts use the metric's heading.
            _range.Text=(page.Total==0?"No entries":$"Entries {page.Offset+1:N0}–{page.NextOffset:N0} of {page.Total:N0}")+" · "+page.Sort switch
            {
                AnalysisTableSort.Name=>"Name",AnalysisTableSort.FilePaths=>"Files",AnalysisTableSort.FileSize=>"File size",
                AnalysisTableSort.MeasurementState=>"State",_=>DiskSpaceViewModel.MeasureHeading(groups.Metric)
            }+(page.Descending?" · Descending":" · Ascending");
            // Breadcrumbs and buckets are rebuilt from scratch on each publish.
            _breadcrumbs.Children.Clear();
            _breadcrumbs.Children.Add(ActionButton("All groups",()=>_=NavigateGroupAsync(null,geometrySkipped:0),
                "Explore every accounting group in this captured query."));
            if(page.Scope is {} current) _breadcrumbs.Children.Add(ActionButton(AnalysisNames.Display(current.Definition.Label,128,false),
                ()=>_=NavigateGroupAsync(current.Definition.Key,geometrySkipped:0),"Explore this captured accounting group."));
            if(groups.GeometrySkipped!=0)
            {
                _breadcrumbs.Children.Add(new TextBlock{Text="Other small items",TextWrapping=Avalonia.Media.TextWrapping.Wrap});
                _coverageLine.Text+=" Exact Other subset.";
                _range.Text+=" · exact geometry subset";
            }
            _buckets.Children.Clear();
            // The shared-charges button appears only for a scope that has shared accounting.
            if(page.Scope is {HasSharedAccounting:true} shared)
                _buckets.Children.Add(ActionButton("Shared files — charged once · "+Amount(shared.Shared,groups.Metric),
                    ()=>{InspectGroup(shared);ResetCharges(shared.Definition.Key,0);_=ChargesAsync(0);},
                    "Inspect shared accounting charges independently of their captured path references."));
            // Charges narrow to the focused member, or to no member when _focus is 0.
            ResetCharges(page.Scope?.Definition.Key,_focus==0?default(ulong?):_focus);
            foreach(var button in _evidence)button.IsEnabled=false;_inspectionReading.IsVisible=false;
            _details.Text="Choose a group or captured member. Group rows are accounting categories; member file sizes and assigned amounts are distinct. Related evidence is paged.";
            _inspectorStatus.Text="No entry selected.";AppendPersistenceNotice();UpdateCharts();Buttons();
            // A focused member is re-inspected; otherwise a restored group selection is inspected.
            if(_focus!=0)_=InspectAsync(_focus);else if(_list.SelectedItem is AnalysisDatasetGroup owned)InspectGroup(owned);
        }
        void ActivateGroupChart(string key,bool enter,bool mark=false)
        {
            if(_disposed||_groupPage is not {}page)return;
            // Remainder keys are checked first, then aggregation-scope keys, then ordinary chart
            // items. With enter false, the first two only move chart focus.
            if(page.Chart.Remainders.TryGetValue(key,out var remainder))
            {
                if(enter)_=NavigateGroupAsync(remainder.Parent,geometrySkipped:remainder.Skipped);else FocusOtherChartItem();
                return;
            }
            var (parent,skipped)=AnalysisSavedCatalog.SplitAggregationScope(key);
            // A nonzero skip count marks an Other aggregate. It is honoured only when its parent
            // is the current scope or a group item in this chart.
            if(skipped!=0&&(parent==(_groupKey??"scope")||page.Chart.Items.TryGetValue(parent,out var aggregateParent)
                &&aggregateParent.GroupDefinition is not null))
            {
                // The "scope" placeholder maps back to the top-level null key.
                if(enter)_=NavigateGroupAsync(parent=="scope"?null:parent,geometrySkipped:skipped);else FocusOtherChartItem();return;
            }
            if(!page.Chart.Items.TryGetValue(key,out var item))return;
            if(item.GroupDefinition is not null)
            {
                // When the group is not on the current page, it is read asynchronously instead of
                // being selected.
                var group=page.Rows.OfType<AnalysisDatasetGroup>().FirstOrDefault(candidate=>candidate.Definition.Key==key);
                if(enter)_=NavigateGroupAsync(key,geometrySkipped:0);
                else if(group is not null)
                {
                    _list.SelectedItem=group;InspectGroup(group);_inspecting=Task.CompletedTask;
                }
                else _inspecting=InspectChartGroupAsync(key);
            }
            else if(item.NodeId is {} path)
            {
                if(mark)ToggleMark(path);
                _selectedGroupedItem=item;_groupFocus=null;ResetCharges(_groupKey,path);
                // Selection is set under _publishing so SelectEntry does not start a second
                // inspection alongside the one below.
                _publishing=true;try{_list.SelectedItem=page.Rows.OfType<AnalysisDatasetGroupRow>().FirstOrDefault(row=>row.Member.Path.Id==path);}
                finally{_publishing=false;}
                _=InspectAsync(path);
                if(enter&&item.Kind==AnalysisKind.Directory)_=ShowCapturedFolderAsync(path);
            }
            else if(page.Scope is {} shared)
            {
                InspectGroup(shared);ResetCharges(shared.Definition.Key,0);_=ChargesAsync(0);
            }
        }
        async Task<string?> InspectChartGroupAsync(string key)
        {
            // Returns an error message for the caller, or null on success.
            if(_disposed||_actualWork.HasUnconfirmedClose||_grouping is not {}groups)return "The analysis view cannot read groups now.";
            using var work=_actualWork.Enter();
            // The result is applied only if this is still the newest inspection, the view is not
            // disposed, and the grouping has not been replaced.
            int version=++_inspection;
            try{var group=await groups.ReadGroupAsync(key);if(!_disposed&&version==_inspection&&ReferenceEquals(groups,_grouping))InspectGroup(group);return null;}
            catch(Exception ex)when(Expected(ex)){RememberViewCloseFailure(ex);var message=AnalysisNames.Display(ex.Message,500,false);if(!_disposed&&version==_inspection){_inspectorStatus.Text="Inspector unavailable.";_details.Text=message;}return message;}
        }
        void InspectGroup(AnalysisDatasetGroup group)
        {
            if(_disposed||_grouping is not {}groups)return;
            _basketInspection=null;
            _inspectionReading.IsVisible=false;
            // Bumping _inspection invalidates pending member inspections, and clearing _focus
            // moves attention to the group.
            ++_inspection;_focus=0;_groupFocus=group.Definition.Key;
            _selectedGroupedItem=null;_shownInspection=null;RefreshSelection();
            foreach(var button in _evidence)button.IsEnabled=false;
            // The middle sentence depends on the group's kind: reference groups, metadata-only
            // groups, and all others get different accounting explanations.
            _details.Text=$"{AnalysisNames.Display(group.Definition.Label,256,false)}\nAccounting group · {AnalysisGroupingRules.Title(groups.Dimension)}\n{DiskSpaceViewModel.MeasureHeading(groups.Metric)}: {Amount(group.Totals,groups.Metric)}\n"+
                $"{group.Members:N0} captured members / references; {group.Charges:N0} accounting charges.\n"+
                $"File size: {DiskSpaceViewModel.Bytes(group.MemberLogical.KnownBytes)} known; {group.MemberLogical.UnknownFiles:N0} unknown path sizes.\n"+
                (group.Kind==AnalysisGroupKind.Reference?"Shared charges are counted here once. Member references keep their captured file sizes and receive no duplicate area.\n":group.Kind==AnalysisGroupKind.MetadataOnly?"Directory metadata allocation is separate from file contents. These members reference captured directories.\n":"Charges are assigned using all captured aliases before the display filter.\n")+
                $"Shared subtotal: {Amount(group.Shared,groups.Metric)}\nMissing: {Missing(group.Totals)}\nThis group is an accounting category, with no filesystem entry or action authority.";
            _inspectorStatus.Text="Captured accounting group ready.";
            // Charges cover the whole group, with no member chosen.
            ResetCharges(group.Definition.Key, 0);
            UpdateCharts();
        }
        /// <summary>
        /// Mismatched bases give "Incompatible measurement bases". A zero area with missing
        /// measurements, or on-disk with unverified identities, gives "Unknown". Otherwise the
        /// result is a file count or a byte size followed by " known"; the Files metric with Known
        /// 1234 reads "1,234 known" under an English culture.
        /// </summary>
        static string Amount(AnalysisTotals totals,AnalysisMetric metric)=>
            totals.CompatibleBasis?(AnalysisGroupedChart.Area(totals,metric)==0&&(totals.Missing.Count!=0||metric==AnalysisMetric.OnDisk&&totals.IdentityUnverified!=0)?
                "Unknown":(metric==AnalysisMetric.Files?totals.Known.ToString("N0",CultureInfo.CurrentCulture):DiskSpaceViewModel.Bytes(AnalysisGroupedChart
                .Area(totals,metric)))+" known"):"Incompatible measurement bases";
        static string Missing(AnalysisTotals totals)=>DiskSpaceViewModel.MissingLabel(totals.Missing);
    }
}
