/*
 * Holds the input side of the nested session view: small shared conversions, background reads for
 * cleanup data, pointer-press tracking for the scan table, command and menu helpers, focus
 * restoration, and two paged review dialogs for captured selections. A left press on the table
 * calls Model.Interaction(true). The matching Model.Interaction(false) comes from whichever of
 * these fires first: a window-level pointer release from the same pointer, window deactivation,
 * capture loss, or the view leaving the visual tree. The _tablePress, _tablePointer and
 * _releaseWired fields are shared by these handlers and keep subscriptions and interaction calls
 * balanced. Both review dialogs show at most 128 captured entries per page and build each row by
 * walking parent links up to the root.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.ComponentModel;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using LanteZo.App.Controls.DiskSpace;
using WinClipboard = Avalonia.Input.Platform.IClipboard;
namespace LanteZo.App.Views;
public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class SessionView : Grid, IAnalysisSessionView, IDisposable
    {
        #region Shared projections
        private static string? LabelText(TextBlock label)=>label.Text;
        private static ComparisonChoice ComparisonChoiceFor(string value)=>new(value);
        private static string EditorText(TextBox editor)=>editor.Text??"";
        private static Selector ListBoxItems(Selector selector)=>selector.OfType<ListBoxItem>();
        private static double DesiredHeight(Control control)=>control.DesiredSize.Height;
        /// <summary>
        /// Uses checked arithmetic, so a sum past ulong.MaxValue throws OverflowException instead
        /// of wrapping to a small total.
        /// </summary>
        private static ulong CheckedSum(ulong a,ulong b)=>checked(a+b);
        /// <summary>
        /// True only when the text is non-null and has a character other than CR or LF. For
        /// example, "\r\n" gives false and " " gives true.
        /// </summary>
        private static bool HasVisibleText((StackPanel,TextBlock,TextBox) editor)=>editor.Item3.Text is { } text&&text.Any(c=>c is not ('\n' or '\r'));
        /// <summary>
        /// Each SavedChoice carries the display name plus at most the entry, the pending deletion
        /// or the pending replacement. A pending deletion carries both its entry and itself, while
        /// a replacement carries only itself.
        /// </summary>
        private static SavedChoice SavedChoiceFor(AnalysisSavedEntry entry)=>new(entry.Name,entry,null,null);
        private static SavedChoice SavedChoiceFor(AnalysisPendingDeletion pending)=>new(pending.Entry.Name,pending.Entry,pending,null);
        private static SavedChoice SavedChoiceFor(AnalysisPendingReplacement pending)=>new(pending.Previous.Name,null,null,pending);
        private static SavedChoice SavedChoiceFor(string name)=>new(name,null,null,null);
        #endregion
        #region Memory cleanup sources
        /// <summary>
        /// The classification runs on the thread pool so it stays off the UI thread. The token both
        /// stops the task from starting and is passed into ClassifyMarks.
        /// </summary>
        private static Task<AnalysisSelectionVisibility> ClassifyMarksAsync(AnalysisTree tree,CleanupSelection selection,string scope,CancellationToken token)
            =>Task.Run(()=>tree.ClassifyMarks(selection.Paths,scope,token),token);
        /// <summary>
        /// Looks up a memory path only when the tree still holds an item for this id; otherwise it
        /// returns an already-completed null result and reads nothing.
        /// </summary>
        private static Task<AnalysisPathMetadata?> FindCapturedMemoryPathAsync(AnalysisTree tree,AnalysisSnapshot snapshot,ulong id,CancellationToken token)
            =>tree.Items.ContainsKey(AnalysisTree.Key(id))?FindMemoryPathAsync(snapshot,id,token):Task.FromResult<AnalysisPathMetadata?>(null);
        private static Task<AnalysisCleanupTotals> ReadMemoryCleanupTotalsAsync(AnalysisSnapshot snapshot,CleanupSelection selection,CancellationToken token)
            =>Task.Run(()=>AnalysisMemoryCleanupTotals.Read(snapshot,selection.Paths,token),token);
        #endregion
        #region Commands, selection history, and reviewed confirmation
        /// <summary>
        /// True between an accepted left press on the table and its release; it keeps
        /// Model.Interaction(true) and Model.Interaction(false) paired one-to-one.
        /// </summary>
        private bool _tablePress;
        /// <summary>
        /// The pointer that started the press, so releases from other pointers are ignored.
        /// </summary>
        private IPointer? _tablePointer;
        /// <summary>
        /// Records whether the window-level release and deactivation handlers are attached, so
        /// attach and detach never subscribe twice or unsubscribe unsubscribed handlers.
        /// </summary>
        private bool _releaseWired;
        private void TablePressed(object? sender,PointerPressedEventArgs e)
        {
            // A second press while one is active, or a press without the left button, is ignored
            // so the interaction count is not raised twice.
            if(_tablePress||!e.GetCurrentPoint(_list).Properties.IsLeftButtonPressed)return;
            _tablePress=true;_tablePointer=e.Pointer;Model.Interaction(true);
        }
        private void ReleaseTablePress()
        {
            // Several release paths can fire for one press; only the first one clears state and
            // notifies the model.
            if(!_tablePress)return;
            _tablePress = false;_tablePointer = null;Model.Interaction(false);
        }
        private void ActivityReleased(object? sender, PointerReleasedEventArgs args)
        {
            // The handler sits on the window and sees every release, so it must match the pointer
            // that pressed the table.
            if(!ReferenceEquals(args.Pointer,_tablePointer))return;
            ReleaseTablePress();
        }
        private void ConfirmationReleased(object? sender,EventArgs args)
        {
            ReleaseTablePress();
        }
        private void TablePointerCaptureLost(object? a,PointerCaptureLostEventArgs b)
        {
            ReleaseTablePress();
        }
        private void ReleaseActivityWindowLifetime()
        {
            if(!_releaseWired)return;
            _releaseWired=false;
            _window.RemoveHandler(InputElement.PointerReleasedEvent,ActivityReleased);
            _window.Deactivated-=ConfirmationReleased;
        }
        private void ActivityWindowAttached(object? a,VisualTreeAttachmentEventArgs b)
        {
            if(_releaseWired)return;
            _releaseWired=true;
            // The final true (handledEventsToo) registers for releases that other controls have
            // already marked handled, so a release over any control still ends the press.
            _window.AddHandler(InputElement.PointerReleasedEvent,ActivityReleased,RoutingStrategies.Bubble,true);
            // Deactivation ends the press because the window may never receive the release once
            // focus moves elsewhere.
            _window.Deactivated+=ConfirmationReleased;
        }
        private void ActivityWindowDetached(object? a,VisualTreeAttachmentEventArgs b)
        {
            // Unwires the window handlers first, then clears any press still active, so detaching
            // mid-press still sends Model.Interaction(false).
            ReleaseActivityWindowLifetime();
            ReleaseTablePress();
        }
        private void AddScopeCommand(StackPanel scopeHistory,string title,Action action,string help,string icon)
        {
            // The button is added to the panel before CompactWith applies the icon.
            Button button=ActionButton(title,action,help);
            scopeHistory.Children.Add(button);
            CompactWith(button,icon);
        }
        private EventHandler<RoutedEventArgs> SortClicked(AnalysisTableSort order)=>(a,b)=>SortBy(order);
        #endregion
        #region Explicit multiple-folder selections
        private void RemoveRoot(TextBox box)
        {
            // At least one root editor always remains; removing the last one does nothing.
            if(_rootEditors.Count<=1)return;
            _rootEditors.Remove(box);
            if(box.Parent is Grid row)_roots.Children.Remove(row);
            RemoveFolderExclusionEditor(box);
            // Remaining editors are renamed after the removal, so their names follow the new
            // order.
            NameRootEditors();
        }
        #endregion
        #region Scope breadcrumb folder menus
        private void NavigateToBreadcrumb(AnalysisBreadcrumb part)=>Model.NavigateToScope(part.Key);
        private static EventHandler<RoutedEventArgs> OpenOnClick(ContextMenu menu,Control target)=>(a,b)=>menu.Open(target);
        private EventHandler<RoutedEventArgs> NavigateOnClick(string key)=>(a,b)=>Model.NavigateToScope(key);
        #endregion
        #region Hierarchy marks
        private EventHandler<RoutedEventArgs> FocusOnClick(AnalysisTreeItem item)=>(a,e)=>{Model.Focus(item.Key,true,false);e.Handled=true;};
        /// <summary>
        /// Returns attach and detach handlers so the checkbox listens to Model.Changed only while
        /// it is in the visual tree. It is checked only when the item has a NodeId that appears in
        /// the current marks.
        /// </summary>
        private (EventHandler<VisualTreeAttachmentEventArgs> Attached,EventHandler<VisualTreeAttachmentEventArgs> Detached) TrackMark(CheckBox mark,AnalysisTreeItem item)
        {
            void MarkChanged(){mark.IsChecked=item.NodeId.HasValue&&Model.Selection.Marks.Contains(item.NodeId.GetValueOrDefault());}
            return ((a,b)=>{Model.Changed+=MarkChanged;},(a,b)=>{Model.Changed-=MarkChanged;});
        }
        #endregion
        #region Scan table focus
        /// <summary>
        /// Runs deferred. A request whose revision no longer equals _tableFocusRevision is stale
        /// and does nothing. It also does nothing when the view is disposed, a dialog is open, or
        /// focus has left the list.
        /// </summary>
        private void ScanTableFocused(long focusRevision,bool restoreCheckbox)
        {
            if(_disposed||focusRevision!=_tableFocusRevision||_window._dialogs.IsOpen||!ReferenceEquals(_window.FocusManager?.GetFocusedElement(),_list))return;
            if(_list.SelectedIndex<0||_list.ContainerFromIndex(_list.SelectedIndex) is not Control item)return;
            // When asked, focus goes to the first checkbox inside the selected row; otherwise, or
            // without a checkbox, to the row container itself.
            if(restoreCheckbox&&item.GetVisualDescendants().OfType<CheckBox>().FirstOrDefault() is { } box){box.Focus();return;}
            item.Focus();
        }
        #endregion
        #region Captured-result navigation and local details
        private void CopyCapturedPath((string,string) clipboardPath)=>CopyCapturedTextAsync(clipboardPath,"the path");
        /// <summary>
        /// Displayed and exact details are joined by a blank line and copied as one text, with an
        /// empty second tuple element.
        /// </summary>
        private void CopyCapturedDetails(string displayedDetails,string exactDetails)=>CopyCapturedTextAsync((displayedDetails+"\n\n"+exactDetails,""),"the details");
        private void ShowInHierarchyAndClose(DialogCloser closer)
        {
            // The hierarchy navigation is started without awaiting it, and the dialog then closes
            // with a true result.
            Model.ShowFocusedInHierarchyAsync();
            closer.Close(true);
        }
        /// <summary>
        /// Shift+F10 and the Apps key open the entry menu from the keyboard; an event already
        /// handled elsewhere is left alone.
        /// </summary>
        private void EntryMenuKeyDown(Control target,KeyEventArgs b){if(!b.Handled&&(b.Key==Key.F10&&b.KeyModifiers==KeyModifiers.Shift||b.Key==Key.Apps)){b.Handled=true;OpenEntryMenu(target);}}
        private void EntryMenuOpening(ContextMenu menu,CancelEventArgs args)
        {
            // Items are rebuilt on every opening, and an empty result cancels the opening so no
            // blank menu appears.
            var items=EntryMenuItems(menu);
            menu.ItemsSource=items;
            if(items.Count==0)args.Cancel=true;
        }
        /// <summary>
        /// Each mirrored item closes this menu when invoked.
        /// </summary>
        private static Func<Control,MenuItem> MirrorInto(ContextMenu menu)=>command=>AnalysisCommandMenu.Mirror(command,()=>menu.Close());
        #endregion
        #region Deferred-write review
        private void WireDeferredWriteReview(AnalysisDeferredSelectionReview review,DialogCloser closer,ImmutableArray<ulong> ids,ListBox list,TextBlock label,TextBlock error,Button previous,Button next,Button apply)
        {
            int offset=0;
            // Walks from the node up through ParentId until 0, pushing names so the joined
            // location reads root-first and ends with the node itself. More than 256 levels is
            // treated as corrupt ancestry and throws. Once the names would pass 500 characters, an
            // ellipsis is pushed and the walk stops.
            string Line(ulong id){var n=review.Node(id);var parts=new Stack<string>();var node=n;int depth=0;int characters=0;
                while(node.ParentId!=0){if(++depth>256)throw new InvalidDataException("Invalid captured review ancestry.");var part=AnalysisNames.DisplayName(node,256);if(characters+part.Length>500){parts.Push("…");break;}parts.Push(part);characters+=part.Length+1;node=review.Node(node.ParentId);}
                var location=AnalysisNames.Display(string.Join('/',parts),512,false);return $"{AnalysisNames.DisplayName(n,256)} · {location} · captured location {AnalysisNames.Display(n.RootId,64,false)} · entry {id.ToString()}";}
            void Update()=>apply.IsEnabled=ids.Length!=0&&Model.CanApplyDeferredSelection(review);
            // Pages hold 128 rows. With 300 ids and offset 128 the label reads "Captured matches
            // 129–256 of 300"; at offset 256 with 44 rows it reads 257–300, and Next is disabled
            // because 256+44 is not below 300.
            void Show(int start){offset=start;list.ItemsSource=ids.Skip(offset).Take(128).Select(Line).ToArray();label.Text=ids.Length==0?"No matching file paths in this captured result.":$"Captured matches {offset+1:N0}–{offset+list.ItemCount:N0} of {ids.Length:N0}.";previous.IsEnabled=offset>0;next.IsEnabled=offset+list.ItemCount<ids.Length;Update();}
            previous.Click+=(a,b)=>{if(offset>0)Show(Math.Max(0,offset-128));};next.Click+=(a,b)=>{if(offset+128<ids.Length)Show(offset+128);};
            // When the model refuses the selection with InvalidOperationException, the dialog
            // stays open, shows the message cut to 400 characters, and disables Apply.
            apply.Click+=(a,b)=>{try{Model.ApplyReviewedDeferredSelection(review);closer.Close(true);}catch(InvalidOperationException ex){error.Text=AnalysisNames.Display(ex.Message,400,false);apply.IsEnabled=false;}};
            Show(0);
        }
        /// <summary>
        /// The same review for an indexed dataset, where rows are read asynchronously. _loading
        /// blocks paging and applying while a page is read. _pageAvailable stays false until a page
        /// loads successfully. Approved is set only by a successful Apply, just before the dialog
        /// closes.
        /// </summary>
        private sealed class IndexedDeferredReview
        {
            private readonly SessionView _view;private readonly AnalysisDeferredIndexedReview _review;private readonly DialogCloser _closer;
            private readonly ListBox _list;private readonly TextBlock _label;private readonly TextBlock _error;
            private readonly Button _previous;private readonly Button _next;private readonly Button _apply;private readonly CancellationTokenSource _cancel;
            private bool _loading;private bool _pageAvailable;private int _offset;
            public IndexedDeferredReview(SessionView view,AnalysisDeferredIndexedReview review,DialogCloser closer,ListBox list,TextBlock label,TextBlock error,Button previous,Button next,Button apply,CancellationTokenSource cancel)
            {
                _view=view;_review=review;_closer=closer;_list=list;_label=label;_error=error;_previous=previous;_next=next;_apply=apply;_cancel=cancel;
                previous.Click+=PreviousClicked;next.Click+=NextClicked;apply.Click+=ApplyClicked;
            }
            /// <summary>
            /// Set from outside when the dialog closes; after that, Update and completed loads
            /// leave the controls untouched.
            /// </summary>
            public bool Closed{get;set;}
            public bool Approved{get;private set;}
            /// <summary>
            /// The most recent page load started by Previous or Next, kept so other code can await
            /// it.
            /// </summary>
            public Task? Load{get;private set;}
            public void Update()
            {
                if(Closed||_view._disposed)return;
                _previous.IsEnabled=!_loading&&_offset>0;
                _next.IsEnabled=!_loading&&_offset+_list.ItemCount<_review.Selection.NodeIds.Length;
                _apply.IsEnabled=!_loading&&_pageAvailable&&_review.Selection.NodeIds.Length!=0&&_view.Model.CanApplyIndexedDeferredSelection(_review)&&_view._window.CanAddSession;
                // Help text uses this priority: the admission refusal, then an unavailable review,
                // then the normal description.
                AutomationProperties.SetHelpText(_apply,!_view._window.CanAddSession?_view._window._admissionPool.Refusal:!_view.Model.CanApplyIndexedDeferredSelection(_review)?"This review was canceled, replaced, or its runtime result is unavailable. No marks were changed.":"Open exactly this captured set as marks in a new tab. No files are changed.");
            }
            public void PostUpdate()=>Dispatcher.UIThread.Post(Update);
            private async void PreviousClicked(object? sender,RoutedEventArgs args)
            {
                if(_loading||_offset<=0)return;
                Load=LoadAsync(Math.Max(0,_offset-128));
                await Load;
            }
            private async void NextClicked(object? sender,RoutedEventArgs args)
            {
                if(_loading||_offset+128>=_review.Selection.NodeIds.Length)return;
                Load=LoadAsync(_offset+128);
                await Load;
            }
            private void ApplyClicked(object? sender,RoutedEventArgs args)
            {
                // Repeats every condition from Update, because the button state may be stale when
                // the click arrives; on refusal it only refreshes the buttons.
                if(!_loading&&_pageAvailable&&_review.Selection.NodeIds.Length!=0&&_view.Model.CanApplyIndexedDeferredSelection(_review)&&_view._window.CanAddSession)
                {
                    Approved=true;_closer.Close(true);return;
                }
                Update();
            }
            public async Task LoadAsync(int start)
            {
                // Clearing _pageAvailable first keeps Apply disabled for the whole load and after
                // a failed one.
                _loading=true;_pageAvailable=false;_error.Text="";Update();
                try
                {
                    var rows=new List<string>();var ids=_review.Selection.NodeIds;
                    // Rows are read one at a time, each awaiting its own ancestry walk.
                    for(int i=start;i<Math.Min(ids.Length,start+128);i++)rows.Add(await RowAsync(ids[i]));
                    _cancel.Token.ThrowIfCancellationRequested();
                    // A dialog closed or a view disposed during the read gets no UI changes; the
                    // offset and list stay as they were.
                    if(Closed||_view._disposed)return;
                    // The offset changes only after a whole page succeeds, so a failed load keeps
                    // the previous page position.
                    _offset=start;_list.ItemsSource=rows;_pageAvailable=true;
                    _label.Text=ids.Length==0?"No matching file paths in this captured result.":$"Captured matches {_offset+1:N0}–{_offset+rows.Count:N0} of {ids.Length:N0}.";
                }
                catch(OperationCanceledException) when(_cancel.IsCancellationRequested){}
                catch(Exception ex) when(IndexedExpectedError(ex))
                {
                    // A close-unconfirmed failure is reported to the window even when this dialog
                    // has already closed.
                    if(AnalysisCloseUnconfirmedException.IsPresent(ex))_view._window.RecordIndexedCloseFailure(ex);
                    if(!Closed&&!_view._disposed)_error.Text="Captured page unavailable: "+AnalysisNames.Display(ex.Message,400,false)+" No marks were changed.";
                }
                finally{_loading=false;Update();}
            }
            private async Task<string> RowAsync(ulong id)
            {
                var path=await _review.Dataset.ReadPathAsync(id,_cancel.Token);
                var node=path;var parts=new Stack<string>();int depth=0;int characters=0;
                while(node.ParentId!=0)
                {
                    if(++depth>256)throw new InvalidDataException("Invalid captured review ancestry.");
                    var part=AnalysisNames.DisplayName(node,256);
                    if(characters+part.Length>500){parts.Push("…");break;}
                    parts.Push(part);characters+=part.Length+1;
                    node=await _review.Dataset.ReadPathAsync(node.ParentId,_cancel.Token);
                }
                // First throws when no descriptor root has the path's RootId.
                var root=_review.Dataset.Descriptor.Roots.First(r=>r.Id==path.RootId);
                // The row order differs from the non-indexed review: name, root label cut to 120,
                // then location cut to 512.
                return AnalysisNames.DisplayName(path,256)+" · "+AnalysisNames.Display(root.Label,120,false)+" · "+AnalysisNames.Display(string.Join('/',parts),512,false);
            }
        }
        #endregion
        #region Marked and ignored-entry review
        private ImmutableHashSet<ulong> MarkedEntryIds(bool basket)=>basket?Model.Selection.Basket:Model.Selection.Marks;
        /// <summary>
        /// Items missing from the tree show "Missing observation". The suffix marks ids no longer
        /// in the current set; for example, id 42 taken out of the basket ends with "· entry 42 ·
        /// removed from basket".
        /// </summary>
        private MarkedEntry MarkedEntryFor(AnalysisTree tree,bool basket,ulong id)
            =>new(id,AnalysisNames.Display(ImmutableDictionary.GetValueOrDefault(tree.Items,AnalysisTree.Key(id))?.Name??"Missing observation",256,false)+" · entry "+id.ToString()+(MarkedEntryIds(basket).Contains(id)?"":basket?" · removed from basket":" · no longer marked"));
        private static string MarkedEntryDetails(AnalysisTree tree,ulong id)
        {
            // Searches the snapshot's nodes linearly by id; an absent node gets a message saying
            // only the reference can be removed.
            var node=tree.Snapshot.Nodes.FirstOrDefault(n=>n.Id==id);
            if(node is null)return "This entry is absent from the captured revision. Its reference can be removed here.";
            return $"Captured entry {id} · {DiskSpaceViewModel.KindLabel(node.Kind)} · location {AnalysisNames.Display(node.RootId,64,false)}\n"+AnalysisNames.DisplayName(node,512)+"\nMetadata: "+DiskSpaceViewModel.MetadataLabel(node.MetadataState)+" · "+(node.IncludedByPolicy?"included by scan policy":"excluded by scan policy")+$"\nObservation revision {tree.Snapshot.Identity.Revision:N0}. This reference does not authorize filesystem actions.";
        }
        #endregion
    }
}
