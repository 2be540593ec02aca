/*
 * Draws the search results page and turns a folder-tree comparison into a synchronization plan,
 * which the user reviews, approves and submits as a job group. StartTreeCompare walks both panels'
 * file-system folders on a long-running task and reports progress through shared fields. It posts
 * the outcome back to the owner, where FinishTreeCompare drops any run whose stop source is no
 * longer current. ProposeSync rebuilds the plan and bumps Revision whenever direction or mode
 * changes. SyncReviewKey handles keys, including typed approval words. SubmitSync first checks the
 * target folder asynchronously, then calls itself again and refuses if Revision or the required
 * words changed in the meantime.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Wcwidth;
using LanteZo.Archives;
using LanteZo.Core.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.Compare;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Paints the header, a progress or end-state line, an unreadable-folder warning, and then
    /// either the skip log or the result list with its key bar. Nothing is drawn when no search
    /// exists.
    /// </summary>
    void DrawSearchResults(TerminalFrame frame)
    {
        var run=_search;
        if(run is null)return;
        var session=run.Session;
        frame.Put(0,0,$"=^.^=  FIND  {TerminalText.FieldEvidence(run.Description)}",true,tone:FrameTone.Accent);
        // Once the search is done the timer uses Ended, so it stops advancing; for example,
        // Started 1000 and Ended 4500 show 3.5 s.
        var elapsed=(run.Done?run.Ended:Environment.TickCount64)-run.Started;
        // The counters are 64-bit values written by the search thread, so they are read with
        // Interlocked to get whole values.
        var read=Interlocked.Read(in session.FilesExamined);
        var stats=$"{UiCount(session.Matches)} found  {UiCount(Interlocked.Read(in session.FoldersVisited))} folders read"
            +(run.TextSearch?$"  {UiCount(read)} files searched":"")+"  "
            +(elapsed/1000.0).ToString("0.0",CultureInfo.InvariantCulture)+" s";
        // When done, a user stop wins, then an early stop at or above 1,000,000 folders, then any
        // other early stop. While running, the current folder is tail-trimmed to the width left
        // after the stats, and never below 10 cells.
        frame.Put(1,0,(run.Done
            ?(run.Stop.IsCancellationRequested?"Stopped by C":session.StoppedEarly
                ?(Interlocked.Read(in session.FoldersVisited)>=1000000L
                    ?$"Stopped at the {UiCount(1000000L)}-folder limit"
                    :"Stopped early; L shows why")
                :"Done")
            :"Searching "+TerminalText.TailCell(TerminalText.PathEvidence(session.CurrentFolder??run.Root),
                Math.Max(10,_width-TerminalText.Width(stats)-HashLabelWidth)))+"  "+stats,
            tone:run.Done?(run.Stop.IsCancellationRequested||session.StoppedEarly?FrameTone.Warning:FrameTone.Success):FrameTone.Accent);
        // Only the first unreadable path is shown; the L hint changes depending on whether the log
        // is already open.
        var missing=session.Log.Where(entry=>entry.Kind is SearchLogKind.Inaccessible or SearchLogKind.Unreadable or SearchLogKind.ArchiveIssue).Select(entry=>entry.Path).ToList();
        if(missing.Count>0)
        {
            var problem=UiCount(missing.Count)+" not searched (unreadable)"+(run.ShowLog?
                "; L shows the results":"; L lists them")+". First: ";
            frame.Put(2,0,problem+TerminalText.TailCell(TerminalText.PathEvidence(missing[0]),
                Math.Max(8,_width-1-problem.Length)),limit:_width,tone:FrameTone.Warning);
        }
        else if(run.Done&&run.Results.IsComplete&&session.Log.All(entry=>entry.Kind!=SearchLogKind.Skipped))frame.Put(2,0,
            "Every folder under the root was read.",tone:FrameTone.Muted);
        // Three header lines sit above the list and the rest is kept for the footer, so a height
        // of 24 gives 18 rows.
        var top=3;var rows=Math.Max(1,_height-6);
        if(run.ShowLog)
        {
            var log=session.Log;
            if(log.Count==0)frame.Put(top,0,run.Done
                ?"Every folder under the root was read."
                :"Nothing skipped so far; the search is still reading.",tone:FrameTone.Muted);
            // Shows at most one screen of log entries, starting at LogTop.
            for(var index=run.LogTop;index<Math.Min(log.Count,run.LogTop+rows);index++)
                frame.Put(top+index-run.LogTop,0,TerminalText.PathEvidence(log[index].Path)+"  "+TerminalText.Evidence(log[index].Message),
                    limit:_width,tone:log[index].Kind==SearchLogKind.Unreadable?FrameTone.Warning:FrameTone.Muted);
            frame.Put(_height-1,0,"L Results  Up/Down PgUp/PgDn Scroll  Esc Back",tone:FrameTone.Accent);
            return;
        }
        if(run.Rows.Count==0)frame.Put(top,0,run.Done?"Nothing matched.":"Nothing yet.",tone:FrameTone.Muted);
        // The clamp keeps Index at 0 for an empty list and inside the list when rows are fewer
        // than before.
        run.Index=Math.Clamp(run.Index,0,Math.Max(0,run.Rows.Count-1));
        PutListPosition(frame,1,run.Index,run.Rows.Count,rows);
        // Centres the selection and keeps the last page full. With 100 rows and 18 lines, Index 50
        // starts at 41, while Index 95 gives 86, which is clamped to 82.
        var first=Math.Clamp(run.Index-rows/2,0,Math.Max(0,run.Rows.Count-rows));
        // At 80 columns or more, size and date take 30 cells; narrower screens keep only ModeCells
        // for the size.
        var wide=_width>=80;var spaceCells=wide?30:ModeCells;
        for(var index=first;index<Math.Min(run.Rows.Count,first+rows);index++)
        {
            var (item,folder)=run.Rows[index];var selected=index==run.Index;
            // A for-loop variable is shared by all iterations, so each click handler needs its own
            // copy of the row index.
            var clicked=index;
            ClickRow(top+index-first,()=>
            {
                run.Index=clicked;_searchNotice=null;
            },()=>DispatchPageKey(new("Enter")));
            // The stored path ends in the item's own name; its folder is shown from the search's root,
            // or whole when the root does not hold it (a search within results).
            var relative=Path.GetRelativePath(run.Root,folder);
            var name=ShownRelativeName(Path.GetDirectoryName(relative==".."||relative.StartsWith("../",StringComparison.Ordinal)||Path.IsPathRooted(relative)?folder:relative)??"",item.Name,false)+(item.Kind==EntryKind.Folder?"/":"");
            var size=item.Kind==EntryKind.Folder?"<DIR>":item.Size>=0?TerminalText.Bytes(item.Size):"?";
            // Modified holds UTC ticks; zero or negative shows an empty date.
            var modified=item.Modified<=0?"":new DateTime(item.Modified,DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm",CultureInfo.InvariantCulture);
            var details=wide?$"{size,12}  {modified,-16}":$"{size,10}";
            var nameCells=Math.Max(8,_width-spaceCells-3);
            frame.Put(top+index-first,0,
                (selected?"> ":"  ")+TerminalText.PadCell(TerminalText.TailCell(name,nameCells),nameCells)+" "+details,selected);
            // Unselected folder names are written again from column 2 with the folder role so they
            // take folder colouring; the selected row keeps its highlight.
            if(!selected&&item.Kind==EntryKind.Folder)frame.Put(top+index-first,2,
                TerminalText.TailCell(name,nameCells),false,nameCells,FrameTone.Default,TerminalRole.Folder);
        }
        var actions=run.Done
            ?"P Panel  Enter Go  F3 View  F5 Copy one  Ctrl+Shift+W Collect  L Gaps  F New  Esc Back"
            :"Enter Go  F3 View  F5 Copy one  Ctrl+Shift+W Collect  S Skip  C/Ctrl+C Stop  L Gaps  Esc Back";
        // If the key bar does not fit on one line, it is split over two lines using shorter
        // FitKeys versions, and the notice line moves up one.
        var oneLine=TerminalText.Width(actions)<=_width;
        var notice=_height-(oneLine?2:3);
        // A search notice takes the place of the selected row's full path.
        if(_searchNotice is not null)frame.Put(notice,0,TerminalText.Evidence(_searchNotice),
            limit:_width,tone:FrameTone.Warning);
        else if(run.Rows.Count>0)frame.Put(notice,0,
            TerminalText.TailCell(TerminalText.PathEvidence(ResultPath(run.Rows[run.Index].Item1)),_width),
            tone:FrameTone.Muted);
        if(oneLine)frame.Put(_height-1,0,actions,tone:FrameTone.Accent);
        else
        {
            frame.Put(_height-2,0,HostText(FitKeys(_width,"Enter Go  F3 View  F5 Copy one  Ctrl+Shift+W Collect",
                "Enter Go  F3 View  F5 Copy one","Enter Go  F3 View  F5 Copy")),
                limit:_width,tone:FrameTone.Accent);
            frame.Put(_height-1,0,run.Done
                ?FitKeys(_width,"P Panel  L Gaps  F New  Esc Back","P Panel  F New  Esc Back")
                :FitKeys(_width,"S Skip  C/Ctrl+C Stop  L Gaps  Esc Back","S Skip  C Stop  Esc Back"),tone:FrameTone.Accent);
        }
    }

    void DisposeSearch(){StopSearch();_search=null;}

    /// <summary>
    /// Runs only when both panels show file-system locations; otherwise it returns without changing
    /// anything.
    /// </summary>
    void StartTreeCompare(CompareCriteria criteria,TimeSpan tolerance)
    {
        var left=_panels[0].Location;
        if(!(left?.IsFileSystem is true))return;
        var right=_panels[1].Location;
        if(!(right?.IsFileSystem is true))return;
        // The new stop source marks this run; FinishTreeCompare ignores results whose source has
        // since been replaced.
        var stop=_treeCompareStop=new();
        _treeCompareFolder="";_treeCompareFolders=0;
        _nameChecks=null;
        ShowComparing();
        var files=_jobs.FileOperations;
        // A directory walk reads the disk; never on the screen's thread.
        _=Task.Factory.StartNew(
            async()=>
            {
                // Overlapping SOURCE and TARGET only record the overlap text; no walk is started.
                TreeCompareResult?result=null;string?error=null;
                string?overlap=null;
                try
                {
                    if(left.PathsOverlap(right))overlap="SOURCE and TARGET overlap and no comparison was run.\n"
                        +"Choose SOURCE and TARGET one at a time with < and >, in the order you intend;\n"
                        +"Direction D sets which of them the comparison and any copies use.";
                    else result=await files.CompareTreesAsync(left.Path,right.Path,criteria,tolerance,
                        new()
                        {
                            OnEntryReviewed=(folder,folders)=>
                            {
                                // These callbacks run on the worker thread; they write shared
                                // progress fields and raise Changed so the page redraws.
                                _treeCompareFolder=folder;_treeCompareFolders=(int)folders;Changed?.Invoke();
                            },
                            OnNameChecked=reason=>{_nameChecks=reason;Changed?.Invoke();}
                        },stop.Token);
                }
                catch(OperationCanceledException){}
                catch(Exception problem)when(problem is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    // Only these exception types become a message; a cancellation leaves both
                    // result and error null.
                    error=problem.Message;
                }
                finally
                {
                    // The page waits on this, so it must still be told when reading or naming broke
                    // (a foreground close is the one exit without one, and needs none).
                    _owner.Post(()=>FinishTreeCompare(stop,result,left,right,overlap,
                        error??(result is not null||stop.IsCancellationRequested?null
                            :"A folder could not be read; nothing was planned.")));
                }
            },CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);
    }

    void FinishTreeCompare(CancellationTokenSource stop,TreeCompareResult?result,
        Location left,Location right,string?overlap,string?error)
    {
        // Results that arrive after disposal, or from a run that has been superseded, are dropped.
        // Changed is raised even if the core step throws.
        if(_disposed||_treeCompareStop!=stop)return;
        try{FinishTreeCompareCore(stop,result,left,right,overlap,error);}
        finally{Changed?.Invoke();}
    }

    void FinishTreeCompareCore(CancellationTokenSource stop,TreeCompareResult?result,
        Location left,Location right,string?overlap,string?error)
    {
        // Clearing the marker first means no later post from this run is accepted.
        _treeCompareStop=null;
        if(error is not null)
        {
            CloseCompareForm();
            _status="Compare failed: "+error;return;
        }
        if(result is null)
        {
            CloseCompareForm();
            _status="Compare stopped; nothing was planned.";return;
        }
        // Visibility is read before the page switch. If Become fails because the comparing page
        // was closed, no plan is kept.
        var visible=VisiblePage==Page.Comparing;
        if(!Become(Page.Comparing,Page.SyncReview)){_status="Compare finished after its page was closed; nothing was planned.";return;}
        var review=_sync=new(result,left,right,overlap);
        ProposeSync(review);AskFirst(Page.SyncReview);
        if(!visible)_status="Compare finished: review the synchronization plan.";
    }

    void ProposeSync(SyncReview review)
    {
        // The target is the right side when the source is left; replacing is offered only for a
        // file-system target whose operations allow reviewed replacement.
        var target=review.SourceIsLeft?review.Right:review.Left;
        var canReplace=target.IsFileSystem&&_jobs.FileOperations.CanReplaceReviewed(target.Path);
        review.Items=LanteZo.Core.Compare.SyncPlanner.Propose(review.Comparison,review.SourceIsLeft,review.Mode,canReplace);
        // Bumping Revision makes any submit still checking against the older plan refuse.
        review.Revision++;
        review.Twins=TerminalText.NormalizationTwins(review.Items.Select(item=>item.Entry.RelativePath));
        review.Replaces=canReplace;
        // Counts differing entries that are kept because replacing is not possible; this is always
        // 0 when replacing is allowed.
        review.KeptChanged=canReplace?0:review.Items.Count(item=>item.Action==SyncAction.Keep
            &&item.Entry.Kind is TreeDiffKind.DifferentContent or TreeDiffKind.DifferentModified or TreeDiffKind.DifferentSize);
        review.Index=Math.Clamp(review.Index,0,Math.Max(0,review.Items.Count-1));
        review.Problem=null;
    }

    /// <summary>
    /// Handles keys in three modes, checked in this order: a submit whose folder check is pending,
    /// typing approval words, and plain review.
    /// </summary>
    void SyncReviewKey(KeyChord key,string?text)
    {
        var review=_sync;
        if(review is null){ClosePage(Page.SyncReview,Page.Panels);return;}
        if(review.SubmitPending!=0)
        {
            // A folder is being checked; nothing else moves the plan. Esc cancels the submit.
            if(key==new KeyChord("Escape"))
            {
                // Clearing SubmitPending makes the pending check's guard fail, so its continuation
                // never submits.
                review.SubmitPending=0;review.Problem="Nothing was submitted; the plan is as it was.";
            }
            return;
        }
        if(review.Confirming)
        {
            // A risky plan (replacing files, removing them permanently) must be approved:
            // each word must be typed before the next one is asked for.
            if(key==new KeyChord("Escape"))
            {
                review.Confirming=false;review.Problem=null;_field.Set("",16);return;
            }
            if(key==new KeyChord("Enter"))
            {
                // Each Enter checks the current word. For example, with the words
                // [PermanentConfirmation, "replace"], the first Enter checks the first word and
                // clears the field, and the second Enter checks "replace" and then submits.
                if(!Typed(FieldText,review.Word))
                {
                    review.Problem=TypeWordRefusal(review.Word,review.Word=="replace"
                        ?"replace the target's files, whose old bytes are deleted"
                        :"approve permanent removal");
                    return;
                }
                if(++review.WordIndex<review.Words.Length)
                {
                    review.Problem=null;_field.Set("",16);return;
                }
                review.Confirming=false;SubmitSync(review);return;
            }
            if(key.Mods==KeyMods.None&&key.Key is "Up" or "Down" or "PageUp" or "PageDown")
            {
                // The review scroll keys still work while typing the approval.
                var page=Math.Max(1,review.PageRows);
                // Any key other than Up, Down or PageUp falls to the last arm and moves down one
                // page.
                review.Index=Math.Clamp(review.Index+key.Key switch{"Up"=>-1,"Down"=>1,"PageUp"=>-page,_=>page},
                    0,Math.Max(0,review.Items.Count-1));
                return;
            }
            if(Edit(key,text))review.Problem=null;
            return;
        }
        var rows=review.Items.Count;var pageSize=Math.Max(1,review.PageRows);
        if(key==new KeyChord("Escape")){_sync=null;ClosePage(Page.SyncReview,Page.Panels);return;}
        // Only keys with no modifiers change the review.
        if(key.Mods!=KeyMods.None)return;// only the bare keys move the review
        var scrolls=key.Key is "Down" or "Up" or "PageDown" or "PageUp" or "Home" or "End";
        // An empty plan ignores every key; while an overlap is shown, only the scroll keys work.
        if(rows==0||(review.Overlap is not null&&!scrolls))return;
        // Enter keeps any notice because submitting may set a new one.
        if(key.Key!="Enter")review.Problem=null;// any other key clears an earlier notice
        switch(key.Key)
        {
            case "Down":review.Index++;break;
            case "Up":review.Index--;break;
            case "PageDown":review.Index+=pageSize;break;
            case "PageUp":review.Index-=pageSize;break;
            case "Home":review.Index=0;break;
            case "End":review.Index=rows-1;break;
            case "Space":
                if(rows<=0)break;
                // Only items that can be included toggle, and each toggle bumps Revision so
                // earlier approvals become stale.
                var picked=review.Items[Math.Clamp(review.Index,0,rows-1)];
                if(picked is not null&&picked.CanInclude)
                {
                    picked.Include=!picked.Include;review.Revision++;
                }
                break;
            case "D":
                // Reversing direction turns off permanent removal and proposes the plan again.
                review.SourceIsLeft=!review.SourceIsLeft;review.Permanent=false;ProposeSync(review);break;
            case "M":
                // Toggles between Mirror and Update; leaving Mirror also turns off permanent
                // removal, since only Mirror removes anything.
                review.Mode=review.Mode==SyncMode.Mirror?SyncMode.Update:SyncMode.Mirror;
                if(review.Mode!=SyncMode.Mirror)review.Permanent=false;
                ProposeSync(review);break;
            case "P":
                // Permanent removal is meaningful only when the plan can remove anything.
                if(review.Mode!=SyncMode.Mirror)break;
                review.Permanent=!review.Permanent;review.Revision++;break;
            case "Enter":
                // A plan that replaces files or removes them permanently needs its words typed first.
                var words=SyncWords(review);
                // Words are asked for only for a complete comparison with no overlap; otherwise
                // SubmitSync itself reports why nothing starts.
                if(words is{Length:>0}&&review.Overlap is null&&review.Comparison.Complete)
                {
                    review.Confirming=true;review.Words=words;review.WordIndex=0;
                    review.Problem=null;_field.Set("",16);
                }
                else SubmitSync(review);
                break;
        }
        // The final clamp corrects keys that overshoot; for example, Index 3 with PageUp over 10
        // rows gives -7, which becomes 0.
        review.Index=Math.Clamp(review.Index,0,Math.Max(0,rows-1));
    }

    /// <summary>
    /// The permanent-removal word comes before "replace", which sets the order the user types them
    /// in; the list is empty when nothing risky is included.
    /// </summary>
    static string[] SyncWords(SyncReview review)
    {
        string[] approved=PermanentRemovals(review)>0?[PermanentConfirmation]:[];
        string[] replacing=ReplacedFiles(review)>0?["replace"]:[];
        return [..approved,..replacing];
    }

    /// <summary>
    /// Counts included updates and replacements, and is 0 when the target cannot be replaced.
    /// </summary>
    static int ReplacedFiles(SyncReview review)=>!review.Replaces?0
        :review.Items.Count(item=>item.Include&&item.CanInclude
            &&item.Action is SyncAction.Update or SyncAction.Replace);

    /// <summary>
    /// Counts included target removals only in Mirror mode with Permanent on.
    /// </summary>
    static int PermanentRemovals(SyncReview review)=>!review.Permanent||review.Mode!=SyncMode.Mirror?0
        :review.Items.Count(item=>item.Action==SyncAction.RemoveTarget&&item.Include&&item.CanInclude);

    /// <summary>
    /// Captures the revision and words as they are when Enter is pressed; the final pass compares
    /// against these.
    /// </summary>
    void SubmitSync(SyncReview review)=>
        SubmitSync(review,false,review.Revision,SyncWords(review));

    /// <summary>
    /// Works in two passes. For a file-system target it first checks the target folder and then
    /// calls itself again with targetChecked set; every other target is checked inline with
    /// LocationRefusal.
    /// </summary>
    void SubmitSync(
        SyncReview review,
        bool targetChecked,
        int revision,
        string[] approved)
    {
        // Nothing starts in a window too small to review in.
        if(!CanAccept)
        {
            // A window too small to review in starts nothing and only raises this flag.
            _sizeBlockedApproval=true;
            return;
        }
        if(review.Overlap is not null)return;
        if(!review.Comparison.Complete){review.Problem="The comparison did not finish, so it cannot be synchronized; compare again.";return;}
        var target=review.SourceIsLeft?review.Right:review.Left;
        if(!targetChecked&&target.IsFileSystem)
        {
            // The target's folder is checked before anything is queued.
            var asNow=PageAsNow();
            // The generation identifies this check. The continuation runs only if the page,
            // review, pending generation and revision are all unchanged, and settled clears
            // SubmitPending only while it still belongs to this check.
            var pending=++review.SubmitGeneration;review.SubmitPending=pending;
            WhenPathAllowed(target.Path,()=>asNow()&&_sync==review
                &&review.SubmitPending==pending&&review.Revision==revision,
                ()=>SubmitSync(review,true,revision,approved),
                problem:new(()=>review.Problem,value=>review.Problem=value),
                checkingWords:"Checking TARGET's folder"+TerminalGlyphs.Ellipsis+" Esc cancels the submit.",
                settled:()=>{if(review.SubmitPending==pending)review.SubmitPending=0;});
            return;
        }
        // The plan on screen may have changed while folders were being checked; approve what is reviewed.
        if(review.Revision!=revision
            ||!approved.AsSpan().SequenceEqual(SyncWords(review)))
        {
            review.Problem="The plan changed before it was submitted; nothing was submitted. "
                +"Review it and press Enter again.";return;
        }
        if(!targetChecked)
        {
            var refusal=LocationRefusal(target);
            if(refusal is not null){review.Problem=refusal;return;}
        }
        var requests=LanteZo.Core.Compare.SyncPlanner.BuildRequests(review.Items,review.SourceIsLeft,
            target,_providers,review.Permanent).Select(BindRemovalsToComparedObjects).ToList();
        // An empty request list means every item was excluded.
        if(requests.Count==0){review.Problem="Nothing is included, so nothing would change.";return;}
        // Admission is serialized; while the session is exiting or has lost the foreground,
        // nothing is queued and no notice is set.
        lock(_admission)
        {
            if(_exitWhenIdle||_foregroundLost)return;
            try
            {
                var source=review.SourceIsLeft?review.Left:review.Right;
                var group=_jobs.SubmitSyncGroup(requests,source.Path,target.Path,
                    LanteZo.Core.Compare.SyncPlanner.Describe(review.Items));
                _status="Synchronizing: "+group.ReviewedPlan+". F12 shows the steps; C there cancels a step.";
                _sync=null;ClosePage(Page.SyncReview,Page.Panels);
            }
            catch(Exception problem)when(problem is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                review.Problem=problem.Message;
            }
        }
    }

    /// <summary>
    /// For each source that has a checked tree, records the version of the tree item at the tree's
    /// root as that source's expected object. Sources without a checked tree or without an identity
    /// are left out. Requests that are not only-as-compared, or that have no checked trees, are
    /// returned unchanged; all other fields are copied into the new request.
    /// </summary>
    static JobRequest BindRemovalsToComparedObjects(JobRequest request)
    {
        if(!request.OnlyAsCompared||request.ExpectedSourceTrees is not{} checkedTrees)return request;
        var expected=new Dictionary<ItemRef,SourcePathReview>();
        foreach(var source in request.Sources)
        {
            if(!checkedTrees.TryGetValue(source,out var tree))continue;
            var root=tree.Tree.Items.FirstOrDefault(item=>
                PathUtil.SafetyComparer.Equals(item.Path,tree.Tree.Root))?.Version;
            if(root?.Identity is not null)expected[source]=root;
        }
        return new()
        {
            Kind=request.Kind,Sources=request.Sources,Destination=request.Destination,ExpectedTargets=request.ExpectedTargets,
            Mode=request.Mode,Description=request.Description,
            OnlyAsCompared=request.OnlyAsCompared,ResolvingNames=request.ResolvingNames,
            ExpectedContents=request.ExpectedContents,ExpectedSourceTrees=request.ExpectedSourceTrees,
            ExpectedSources=expected,Options=request.Options
        };
    }
}
