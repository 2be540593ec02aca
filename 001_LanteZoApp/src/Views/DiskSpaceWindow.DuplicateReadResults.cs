/*
 * Builds two modal dialogs for duplicate analysis in the disk-space window: one shows the results
 * of primary-content reads, grouped by matching digest, and one reviews the marked candidates
 * counted in the read estimate. The review dialog shows candidates in pages, can show a
 * candidate's recorded path by walking parent ids, and can move on to preparing and capturing a
 * read plan once it has closed. Each dialog is tied to a lifetime token through a DialogCloser, so
 * cancelling that token closes the dialog.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
 internal async Task ShowDuplicateReadResultsAsync(AnalysisDuplicateReadResult result, CancellationToken lifetime)
 {
  var groups=result.Groups;
  // Collects the PathIds already listed in groups, so the second loop adds only the rows that no
  // group covers.
  var suggested=new HashSet<ulong>();
  var rows=new List<DuplicateReadDisplay>(result.Rows.Length);
  // Group numbers are shown from 1, so groups[0] is labelled "Primary match 1". The entry at index
  // 0 of each group is tagged as the proposed keeper.
  for(var group=0;group<groups.Length;group++)for(var i=0;i<groups[group].Length;i++)
  {var row=groups[group][i];suggested.Add(row.Item.Target.PathId);var role=$"Primary match {group+1:N0} · {ShortDuplicatePath(row.Item)}";if(i==0)role+=" · Proposed keeper";rows.Add(ReadDisplay(row,role));}
  // Rows outside every group are listed in PathId order. Any state other than the four in the
  // switch throws.
  foreach(var row in result.Rows.OrderBy(row=>row.Item.Target.PathId))if(!suggested.Contains(row.Item.Target.PathId))
  {
   var prefix=row.State switch{AnalysisDuplicateReadState.Read=>"Primary bytes read · no matching digest",AnalysisDuplicateReadState.Changed=>"Source changed · read refused",AnalysisDuplicateReadState.Unreadable=>"Primary contents unreadable",AnalysisDuplicateReadState.Unavailable=>"Bound read unavailable",_=>throw new ArgumentOutOfRangeException()};
   rows.Add(ReadDisplay(row,prefix+" · "+ShortDuplicatePath(row.Item)));
  }
  var list=DuplicateList("Primary-content evidence rows");
  list.ItemsSource=rows;
  var details=DuplicateDetails("Primary-content evidence details");
  // Details change only when a row is selected. Clearing the selection leaves the previous text in
  // place.
  list.SelectionChanged+=(_,_)=>{if(list.SelectedItem is DuplicateReadDisplay row)details.Text=row.Details;};
  var read=result.Rows.Count(row=>row.State==AnalysisDuplicateReadState.Read);
  // Every row that is not Read is counted as unavailable, including Changed and Unreadable rows.
  // For example, 10 rows with 7 Read show "7 files read · 3 unavailable".
  var body=new StackPanel{Spacing=8};body.Children.Add(DuplicateText($"Captured revision {result.Identity.Revision:N0} · {groups.Length:N0} {(groups.Length==1?"group":"groups")} with matching primary digests · {read:N0} files read · {result.Rows.Length-read:N0} unavailable."));
  body.Children.Add(DuplicateText("Evidence covers the primary bytes read at the shown times. Streams, forks, permissions and other metadata require separate review."));
  // Index 2 puts the keeper note after the two introductory texts and before the list. The note
  // appears only when at least one group exists.
  body.Children.Add(list);body.Children.Add(details);if(!groups.IsEmpty)body.Children.Insert(2,DuplicateText("Each group suggests its first captured entry as a keeper. Your marks and review basket still carry your own selections."));
  var closer=new DialogCloser();using var registration=lifetime.Register(()=>closer.Close());
  // If the token was already cancelled, Register ran Close at once, and this check keeps the
  // dialog from being shown.
  lifetime.ThrowIfCancellationRequested();await _dialogs.ShowCustomAsync("Primary-content results",body,[new DialogButton("Close content results",false,IsDefault:true,IsCancel:true)],closer:closer,behavior:new DialogBehavior{SizeKey="analysis.duplicate-read-results"});
 }

 internal async Task ShowDuplicateReviewAsync(AnalysisDuplicateEstimate estimate,ImmutableArray<RootBinding> roots,Func<ulong,CancellationToken,Task<AnalysisPathMetadata>> readPath,AnalysisIndexedAcquisition? runtime,AnalysisSelection marks,CancellationToken lifetime)
 {
  // Maps each root id to a label cut to 120 characters followed by the id in brackets.
  // ToDictionary throws if two roots share an id.
  var locations=roots.ToDictionary(root=>root.Id,root=>AnalysisNames.Display(root.Label,120,false)+" ["+root.Id+"]",StringComparer.Ordinal);
  // The key false sorts before true, so Excluded rows come first. OrderBy is stable, so rows keep
  // their estimate order within each part.
  var captured=estimate.Rows.OrderBy(row=>row.State!=AnalysisDuplicateCandidateState.Excluded).ToArray();
  // Counts distinct non-null RootIds as captured locations.
  var markedSummary=ReviewText($"Marked entries · {captured.Length:N0} across {captured.Where(row=>row.RootId is not null).Select(row=>row.RootId!).Distinct().Count():N0} captured locations");
  var observationSummary=ReviewText($"Observation {estimate.Identity.ObservedUtc.ToLocalTime():g} · revision {estimate.Identity.Revision:N0} · rule version 1");
  var summary=ReviewText($"Estimated primary-content reads · {estimate.KnownBytes:N0} B for {estimate.CandidateObjects:N0} distinct candidate objects.");
  var unknown=ReviewText($"{estimate.UnknownBytePaths:N0} marked file paths have unknown or changed size and are excluded from the estimate.");
  var limits=ReviewText("Only separate recorded objects with the same known size are candidates. Extra hard-link names and cloud or offline entries are excluded. Hashing would read primary file contents; streams, forks and other metadata would remain unexamined.");
  var content=new AnalysisCapabilities().For(AnalysisVerb.ExamineContent);
  // Content reads are offered only for a live observation whose runtime reports that it can review
  // them.
  var examineContent=runtime?.CanReviewContentReads==true&&estimate.Origin==AnalysisOrigin.Live;
  var access=ReviewText(estimate.Origin!=AnalysisOrigin.Live?"Saved and imported observations carry recorded metadata.":examineContent?"Review the exact eligible locations, file paths and bytes before confirming a content read.":OperatingSystem.IsWindows()?"Content reads require a current, finished live NTFS analysis.":content.Reason);
  var page=ReviewText("");AutomationProperties.SetLiveSetting(page,AutomationLiveSetting.Polite);
  var list=new ListBox{MinHeight=120,MaxHeight=280,ItemTemplate=DialogLayout.WrappingListText};ScrollViewer.SetHorizontalScrollBarVisibility(list,ScrollBarVisibility.Disabled);AutomationProperties.SetName(list,"Captured duplicate candidates and exclusions");
  var previous=new Button{Content="Previous entries"};
  var next=new Button{Content="Next entries"};
  // The paging buttons are visible only when there are more than 128 candidates.
  var pages=new WrapPanel{IsVisible=captured.Length>128,ItemSpacing=8,Children={previous,next}};
  var inspect=new Button{Content="Inspect recorded path",IsEnabled=false};
  var detail=ReviewText("");AutomationProperties.SetAutomationId(detail,"Duplicate candidate recorded path");AutomationProperties.SetLiveSetting(detail,AutomationLiveSetting.Polite);
  var body=new StackPanel{Spacing=8,Children={markedSummary,observationSummary,summary,unknown,limits,access,page,list,pages,inspect,detail}};
  // When coverage is partial, a note is inserted after the two summary lines.
  if(estimate.Coverage!=NamespaceCoverage.Complete)body.Children.Insert(2,ReviewText("Partial observations. This estimate covers captured marks only."));
  // State shared by the event handlers and local functions below. inspection holds the last
  // started path read, which is awaited after the dialog closes.
  var offset=0;DialogCloser? closer=null;Task? inspection=null;var openReadReview=false;
  // Linked so that path reads stop when either the caller's lifetime or the dialog's own close
  // cancels. It is disposed in the finally block.
  var dialogLifetime=CancellationTokenSource.CreateLinkedTokenSource(lifetime);
  try
  {
   closer=new DialogCloser();
   previous.Click+=(_,_)=>SetPage(offset-128);next.Click+=(_,_)=>SetPage(offset+128);
   // Each new selection clears any error shown on the dialog.
   list.SelectionChanged+=(_,_)=>{if(closer!=null)closer.Error=null;detail.Text=list.SelectedItem is AnalysisDuplicateCandidate row?row.RootId==null?"This captured path is outside the analysed roots.":locations[row.RootId]:"";inspect.IsEnabled=list.SelectedItem!=null;};
   inspect.Click+=(_,_)=>{if(list.SelectedItem is AnalysisDuplicateCandidate row&&runtime!=null)
   {
    if(row.RootId==null){closer!.Error="This captured path is outside the analysed roots.";return;}
    try{inspection=ShowRecordedPathAsync(row);}
    catch(Exception error){closer!.Error=error.Message;}
   }};
   // Plan review is offered only when at least two distinct candidate objects exist.
   if(examineContent&&estimate.CandidateObjects>=2)
   {
    var planReview=new Button{Content="Review content reads…"};
    // Only sets a flag and closes the dialog. The plan is prepared after ShowCustomAsync returns.
    planReview.Click+=(_,_)=>{openReadReview=true;closer!.Close();};
    body.Children.Add(planReview);
   }
   SetPage(0);
   using var registration=lifetime.Register(dialogLifetime.Cancel);
   lifetime.ThrowIfCancellationRequested();
   Exception? failed=null;
   try{await _dialogs.ShowCustomAsync("Duplicate review",body,[new DialogButton("Close review",false,IsDefault:true,IsCancel:true)],closer:closer,behavior:new DialogBehavior{SizeKey="analysis.duplicate-review"});}
   catch(Exception error){failed=error;}
   dialogLifetime.Cancel();
   if(inspection is not null)await inspection;
   if(failed is not null)System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failed).Throw();
   if(openReadReview)
   {
    // A null plan skips the capture step.
    var plan=await IndexedComparisonProgressAsync("Preparing content read review",cancellation=>runtime!.PrepareDuplicateReadPlanAsync(marks,cancellation),lifetime,"Working with captured observations. Cancel requests a stop and waits for outstanding work to finish.");
    if(plan is not null)await CaptureReviewedPrimaryReadsAsync(plan,estimate.UnknownBytePaths,lifetime);
   }
  }
  finally{dialogLifetime.Dispose();}

  // Pages of 128 candidates; each row names the entry, why it is or is not a candidate, and its
  // recorded size.
  void SetPage(int start)
  {
   // Clamps to the start of the last page. For 300 rows the last start is (299/128)*128 = 256, so
   // a request for 384 becomes 256. With no rows the offset is 0.
   offset=Math.Clamp(start,0,Math.Max(0,(captured.Length-1)/128*128));
   // A null row renders as empty text. The size is appended only when a byte count is recorded.
   list.ItemTemplate=new Avalonia.Controls.Templates.FuncDataTemplate<AnalysisDuplicateCandidate>((row,_)=>ReviewText(row is null?"":AnalysisNames.Display(row.Name,256,false)+" · "+DuplicateStateLabel(row.State)+(row.Bytes is {} bytes?" · "+DiskSpaceViewModel.Bytes(bytes):"")),false);
   list.ItemsSource=captured.Skip(offset).Take(128).ToArray();
   // For example, offset 256 with 44 items shows "Entries 257–300 of 300".
   page.Text=captured.Length==0?"No marked entries.":$"Entries {offset+1:N0}–{offset+list.ItemCount:N0} of {captured.Length:N0}";
   previous.IsEnabled=offset>0;
   next.IsEnabled=offset+128<captured.Length;
  }

  // Shows the recorded path of a candidate under its location; a failed read is shown on the dialog.
  async Task ShowRecordedPathAsync(AnalysisDuplicateCandidate row)
  {
   try
   {
    var parts=new Stack<string>();
    var path=await readPath(row.PathId,dialogLifetime.Token);
    // Walks from the candidate up through ParentId until it reaches 0, pushing each name onto a
    // stack so the join lists them root first. After 257 names it pushes "…", which then leads the
    // joined path.
    for(var depth=0;;depth++)
    {
     if(depth>256){parts.Push("…");break;}
     parts.Push(path.Name);
     if(path.ParentId==0)break;
     path=await readPath(path.ParentId,dialogLifetime.Token);
    }
    // RootId is non-null here because the Inspect handler returns early for rows outside the
    // roots.
    detail.Text=locations[row.RootId!]+"\n"+AnalysisNames.Display(string.Join('/',parts),4096);
   }
   catch(Exception error) when(IndexedExpectedError(error))
   {
    // Expected errors are shown on the dialog unless it is already closing. Other errors fault the
    // task that is awaited after the dialog closes.
    if(!dialogLifetime.IsCancellationRequested&&closer is not null)closer.Error=AnalysisNames.Display(error.Message,400,false);
   }
  }
 }
}
