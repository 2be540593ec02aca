/*
 * Drives a two-step Windows access-rule editor in the terminal session. A form binds the target
 * NTFS object and either takes a SID plus a rights preset or lets the user pick an existing
 * removable rule; a review page follows, where only Y submits the change as a job. Binding and
 * preparation run on the device's I/O queue and post their results back through _owner. There a
 * generation number and a page check discard any result that arrives after the form was closed or
 * reopened. While work is in flight, _windowsGrantBusy is set and form keys other than Escape are
 * ignored; CloseWindowsAccessGrant cancels, disposes and clears all of this state.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using LanteZo.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Listing;
using LanteZo.Core.Permissions;
using LanteZo.Core.Records;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using LanteZo.Platform.Windows.Permissions;

namespace LanteZo.Terminal;

sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Binds the object off the UI thread, then hands the review to the UI thread; whichever branch
    /// does not keep the review disposes it, and the token is disposed on every path.
    /// </summary>
    async Task CaptureWindowsGrantAsync(ItemRef source,FileDetailsSnapshot properties,string path,
        int generation,CancellationTokenSource stop)
    {
        WindowsAccessGrantReview captured=null;string problem=null;
        // Runs under the device's owned queue at foreground priority. Cancellation is quiet only
        // when this operation's own token fired; any other cancellation falls to the general catch
        // and becomes the problem text.
        try{captured=await _io.RunOwned(PathUtil.GetDeviceKey(path),IoPriority.Foreground,
            _=>WindowsAccessGrantReview.Capture(source,properties,_),stop.Token).ConfigureAwait(false);}
        catch(OperationCanceledException) when(stop.IsCancellationRequested){}
        catch(Exception e) when(e is not OutOfMemoryException) {problem=e.Message;}
        var review=captured;
        // When TryPost returns false the callback will not run, so the review and token are
        // disposed here; the second delegate likewise only disposes them.
        if(!_owner.TryPost(()=>{
            // A stale result is discarded and its review disposed, because nothing else holds it:
            // the session is disposed, the form page is no longer live, or Close bumped the
            // generation.
            if(_disposed||!IsLive(Page.PermissionGrantForm)||generation!=_windowsGrantGeneration){review?.Dispose();stop.Dispose();return;}
            _windowsGrant=review;
            // Precedence is the exception message, then the review's own refusal, then a fixed
            // bind message when no review came back; with captured and problem both null, that
            // fixed message is shown.
            _windowsGrantProblem=problem??review?.Refusal??(review==null?"The original NTFS object could not be bound.":null);
            _windowsGrantBusy=false;
            // In removal mode, list the rules the binding just read.
            if(_windowsGrantRemoving&&review!=null&&review.Refusal==null) ListWindowsRemovalRules(review);
            // Clears the stored token only if it is still this operation's, since a newer
            // operation may have replaced it.
            if(ReferenceEquals(_windowsGrantStop,stop))_windowsGrantStop=null;
            stop.Dispose();
            Changed?.Invoke();
        },()=>{review?.Dispose();stop.Dispose();})) {review?.Dispose();stop.Dispose();}
    }

    // Adopt a binding's descriptor as a reviewed list.
    void ListWindowsRemovalRules(WindowsAccessGrantReview review)
    {
        var before=review.BeforeDacl;
        // Listing needs a present descriptor and a digest; otherwise only the problem is set and
        // any earlier _windowsRemovalList stays as it was.
        if(before==null||before.Form!=WindowsDaclForm.Present||review.DaclDigest==null)
        {
            _windowsGrantProblem="The access rules of this object could not be listed; nothing can be chosen here.";
            return;
        }
        var digest=review.DaclDigest;
        // True only when an earlier read digest exists and differs by ordinal comparison; with no
        // earlier read it is false.
        var changed=_windowsRemovalReadDigest is string previous&&!string.Equals(previous,digest,StringComparison.Ordinal);
        // The folder flag and link count come from the binding; a missing binding counts as a file
        // with no link count.
        _windowsRemovalList=new WindowsRemovalList(before,review.Snapshot.Binding?.Identity.Kind==PermissionObjectKind.Directory,
            review.Snapshot.Binding?.LinkCount,digest,changed);
        // Removable rules' principals go first, then every rule's, so removable ones appear twice;
        // entries whose principal is not a Principal are dropped by OfType.
        RequestWindowsNames(review.Snapshot.Subject.Authority,before.Entries.Where(WindowsAccessGrantReview.IsRemovable)
            .Concat(before.Entries).Select(entry=>entry.Principal).OfType<Principal>());
    }

    // Keys here only edit the form; Escape closes it with no ACL call of any kind.
    void WindowsGrantFormKey(KeyChord key,string text)
    {
        // Escape is checked before the busy and capture gates, so it works even while binding or
        // preparing.
        if(key==new KeyChord("Escape",KeyMods.None)){CloseWindowsAccessGrant();return;}
        // While busy, or without a captured and unrefused binding, every other key is ignored.
        if(_windowsGrantBusy||_windowsGrant==null||_windowsGrant.Refusal!=null||!_windowsGrant.IsCaptured) return;
        // Removal never retypes a SID: existing rules are listed by number, and the review
        // names the chosen one before anything changes.
        if(_windowsGrantRemoving&&key.Mods==KeyMods.None) {switch(key.Key){
            case "Up":ChooseWindowsRule(-1);return;
            case "Down":ChooseWindowsRule(1);return;
            // Manual paging stops the list snapping back to the chosen rule until the choice
            // changes; the step is one row less than the detail area, at least 1.
            case "PageDown":_windowsRemovalFollows=false;_detailOffset+=Math.Max(1,_detailRows-1);return;
            case "PageUp":_windowsRemovalFollows=false;_detailOffset=Math.Max(0,_detailOffset-Math.Max(1,_detailRows-1));return;
        }}
        // An accepted key that changes the grant's intent clears its now-stale refusal.
        if(!_windowsGrantRemoving&&key==new KeyChord("Tab",KeyMods.None))
        {_windowsGrantPreset=(WindowsGrantPreset)(((int)_windowsGrantPreset+1)%4);_windowsGrantProblem=null;}
        else if(!_windowsGrantRemoving&&key==new KeyChord("Tab",KeyMods.Shift))
        {_windowsGrantPreset=(WindowsGrantPreset)(((int)_windowsGrantPreset+3)%4);_windowsGrantProblem=null;}
        else if(key==new KeyChord("Enter",KeyMods.None)) {PrepareWindowsGrant();return;}
        else if(Edit(key,text)) _windowsGrantProblem=null;
    }

    // +1/-1 walks the removable rules in their display order; the first press picks one.
    void ChooseWindowsRule(int step)
    {
        // With no list (not yet bound, or listing failed) there is nothing to choose.
        if(_windowsRemovalList is not {} list) return;
        // Candidates are the 1-based numbers of removable entries, in descriptor order.
        var candidates=Enumerable.Range(1,list.Rules.Entries.Length)
            .Where(number=>WindowsAccessGrantReview.IsRemovable(list.Rules.Entries[number-1])).ToArray();
        if(candidates.Length==0) return;
        var current=ChosenWindowsRule();
        // With no valid current choice either direction picks the first candidate; otherwise it
        // moves to the nearest candidate past the current number and stays at the end when none
        // exists. Example: candidates 2, 5, 7; at 7 Down stays at 7; a typed non-removable 4 with
        // Up gives 2.
        var next=current==0?candidates[0]:step>0
            ?candidates.FirstOrDefault(number=>number>current,candidates[^1])
            :candidates.LastOrDefault(number=>number<current,candidates[0]);
        // Writes the number into the input field with the same 4 the form is refilled with in
        // removal mode.
        _field.Set(RuleNumber(next),4,0,0);
        _windowsGrantProblem=null;
    }

    /// <summary>
    /// Accepts only plain digits (no sign, spaces or separators) in the range 1 to the rule count,
    /// otherwise 0. Example with 5 rules: "3" gives 3; "-1", " 3" or "6" give 0.
    /// </summary>
    int ChosenWindowsRule()
        => _windowsRemovalList is {} list&&int.TryParse(FieldText,NumberStyles.None,CultureInfo.InvariantCulture,out var chosen)
            &&chosen>=1&&chosen<=list.Rules.Entries.Length ?chosen:0;

    // SID syntax shape is checked here only for immediate feedback; the exact principal and
    // rule are checked again when the review is prepared. Removal types no SID at all.
    void PrepareWindowsGrant()
    {
        // Nothing is prepared without a bound review and a path, which keys the I/O queue.
        if(_windowsGrant is not {} review||_propertiesPath is not {} path) return;
        var input=FieldText;
        WindowsRuleChoice choice=null;
        if(_windowsGrantRemoving)
        {
            var ordinal=ChosenWindowsRule();
            if(_windowsRemovalList is not {} list||ordinal==0)
            {_windowsGrantProblem="Type the number of a rule in the list, or choose one with Up/Down.";return;}
            // A non-null reason means the chosen rule must be kept; the message then states which
            // kind of rule can be removed.
            var reason=WindowsRuleKept(list.Rules.Entries[ordinal-1]);
            if(reason!=null)
            {
                _windowsGrantProblem=$"Rule {RuleNumber(ordinal)} {reason}; only an explicit ALLOW rule for this "
                    +$"{(list.Folder?"folder":"file")} alone can be removed here.";return;
            }
            // Choose may refuse with NotSupportedException; its message becomes the problem and no
            // work starts.
            try{choice=review.Choose(ordinal);}
            catch(NotSupportedException e){_windowsGrantProblem=e.Message;return;}
        }
        else if(input.Length<5||input.Length>184||input.Contains(' ')
            ||!input.StartsWith("S-",StringComparison.OrdinalIgnoreCase))
        {_windowsGrantProblem="Enter a complete SID (S-1-…), or paste one from whoami /user.";return;}
        // The review leaves _windowsGrant while preparing, so form keys stay gated and drawing
        // shows busy; the async task owns it until it posts back.
        _windowsGrant=null;_windowsGrantBusy=true;_windowsGrantProblem=null;
        // The current generation is captured so that a later close marks this run stale.
        var generation=_windowsGrantGeneration;var stop=_windowsGrantStop=new CancellationTokenSource();
        // Not awaited; the task reports only through _owner.
        _=PrepareWindowsGrantAsync(review,input,choice,_windowsGrantPreset,path,generation,stop);
    }

    async Task PrepareWindowsGrantAsync(WindowsAccessGrantReview review,string input,WindowsRuleChoice choice,
        WindowsGrantPreset preset,string path,int generation,CancellationTokenSource stop)
    {
        string problem=null;
        // Removal prepares from the chosen rule and ignores the typed text; a grant prepares from
        // the typed SID and preset. The returned true only gives RunOwned a result.
        try{await _io.RunOwned(PathUtil.GetDeviceKey(path),IoPriority.Foreground,ct=>{
            if(choice!=null) review.PrepareRemove(choice,ct);else review.Prepare(input,preset,ct);return true;
        },stop.Token).ConfigureAwait(false);}
        catch(OperationCanceledException) when(stop.IsCancellationRequested){}
        catch(Exception e) when(e is not OutOfMemoryException) {problem=e.Message;}
        // IsPrepared is read before posting and carried into the callback.
        var prepared=review.IsPrepared;
        if(!_owner.TryPost(()=>{
            // A stale result disposes the review here, since Close could not reach it while it was
            // out of _windowsGrant.
            if(_disposed||!IsLive(Page.PermissionGrantForm)||generation!=_windowsGrantGeneration)
            {review.Dispose();stop.Dispose();return;}
            _windowsGrant=review;_windowsGrantBusy=false;_windowsGrantProblem=problem;
            // Only a prepared review moves from the form to the review page, starting at its top;
            // otherwise the form stays with the problem shown.
            if(prepared){EntryOf(Page.PermissionGrantForm).DetailOffset=0;Become(Page.PermissionGrantForm,Page.PermissionGrantReview);}
            if(ReferenceEquals(_windowsGrantStop,stop))_windowsGrantStop=null;
            stop.Dispose();Changed?.Invoke();
        },()=>{review.Dispose();stop.Dispose();})) {review.Dispose();stop.Dispose();}
    }

    // Only an exact prepared review admits. Exact "Y" is a conscious positive; Escape
    // returns to the form.
    void WindowsGrantReviewKey(KeyChord key)
    {
        // Any modifier makes the key do nothing, so Shift+Y does not submit.
        if(key.Mods!=KeyMods.None) return;
        if(key.Key=="Escape"){ReturnToWindowsGrantForm();return;}
        switch(key.Key)
        {
            // One page is the screen height less six rows, at least 1.
            case "PageDown":_detailOffset+=Math.Max(1,_height-6);return;
            case "PageUp":_detailOffset=Math.Max(0,_detailOffset-Math.Max(1,_height-6));return;
            case "Down":_detailOffset++;return;
            case "Up":_detailOffset=Math.Max(0,_detailOffset-1);return;
        }
        // Y is ignored unless the session accepts input and the review is prepared.
        if(key.Key!="Y"||!CanAccept||_windowsGrant is not {IsPrepared:true}) return;
        var review=_windowsGrant;
        // The closing check and the submit run under the same _admission lock.
        lock(_admission) {
            if(_exitWhenIdle||_foregroundLost) {
                _windowsGrantProblem="The session is closing; no ACL change was submitted.";
                return;
            }
            try {
                // Once Submit hands the change to _jobs, the inspection closes and the panels show
                // the job's short id.
                var job=review.Submit(_jobs);
                CloseWindowsPermissionInspection();
                _page=Page.Panels;
                _status=job.ShortId+" access rule "+(review.IsRemoval?"removal":"grant")
                    +" accepted; F12 shows its journaled outcome.";
            } catch(Exception e) when(e is IOException or UnauthorizedAccessException or InvalidOperationException) {
                // Only I/O, access and invalid-operation failures are caught here; they also close
                // the inspection and report the reason, while other exceptions propagate.
                CloseWindowsPermissionInspection();
                _page=Page.Panels;
                _status="Access rule was not admitted: "+e.Message;
            }
        }
    }

    void ReturnToWindowsGrantForm()
    {
        // Reopening resets the form, so the typed text, preset and mode are saved first.
        var typed=FieldText;var preset=_windowsGrantPreset;var removing=_windowsGrantRemoving;
        OpenWindowsAccessGrant(removing);
        // If reopening did not land on the form page, the whole grant flow is closed instead.
        if(VisiblePage!=Page.PermissionGrantForm) {CloseWindowsAccessGrant();return;}
        // Reopening the form restored its defaults; put the user's choices back.
        _windowsGrantPreset=preset;_field.Set(typed,removing?4:184,0,0);
    }

    void CloseWindowsAccessGrant()
    {
        // Bumping the generation first makes every pending posted result stale, so an in-flight
        // capture or prepare disposes its own review and token when it lands.
        _windowsGrantGeneration++;CancelWork(_windowsGrantStop);_windowsGrantStop=null;
        _windowsGrant?.Dispose();_windowsGrant=null;_windowsGrantBusy=false;_windowsGrantProblem=null;
        _windowsGrantRemoving=false;_windowsRemovalList=null;_windowsRemovalReadDigest=null;
        _windowsRemovalReadRules=0;_windowsRemovalShown=0;_windowsRemovalFollows=false;
        // Leaves either grant page for the permission inspection page.
        Become(page=>page is Page.PermissionGrantForm or Page.PermissionGrantReview,Page.PermissionInspect);
    }

    // Shared by grant and removal entry; in removal mode the preset rows become an ordered
    // rule list with no Tab and no typed SID.
    void DrawWindowsGrantForm(TerminalFrame frame)
    {
        if(_windowsGrantRemoving) {DrawWindowsRemovalForm(frame);return;}
        frame.Put(0,0,"=^.^=  NTFS / ADD ACCESS RULE",true,tone:FrameTone.Accent);
        // The path is cut to its tail to fit the width left after ModeCells, at least 10 cells.
        frame.Put(1,0,"ORIGINAL  "+TerminalText.TailCell(TerminalText.PathEvidence(_propertiesPath??""),Math.Max(10,_width-ModeCells)),tone:FrameTone.Target);
        frame.PutRule(2,0,Math.Max(1,_width-1));
        // Here captured means the bound object is a folder; it stays false until binding
        // completes.
        var captured=false;
        if(_windowsGrant is {} grant)
        {
            captured=grant.Snapshot.Binding?.Identity.Kind==PermissionObjectKind.Directory;
            frame.Put(4,0,$"Bound NTFS {(captured?"folder":"file")}  ·  {Many(grant.BeforeRuleCount,"existing access rule")}");
            if(grant.Snapshot.Binding?.LinkCount is {} links&&links>1)
                frame.Put(5,0,FitKeys(_width,$"This file has {UiCount(links)} hard links; the rule affects every name for this object.",
                    $"This file has {UiCount(links)} hard links; the rule covers every name."),tone:FrameTone.Warning);
        } else frame.Put(4,0,"Binding the original file ID and discretionary descriptor…",tone:FrameTone.Muted);
        frame.Put(7,0,"RIGHTS  Tab / Shift+Tab chooses one",tone:FrameTone.Accent);
        // Four rows, matching the modulo-4 cycling of Tab and Shift+Tab in WindowsGrantFormKey.
        for(var index=0;index<4;index++) {
            var preset=(WindowsGrantPreset)index;
            frame.Put(8+index,0,(preset==_windowsGrantPreset?"  > ":"    ")+WindowsGrantLabel(preset),
                tone:preset==_windowsGrantPreset?FrameTone.Accent:FrameTone.Muted);
        }
        // The drawing is shown only at 22 rows or more; FullTime, HashLabelWidth and HelpKeyColumn
        // serve as row numbers here.
        if(_height>=22)
        {
            frame.Put(FullTime,0,"   /\\_/\\",tone:FrameTone.Accent);
            frame.Put(HashLabelWidth,0,captured?"  ( o.o )  One folder. One rule. No children.":"  ( o.o )  One file. One rule. One review.",tone:FrameTone.Muted);
            frame.Put(HelpKeyColumn,0,"   > ^ <   F12 keeps the native outcome.",tone:FrameTone.Muted);
        }
        if(_windowsGrantProblem is {} problem) frame.Put(_height-6,0,TerminalText.Evidence(problem),limit:_width,tone:FrameTone.Warning);
        // The input field appears only when idle with a captured, unrefused binding; otherwise a
        // busy or unavailable notice takes its row.
        if(_windowsGrantBusy||_windowsGrant is not {Refusal:null,IsCaptured:true}) frame.Put(_height-5,0,
            _windowsGrantBusy?"Checking the original binding…":"Editing unavailable on this object; Esc returns to its ACL.",
            tone:_windowsGrantBusy?FrameTone.Muted:FrameTone.Warning);
        else PutField(frame,_height-5,"Account SID > ",FrameTone.Target);
        frame.Put(_height-3,0,FitKeys(_width,"Default SID is this account; typing or paste replaces the selected SID.",
            "Default SID: this account; typing or paste replaces it."),limit:_width,tone:FrameTone.Muted);
        frame.Put(_height-2,0,FitKeys(_width,"One explicit non-inheriting ALLOW rule; no write before review and Y.",
            "One explicit non-inheriting ALLOW rule; only Y writes."),limit:_width,tone:FrameTone.Muted);
        frame.Put(_height-1,0,FitKeys(_width,"Tab Rights   Enter Review exact rule   Esc Back to ACL",
            "Tab Rights  Enter Review  Esc ACL"),tone:FrameTone.Accent);
    }

    // The rules on this object right now, numbered by their place in the ordered descriptor;
    // only removable ones can be chosen.
    void DrawWindowsRemovalForm(TerminalFrame frame)
    {
        frame.Put(0,0,"=^.^=  NTFS / REMOVE ACCESS RULE",true,tone:FrameTone.Accent);
        frame.Put(1,0,"ORIGINAL  "+TerminalText.TailCell(TerminalText.PathEvidence(_propertiesPath??""),Math.Max(10,_width-ModeCells)),tone:FrameTone.Target);
        frame.PutRule(2,0,Math.Max(1,_width-1));
        // start is the next free row; each optional line advances it, so the rule list begins
        // below whatever lines were shown.
        var start=3;
        if(_windowsRemovalList is {} list)
        {
            var folder=list.Folder?"folder":"file";
            var removable=list.Rules.Entries.Count(WindowsAccessGrantReview.IsRemovable);
            frame.Put(start++,0,$"Bound NTFS {folder}  ·  {Many(list.Rules.Entries.Length,"access rule")}  ·  {UiCount(removable)} removable here",limit:_width);
            if(list.Links is {} links&&links>1)
                frame.Put(start++,0,FitKeys(_width,"This file has "+UiCount(links)+" hard links; the removal affects every name for this object.",
                    "This file has "+UiCount(links)+" hard links; the removal covers every name."),limit:_width,tone:FrameTone.Warning);
            // Changed compares with the digest the permissions page read; _windowsRemovalReadRules
            // is that earlier rule count.
            if(list.Changed)
                frame.Put(start++,0,FitKeys(_width,"Changed since the permissions page read it ("+Many(_windowsRemovalReadRules,"rule")+" then); this list is current.",
                    "Changed since the permissions page read it; this list is current.","Changed since it was read; this list is current."),limit:_width,tone:FrameTone.Warning);
            // The list ends at _height-6, leaving the bottom rows for the problem, the field and
            // the hints.
            DrawWindowsRuleList(frame,list,start,_height-6);
        }
        else if(_windowsGrantBusy)
            frame.Put(start,0,"Binding the original file ID and discretionary descriptor…",tone:FrameTone.Muted);
        if(_windowsGrantProblem is {} problem) frame.Put(_height-6,0,TerminalText.Evidence(problem),limit:_width,tone:FrameTone.Warning);
        // While busy, having no list yet means binding is under way; an existing list means the
        // chosen rule is being prepared for review.
        if(_windowsGrantBusy||_windowsGrant is not {Refusal:null,IsCaptured:true}) frame.Put(_height-5,0,
            _windowsGrantBusy?(_windowsRemovalList==null?"Checking the original binding…":"Binding rule "
                +RuleNumber(ChosenWindowsRule())+" to the original object for review…"):"Editing unavailable on this object; Esc returns to its ACL.",
            limit:_width,tone:_windowsGrantBusy?FrameTone.Muted:FrameTone.Warning);
        else PutField(frame,_height-5,"Rule number > ",FrameTone.Target);
        frame.Put(_height-3,0,FitKeys(_width,
            "Type a rule's number or choose one with Up/Down; its review names it before anything changes.",
            "Type a number or choose with Up/Down; the review names it first.",
            "Number or Up/Down; the review names it first."),limit:_width,tone:FrameTone.Muted);
        frame.Put(_height-2,0,FitKeys(_width,"Only one explicit non-inheriting ALLOW rule; no write before review and Y.",
            "One explicit non-inheriting ALLOW rule; only Y removes it."),limit:_width,tone:FrameTone.Muted);
        frame.Put(_height-1,0,FitKeys(_width,
            "Up/Down Choose   Enter Review   PgUp/PgDn Scroll   Esc Back to ACL",
            "Up/Down Choose  Enter Review  PgUp/PgDn  Esc ACL","Up/Dn Choose  Enter Review  Esc ACL"),tone:FrameTone.Accent);
    }

    // One head line and one rights line per rule. While following, the chosen rule stays in
    // view; PgUp/PgDn scrolls away from it until the choice changes again.
    void DrawWindowsRuleList(TerminalFrame frame,WindowsRemovalList list,int start,int end)
    {
        // A result of 0 means no highlight and no following.
        var chosen=ChosenWindowsRule();
        // Offsets count wrapped physical lines, like the review's detail panel.
        List<(string Text,FrameTone Foreground)> paragraphs=new(2*list.Rules.Entries.Length);
        // Stays -1 when no listed rule is chosen, which turns following off below.
        int headParagraph=-1;
        for(var index=0;index<list.Rules.Entries.Length;index++)
        {
            var ace=list.Rules.Entries[index];
            var removable=WindowsAccessGrantReview.IsRemovable(ace);
            var highlighted=index+1==chosen;
            // Recorded before the add, so it indexes the chosen rule's head line; its rights line
            // is at the next index.
            if(highlighted)headParagraph=paragraphs.Count;
            paragraphs.Add(((highlighted?"> ":"  ")+WindowsRuleHead(ace,index+1)+(removable?"":"  ·  not removable here"),
                highlighted?FrameTone.Accent:removable?FrameTone.Default:FrameTone.Muted));
            paragraphs.Add(("      "+WindowsRuleRights(ace,list.Folder,true)+"  ·  "+WindowsRuleInheritance(ace.Flags,list.Folder,false),
                highlighted?FrameTone.Accent:FrameTone.Muted));
        }
        // The choice may change by typing too: whenever it differs from what the list last
        // showed, following resumes.
        if(chosen!=_windowsRemovalShown) {_windowsRemovalShown=chosen;_windowsRemovalFollows=true;}
        if(_windowsRemovalFollows&&headParagraph>=0)
        {
            var wrap=Math.Max(1,_width-1);
            // headTop counts wrapped lines above the chosen head; headBottom is the last wrapped
            // line of its head-and-rights pair.
            var headTop=paragraphs.Take(headParagraph).Sum(paragraph=>TerminalText.WordWrap(paragraph.Text,wrap).Count());
            var headBottom=headTop+paragraphs.Skip(headParagraph).Take(2).Sum(paragraph=>TerminalText.WordWrap(paragraph.Text,wrap).Count())-1;
            var visible=Math.Max(1,end-start);
            if(headTop<_detailOffset) _detailOffset=headTop;
            else if(headBottom>=_detailOffset+visible) _detailOffset=Math.Min(headTop,headBottom-visible+1);
        }
        DrawDetails(frame,paragraphs,start,end);
    }
}
