/*
 * These handlers drive a session view's longer user actions: replacing or recovering a saved
 * analysis in the private inventory store, previewing a file, staging candidates from recipes,
 * opening every recorded observation in another tab, exporting a captured report, and refreshing
 * rescan availability. Most follow one shape: guard on `_disposed` and busy flags, mark
 * `Model.Interaction(true)` and clear it in `finally`, then turn each expected failure into a
 * status line. Failures whose close could not be confirmed are recorded in `_actualWork` or on the
 * window. Availability refreshes pick the first applicable refusal reason and rewrite help text
 * and tooltips only when that text changes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using LanteZo.App.Controls;
using LanteZo.App.Controls.DiskSpace;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class SessionView : Grid, IAnalysisSessionView
    {
        /// <summary>
        /// Runs `run` with a token this method owns. A cancel dialog appears only while the work is
        /// still pending. Dismissing the dialog cancels the token but does not abandon the work.
        /// The method still awaits it, so the caller sees the work's own result or its cancellation
        /// exception. `closer` closes the dialog in `finally` whichever way the work ends.
        /// </summary>
        private async Task<T> WithInventoryProgress<T>(string title,Func<CancellationToken,Task<T>> run)
        {
            using var cancel=new CancellationTokenSource(); var closer=new DialogCloser(); var work=run(cancel.Token);
            // Work that finished synchronously returns without showing any dialog.
            if(work.IsCompleted)return await work;
            var dismissed=_window._dialogs.ShowCustomAsync(title,new TextBlock{Text="Working in this profile's private inventory store. Cancel requests a stop; an outstanding native call remains owned until it returns.",TextWrapping=TextWrapping.Wrap,MaxWidth=600},[new DialogButton("Cancel",false,IsCancel:true,IsDefault:true)],closer:closer,suspendCaller:false);
            // The dialog is not suspending, so `WhenAny` tells a user dismissal apart from work
            // completion. Only a dismissal requests cancellation.
            try{if(await Task.WhenAny(work,dismissed)==dismissed){cancel.Cancel();Model.SetStatus("Stopping inventory work. Waiting for its native request to return…");}return await work;}
            finally{closer.Close();}
        }
        /// <summary>
        /// Exception filter shared by the catch clauses below. Any other exception type propagates
        /// to the caller.
        /// </summary>
        private static bool InventoryError(Exception ex)=>ex is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException;
        /// <summary>
        /// Returns null when the store accepts the name, otherwise one fixed hint. A null name is
        /// validated as an empty string. Only `ArgumentException` is turned into the hint.
        /// </summary>
        private static string? InventoryNameError(string? text)
        {
            try { AnalysisPrivateInventoryStore.ValidateName(text ?? ""); return null; }
            catch(ArgumentException) { return "Use a portable filename ending in .fcdsa (up to 120 characters)."; }
        }
        /// <summary>
        /// Replacement runs in three steps: prepare a captured review under progress, ask the user
        /// to confirm it, then apply it under progress. `await using` releases the captured
        /// preparation on every path, including a refusal.
        /// </summary>
        private async Task ReplaceSavedAsync(Guid previous,AnalysisSnapshotLease revision)
        {
            try
            {
                var captured=await WithInventoryProgress("Preparing replacement inventory",token=>Model.PrepareSavedReplacementAsync(previous,revision,token));
                await using(captured)
                {
                    // A disposed view counts as not confirmed and skips the dialog, so the "kept"
                    // status is set without asking.
                    bool confirmed=!_disposed&&await SavedAnalysisReplacementDialog.ConfirmAsync(_window._dialogs,captured.Review,Model.SavedDirectory??"");
                    if(!confirmed){Model.SetStatus("The existing saved analysis was kept.");return;}
                    // Confirmation awaits the user, so disposal or a hidden window is checked
                    // again before anything is changed.
                    if(_disposed||!_window.IsVisible)return;
                    var outcome=await WithInventoryProgress("Replacing named analysis",token=>captured.ReplaceAsync(token));
                    // A receipt is remembered only when the outcome carries one. `Detail` becomes
                    // the status either way.
                    if(outcome.Receipt is not null)Model.RememberReplacement(revision,outcome.Receipt);
                    Model.SetStatus(outcome.Detail);
                }
            }
            catch(OwnedAnalysisReplacementException ex)
            {
                // The owned-replacement exception carries an outcome. Its close is recorded as
                // unconfirmed, yet any receipt it holds is still remembered, because the
                // replacement may have gone through.
                _actualWork.RecordUnconfirmedClose(ex);
                if(ex.Outcome.Receipt is {} receipt)Model.RememberReplacement(revision,receipt);
                Model.SetStatus(ex.Outcome.Detail);
            }
            catch(OperationCanceledException){Model.SetStatus("Named replacement canceled. Inspect any pending entry before retrying.");}
            catch(Exception ex) when(AnalysisCloseUnconfirmedException.IsPresent(ex))
            {
                // Filters run in order, so the owned exception and cancellation are handled first.
                // Any other exception carrying an unconfirmed close is recorded here before the
                // general inventory filter can see it.
                _actualWork.RecordUnconfirmedClose(ex);
                Model.SetStatus("Private storage close could not be confirmed. Keep these observations and inspect the saved name before retrying.");
            }
            catch(Exception ex) when(InventoryError(ex)){Model.SetStatus("Replacement was not completed. Keep the remaining files and choose a new name if needed. "+AnalysisNames.Display(ex.Message,400,false));}
        }
        /// <summary>
        /// Mirrors replacement: inspect the pending operation under progress, let the user pick an
        /// action, then apply it. The captured inspection is disposed on every path.
        /// </summary>
        private async Task RecoverSavedAsync(Guid operation)
        {
            try
            {
                var captured=await WithInventoryProgress("Inspecting pending replacement",token=>Model.PrepareSavedRecoveryAsync(operation,token));
                await using(captured)
                {
                    if(_disposed)return;
                    var chosen=await SavedAnalysisRecoveryDialog.ReviewAsync(_window._dialogs,captured.Review,Model.SavedDirectory??"");
                    // A null choice, or disposal during the dialog, leaves the operation pending.
                    // The chosen tuple's two items are passed unchanged to `ApplyAsync`.
                    if(chosen is not{} action||_disposed){Model.SetStatus("The replacement was left pending. Remaining files were kept.");return;}
                    var outcome=await WithInventoryProgress("Recovering named analysis",token=>captured.ApplyAsync(action.Item1,action.Item2,token));
                    Model.SetStatus(outcome.Detail);
                }
            }
            catch(OwnedAnalysisRecoveryException ex){_actualWork.RecordUnconfirmedClose(ex);Model.SetStatus(ex.Outcome.Detail);}
            catch(OperationCanceledException){Model.SetStatus("Recovery canceled. Inspect remaining versions before retrying.");}
            catch(Exception ex) when(AnalysisCloseUnconfirmedException.IsPresent(ex))
            {
                _actualWork.RecordUnconfirmedClose(ex);
                Model.SetStatus("Private storage close could not be confirmed. Keep remaining files and inspect the pending replacement again.");
            }
            catch(Exception ex) when(InventoryError(ex)){Model.SetStatus("Recovery unavailable: "+AnalysisNames.Display(ex.Message,400,false));}
        }
        /// <summary>
        /// Preview is refused while disposed, while any dialog is open, or while a comparison is
        /// shown. `identity` is the snapshot identity captured when the file was chosen. If the
        /// displayed tree has moved to another revision since then, the preview is refused as
        /// stale.
        /// </summary>
        private async Task PreviewAsync(ulong? path,SessionIdentity identity)
        {
            if (_disposed || _window._dialogs.IsOpen || Model.Comparison is not null) return;
            var source=Model.BranchRuntime;
            if(PreviewRefusal(path,source) is {} refusal){Model.SetStatus(refusal);return;}
            if(identity is null||identity!=Model.Tree?.Snapshot.Identity){Model.SetStatus("The displayed revision changed. Choose the file again.");return;}
            // Counts as actual work until the preview returns, including the time spent in its
            // dialog.
            using var actual=_actualWork.Enter();
            var view=Model.HistoryLifetime;
            Model.Interaction(true);
            try
            {
                await _window.ShowPrimaryPreviewAsync(source,identity,path!.Value,view);
            }
            catch(OperationCanceledException){ }
            catch(Exception ex) when(IndexedExpectedError(ex))
            {
                // Expected failures are recorded as unconfirmed closes. They are reported on the
                // window too when an unconfirmed close is present. Cancellation ends quietly.
                _actualWork.RecordUnconfirmedClose(ex);
                if(AnalysisCloseUnconfirmedException.IsPresent(ex))_window.RecordIndexedCloseFailure(ex);
                if(!_disposed)Model.SetStatus("Preview unavailable. "+AnalysisNames.Display(ex.Message,360,false));
            }
            finally{Model.Interaction(false);}
        }
        /// <summary>
        /// Yields a node id only for a focused real file. Folders, synthetic items and items
        /// without a `NodeId` give null, and `PreviewRefusal` then handles that null.
        /// </summary>
        private ulong? FocusedPreviewPath=>Model.Selection.Focus is {} path&&Model.Tree?.Items.GetValueOrDefault(path) is {Kind:AnalysisKind.File,Synthetic:false,NodeId:{} id}?id:null;
        private Task PreviewFocusedAsync()=>PreviewAsync(FocusedPreviewPath,Model.Tree?.Snapshot.Identity);
        /// <summary>
        /// The recipe button joins `_dataControls`. Its handler captures `Model.Lifetime` before
        /// any await, so the recipe dialogs are bound to that lifetime.
        /// </summary>
        private void AddRecipeControls(WrapPanel toolbar)
        {
            var button=CandidateRecipeButton(toolbar);_dataControls.Add(button);
            button.Click+=async(_,_)=>
            {
                if(_disposed||Model.Tree is not {} tree)return;
                var view=Model.Lifetime;
                Model.Interaction(true);
                try
                {
                    // The recipes read the displayed revision in memory; the lease holds it until
                    // the dialogs close. Included candidates are staged through the finished scan's
                    // live runtime, which rechecks them against the source.
                    using var lease=Model.CaptureDisplayedRevision();
                    // Bundles the tree and the lease. Its preview and path-read methods are passed
                    // as callbacks, so the recipe dialogs read from memory through this one lease.
                    var source=new RecipeMemorySource{Tree=tree,Source=lease,Snapshot=lease.Snapshot};
                    var staging=await _window.ShowCandidateRecipesAsync(lease.Snapshot.Identity,lease.Snapshot.Roots,tree.Metric,Model.Query,Model.HistoryServices!,Model.BranchRuntime,source.PreviewAsync,source.PreviewSavedAsync,source.ReadPathAsync,view);
                    if(staging is null||_disposed)return;
                    // The status reports how much the basket grew. For example, a basket of 5 that
                    // holds 8 after staging gives `Describe(3)`.
                    var before=Model.Selection.Basket.Count;Model.Selection.StageCaptured(staging.Paths);
                    Model.SetStatus(staging.Describe(Model.Selection.Basket.Count-before));
                }
                catch(OperationCanceledException){}
                catch(Exception ex) when(IndexedExpectedError(ex))
                {
                    if(AnalysisCloseUnconfirmedException.IsPresent(ex))_window.RecordIndexedCloseFailure(ex);
                    if(!_disposed)Model.SetStatus("Candidate filters unavailable: "+AnalysisNames.Display(ex.Message,360,false));
                }
                finally{Model.Interaction(false);}
            };
        }
        /// <summary>
        /// Turns a missing path into `InvalidDataException`, which callers of the recipe path read
        /// then see as a failure.
        /// </summary>
        private static async Task<AnalysisPathMetadata> ReadRecipeMemoryPathAsync(AnalysisSnapshot source,ulong id,CancellationToken token)=>
            await FindMemoryPathAsync(source,id,token)??throw new InvalidDataException("The candidate path is absent from this observation.");
        /// <summary>
        /// Tries the slot at index `id-1` first, e.g. id 7 checks `Nodes[6]`. That slot is accepted
        /// only when its `Id` really equals `id`. Id 0, ids past the array, and mismatches fall
        /// back to a linear scan on the thread pool. The scan checks the token at each node and
        /// returns null when no node matches.
        /// </summary>
        private static Task<AnalysisPathMetadata?> FindMemoryPathAsync(AnalysisSnapshot source,ulong id,CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The bound `id<=Length` keeps the `(int)` cast in range before the index is read.
            if(id>0&&id<=(ulong)source.Nodes.Length&&source.Nodes[(int)id-1]is {} direct&&direct.Id==id)return Task.FromResult<AnalysisPathMetadata?>(AnalysisPathMetadata.From(direct));
            return Task.Run(()=>{foreach(var node in source.Nodes)
            {token.ThrowIfCancellationRequested();if(node.Id==id)return AnalysisPathMetadata.From(node);}return default(AnalysisPathMetadata?);},token);
        }
        /// <summary>
        /// Wires the recorded-result controls: the button sits inside `_recordedHelp`, and cancel
        /// sits beside it.
        /// </summary>
        private void AddRecordedResultControls(StackPanel toolbar)
        {
            _recordedHelp.Child=_recordedResult;FocusFrameWhileOff(_recordedHelp,_recordedResult);
            var availability=new WrapPanel{ItemSpacing=8,Children={_recordedHelp,_cancelRecorded}};
            toolbar.Children.Add(_previewNotice);toolbar.Children.Add(availability);
            AutomationProperties.SetName(_previewNotice,"Recorded scan preview notice");
            AutomationProperties.SetName(_recordedHelp,"Open all recorded observations");
            _recordedResult.Click+=async(_,_)=>await OpenRecordedResultAsync();
            // Cancelling only requests a stop. The refresh that follows disables the cancel
            // button, since `IsCancellationRequested` is now true, while the opening keeps running
            // until its request returns.
            _cancelRecorded.Click+=(_,_)=>{_recordedOpenCancel?.Cancel();Model.SetStatus("Stopping result opening. Waiting for its outstanding request to return; the recorded scan is kept.");RefreshRecordedResultAvailability();};
            RefreshRecordedResultAvailability();
        }
        /// <summary>
        /// The refusal reason is chosen in priority order: an opening already under way, then the
        /// model's reason, then the admission pool's refusal when the window cannot add a session.
        /// A null reason enables the button.
        /// </summary>
        private void RefreshRecordedResultAvailability()
        {
            if(_disposed)return;
            _previewNotice.Text=Model.RuntimePreviewNotice;_previewNotice.IsVisible=Model.RuntimePreviewNotice is not null;
            _recordedHelp.IsVisible=Model.IsIndexedRuntimePreview;
            string? unavailable=_openingRecorded?"The recorded result is being prepared.":(Model.RecordedResultUnavailableReason??(_window.CanAddSession?null:_window._admissionPool.Refusal));
            _recordedResult.IsEnabled=unavailable is null;
            string help=unavailable??"Open every recorded entry in another tab. Keep this preview's displayed revision, marks and review basket.";
            if(_recordedReason!=help){_recordedReason=help;AutomationProperties.SetHelpText(_recordedHelp,help);ToolTip.SetTip(_recordedHelp,new RichTip("All recorded observations",null,help,null,null));}
            // Cancel is shown only while opening. It is enabled only while a token exists that has
            // not been cancelled, because a null token compares unequal to false.
            _cancelRecorded.IsVisible=_openingRecorded;_cancelRecorded.IsEnabled=_recordedOpenCancel?.IsCancellationRequested==false;
        }
        /// <summary>
        /// `_openingRecorded` blocks re-entry while the view-update hold is being acquired. It is
        /// cleared in `finally` before the held work starts, because `OpenHeldRecordedResultAsync`
        /// returns at once when that flag is set. The hold is released after the opening finishes.
        /// </summary>
        private async Task OpenRecordedResultAsync()
        {
            if(_disposed||_openingRecorded||Model.HistoryServices is null)return;
            _openingRecorded=true;IDisposable? held=null;
            try{held=await Model.HoldViewUpdatesAsync(Model.HistoryLifetime);}
            catch(OperationCanceledException){return;}
            finally{_openingRecorded=false;}
            if(held is null)return;
            using(held)await OpenHeldRecordedResultAsync();
        }
        /// <summary>
        /// Checks again for disposal, a running opening and history services. It also re-reads the
        /// model's unavailable reason, because these can change while the hold is acquired. The
        /// token is linked to `HistoryLifetime`, so either ending that lifetime or the cancel
        /// button stops the opening.
        /// </summary>
        private async Task OpenHeldRecordedResultAsync()
        {
            if(_disposed||_openingRecorded||Model.HistoryServices is not{} services)return;
            if(Model.RecordedResultUnavailableReason is {} unavailable)
            {Model.SetStatus("Recorded result unavailable: "+unavailable);RefreshRecordedResultAvailability();return;}
            using var actual=_actualWork.Enter();using var cancel=CancellationTokenSource.CreateLinkedTokenSource(Model.HistoryLifetime);
            // The displayed revision stays leased until the new tab is added. The published report
            // view is reused unchanged as the new tab's view through `prepareView`.
            var captured=Model.CaptureDisplayedRevision();using(captured){var before=captured.Snapshot;var saved=Model.PublishedReportView;
            var scope=Model.Selection.Scope;var focus=Model.Selection.Focus;
            // Focus is carried over as a node id only when the focused item resolves to one.
            // Otherwise the new tab opens with no focus.
            ulong? restoredFocus=focus is null?null:Model.Tree?.Items.GetValueOrDefault(focus)?.NodeId;
            _openingRecorded=true;_recordedOpenCancel=cancel;
            try
            {
                RefreshRecordedResultAvailability();
                Model.SetStatus("Opening every recorded entry. This preview and its review references remain available.");
                // Recorded-result ownership is handed off through `DetachRecordedResultOwner`.
                // `RecordedResultPublished` runs only when adding the session did not throw.
                await _window.AddPreparedIndexedSessionAsync(Model.AcquireRecordedDatasetAsync,saved.Metric,null,saved,cancel.Token,services,null,Model.HistoryNotice,
                    prepareView:(imported,token)=>Task.FromResult(saved),
                    restoredFocus:()=>restoredFocus,runtimeHandoff:()=>Model.DetachRecordedResultOwner(),tabRole:"recorded");
                Model.RecordedResultPublished();
            }
            catch(Exception ex) when(IndexedExpectedError(ex))
            {if(AnalysisCloseUnconfirmedException.IsPresent(ex))_window.RecordIndexedCloseFailure(ex);if(!_disposed)Model.SetStatus(ex is OperationCanceledException?"Opening stopped. The preview and recorded scan were kept.":"Recorded result unavailable: "+AnalysisNames.Display(ex.Message,400,false)+" The preview and recorded scan were kept.");}
            finally{_recordedOpenCancel=null;_openingRecorded=false;if(!_disposed)RefreshRecordedResultAvailability();}}
        }
        /// <summary>
        /// Export is refused in comparison mode, while another persistence action runs, when the
        /// model cannot export, and once any close is unconfirmed. The token is linked to both the
        /// history lifetime and the window's indexed lifetime.
        /// </summary>
        private async Task ExportReportAsync()
        {
            if (_disposed || IsComparison || _persistenceBusy || !Model.CanExport || _actualWork.HasUnconfirmedClose || Model.HistoryServices is not {} services) return;
            using var actual = _actualWork.Enter();
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(Model.HistoryLifetime, _window._indexedLifetime.Token);
            _persistenceBusy = true;Model.Interaction(true);Refresh();
            try
            {
                // The chart is captured from the sunburst when mode index 1 is selected, otherwise
                // from the treemap. This happens before any await, so it matches the displayed
                // state.
                var chart=(_mode.SelectedIndex==1?(AnalysisChartControl)_sunburst:_treemap).CaptureExportView();
                using var revision=Model.CaptureDisplayedRevision();
                var tree=Model.Tree;
                var view=Model.PublishedReportView;
                var folder=Model.Selection.Scope;
                // Marks are sorted so the report receives them in a stable order.
                var marks=Model.Selection.Marks.Order().ToImmutableArray();
                // No grouping and Folder hierarchy give DirectoryPage at depth 0 and DirectoryHierarchy
                // otherwise. For other grouping, a "scope" address gives ExtensionPage or
                // ScopedExtension, and anything else gives ScopedDirectoryPage or
                // ScopedDirectoryHierarchy, each split the same way by depth.
                var address=AnalysisSavedCatalog.SplitAggregationScope(folder);var type=AnalysisGroupingRules.UsesNamespaceProjection(tree.GroupingDimension)?address.Depth==0?AnalysisReportViewKind.DirectoryPage:AnalysisReportViewKind.DirectoryHierarchy:address.Key=="scope"?address.Depth==0?AnalysisReportViewKind.ExtensionPage:AnalysisReportViewKind.ScopedExtension:address.Depth==0?AnalysisReportViewKind.ScopedDirectoryPage:AnalysisReportViewKind.ScopedDirectoryHierarchy;
                // A null result means the user dismissed the options dialog. Export then ends
                // without a status message.
                var options = await ChooseReportOptionsAsync(_window._dialogs, type, true, marks.Length, cancel.Token);
                if (options is null) return;
                cancel.Token.ThrowIfCancellationRequested();
                // Capture starts before its progress dialog, so a capture that finishes at once
                // never shows one.
                var captureTask = AnalysisCapturedMemoryReport.CaptureAsync(
                    revision, tree, services.Io, options.CaptureFormat, options.Scope,
                    folder, marks, view.Sort, view.SortDescending, cancel.Token,
                    new AnalysisFilterRequest(view.Query, view.CaseSensitive, view.ShowUnknown, view.Root){PanelFilter=view.PanelFilter});
                var closer = new DialogCloser();
                try
                {
                    if (!captureTask.IsCompleted)
                    {
                        var preparationDialog = _window._dialogs.ShowCustomAsync(
                            "Preparing captured report",
                            new TextBlock
                            {
                                Text = "Preparing the immutable report scope. Cancel waits for outstanding captured-data work to stop.",
                                TextWrapping = TextWrapping.Wrap
                            },
                            [new DialogButton("Cancel", false, IsCancel: true, IsDefault: true)],
                            closer: closer,
                            suspendCaller: false);
                        // If the dialog finishes first the user has cancelled. Awaiting
                        // `captureTask` afterwards surfaces that cancellation to the catch below.
                        if (await Task.WhenAny(captureTask, preparationDialog) == preparationDialog)
                            cancel.Cancel();
                    }
                    await using var report=await captureTask;
                    // Closes the dialog as soon as the report exists. The `finally` close covers
                    // the failure paths.
                    closer.Close();
                    // A chart image is rendered only when the options name a chart format. Without
                    // a captured chart, an `InvalidOperationException` is thrown, and it is
                    // reported by the catch below.
                    await using var image=options.ChartFormat is {} chartFormat?await AnalysisCapturedChart.CaptureAsync(services.Io,report,chart??throw new InvalidOperationException("No current chart is available to capture."),chartFormat,options.ChartWidth,options.ChartHeight,options.RedactPaths,cancel.Token):null;
                    var exportObservation=ExportObservation(revision.Snapshot.Identity,revision.Snapshot.Coverage,revision.Snapshot.Taint);
                    // The export callback writes the chart image when one was rendered, otherwise
                    // the report. `RecordUnconfirmedClose` is passed along so the export can
                    // record close failures itself.
                    var message=await _window.ExportExternalInventoryAsync(services,exportObservation,cancel.Token,(prepared,destination,name,token) => image is null ? prepared.ExportReportAsync(report,destination,name,options.RedactPaths,token) : prepared.ExportChartAsync(image,destination,name,options.RedactPaths,token),_actualWork.RecordUnconfirmedClose,options);
                    if (!_disposed && message is not null) Model.SetStatus(message);
                }
                finally{ closer.Close(); }
            }
            catch (OperationCanceledException) { if (!_disposed) Model.SetStatus("Report canceled. No successful full output is claimed."); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or NotSupportedException or AggregateException or OverflowException or FormatException)
            {
                // Each caught failure is recorded as an unconfirmed close. Through the guard on
                // `HasUnconfirmedClose`, that blocks later exports from this view.
                _actualWork.RecordUnconfirmedClose(ex);
                if (!_disposed) Model.SetStatus("Report or captured-data release failed; inspect any existing output before retrying: " + AnalysisNames.Display(ex.Message, 600, false));
            }
            finally { _persistenceBusy = false; Model.Interaction(false); if (!_disposed) Refresh(); }
        }
        /// <summary>
        /// Refreshes recorded-result and branch availability as well. A running branch refresh
        /// refuses a rescan first, then the model's reason applies, then the admission pool's
        /// refusal when it has no capacity.
        /// </summary>
        internal void RefreshRescanAvailability()
        {
            if(_disposed)return;
            RefreshRecordedResultAvailability();
            RefreshBranchAvailability();
            string? unavailable=_branchRefresh is null?Model.RescanUnavailableReason??(_window._admissionPool.HasCapacity?null:_window._admissionPool.Refusal):"A branch refresh is already running.";
            Offer(_rescan,unavailable,"Revalidate and scan the same captured locations with the same component policy. Open the new epoch in another tab; keep this result, marks and review basket. Focus is retained only where entry identity can be verified.");
            string help=unavailable??"Revalidate and scan the same captured locations with the same component policy. Open the new epoch in another tab; keep this result, marks and review basket. Focus is retained only where entry identity can be verified.";
            // Help text and the tooltip are rebuilt only when the text changes from the last value
            // stored in `_rescanReason`.
            if(_rescanReason==help)return;
            _rescanReason=help;AutomationProperties.SetHelpText(_rescanHelp,help);
            ToolTip.SetTip(_rescanHelp,new RichTip("Rescan all locations",null,help,null,null));
        }
    }
}
