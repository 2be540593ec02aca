/*
 * Drives the review screens for changing server items (create folder, rename, permanent delete)
 * and for copying or moving between local and server folders. A mutation review keeps its typed
 * name or confirmation word in the shared field. It re-checks that text on every draw, and again
 * under the admission lock on submit, before handing a JobRequest to the job queue. A transfer
 * review first requires both panels to hold settled, complete listings, and may wait for local
 * path checks. It then builds a RemoteTransferReview and starts asynchronous preparation with a
 * fresh revision number and cancellation source. Closing either screen cancels its background work
 * before clearing the state.
 */
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Remote.Sftp;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
	/// <summary>
	/// Returns null when the typed text is acceptable, otherwise the message to show. Delete needs
	/// only the exact confirmation word. Other kinds check, in order, control characters, server
	/// name rules, an unchanged rename and a clash with an existing name in the active listing, so
	/// the first failing check supplies the message.
	/// </summary>
	private string? RemoteMutationNameProblem(RemoteMutationReview review)
	{
		if(review.Kind==RemoteMutationKind.Delete)return Typed(FieldText,PermanentConfirmation)?null:TypeWordRefusal(PermanentConfirmation,"remove it from the server permanently");
		var naming=TerminalText.ControlNameProblem(FieldText);if(naming!=null)return naming;
		var serverName=RemotePath.ProblemWithName(FieldText);if(serverName!=null)return serverName;
		// A rename compares against the first source only, so typing the current name back is
		// refused rather than submitted as a no-op job.
		if(review.Kind==RemoteMutationKind.Rename&&FieldText==review.Sources[0].Name)return "Enter a different name, or Esc to keep the current one.";
		// FindStoreIndex gives a negative index when no item in the active listing has that name.
		return Active.FindStoreIndex(FieldText)>=0?"An item with that name is already in this server folder.":null;
	}
	/// <summary>
	/// F3 opens the full-name list only for a delete review; each line adds a trailing slash for
	/// folders and the counted descendants. Any other key goes to the field editor, and a stored
	/// problem is cleared when Edit returns true, so stale submit errors disappear as the user
	/// types.
	/// </summary>
	private void RemoteMutationKey(KeyChord key,string text)
	{
		if(key==new KeyChord("Escape",KeyMods.None))CloseRemoteMutation();else if(key==new KeyChord("Enter",KeyMods.None))SubmitRemoteMutation();
		else if(key==new KeyChord("F3",KeyMods.None)&&_remoteMutation is{Kind:RemoteMutationKind.Delete} del)OpenFullNames("DELETE FROM SERVER PERMANENTLY",
			del.Sources.Select((source,index)=>FullNameLine(source.Name,false,_remoteTwins.Contains(source.Name),_remoteLookAlikes.GetValueOrDefault(source.Name))+
				(source.IsContainer?"/":"")+RemoteDescendantText(index)));
		else if(Edit(key,text))_remoteMutationProblem=null;
	}
	private void SubmitRemoteMutation()
	{
		// The size gate is checked before taking the lock; a blocked approval only sets a flag and
		// leaves the review open.
		if(!CanAccept){_sizeBlockedApproval=true;return;}
		lock(_admission)
		{
			var review=_remoteMutation;if(review==null)return;
			// Re-checked inside the lock because the listing or selection may have changed between
			// drawing the screen and pressing Enter.
			if(!RemoteMutationCurrent(review)){_remoteMutationProblem="The server listing or selection changed. Esc, refresh and review it again.";return;}
			var refusal=LocationRefusal(review.Location);var naming=RemoteMutationNameProblem(review);
			if(refusal!=null||naming!=null){_remoteMutationProblem=refusal??naming;return;}
			// Destination is set only for folder creation, and NewName is null for a delete, which
			// carries only its sources.
			var request=new JobRequest{Kind=review.Kind switch{RemoteMutationKind.CreateDirectory=>JobKind.RemoteCreateDirectory,RemoteMutationKind.Rename=>JobKind.RemoteRename,_=>JobKind.RemoteDelete},Sources=review.Sources,
				Destination=review.Kind==RemoteMutationKind.CreateDirectory?review.Location:null,NewName=review.Kind==RemoteMutationKind.Delete?null:FieldText};
			// The registration callback records the listing, location and mark revision for the
			// accepted job, unless the review has no sources. The review closes only after
			// submission succeeds, so a thrown error leaves it open with its message.
			try{var job=_jobs.SubmitWithRegistration(request,accepted=>{if(review.Sources.Length==0)return;_origins.TryAdd(accepted,(review.Listing,review.Location,review.MarkRevision));review.Listing.RememberOperation(review.Sources);});CloseRemoteMutation();_status=$"{job.ShortId} accepted - F12 shows its journal and server outcome.";}
			catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException){_remoteMutationProblem=ex.Message;}
		}
	}
	private void CloseRemoteMutation()
	{
		// Descendant counting is cancelled before its results are discarded, so a late count
		// cannot repopulate the cleared state.
		CancelWork(_remoteDescendantStop);_remoteDescendantStop=null;
		_remoteDescendants=new();_remoteMutation=null;_remoteMutationProblem=null;ClosePage(Page.RemoteMutationReview,Page.Panels);_field.Set("",4096,0,0);
	}
	/// <summary>
	/// Layout: title on row 0, path on row 2, details from row 4, and the field, problem and key
	/// hints at fixed offsets from the bottom of the screen.
	/// </summary>
	private void DrawRemoteMutation(TerminalFrame frame)
	{
		var review=_remoteMutation;if(review==null)return;
		var action=review.Kind switch{RemoteMutationKind.CreateDirectory=>"CREATE SERVER FOLDER",RemoteMutationKind.Rename=>"RENAME SERVER ITEM",_=>"DELETE FROM SERVER PERMANENTLY"};
		frame.Put(0,0,"=^.^=  REMOTE / "+action,true,null,review.Kind==RemoteMutationKind.Delete?FrameTone.Danger:FrameTone.Accent);
		frame.Put(2,0,TerminalText.TailCell(TerminalText.BarePathEvidence(_remote!.Provider.GetDisplayPath(review.Location),TerminalText.PathStyle.Unix,false),_width),false,null,FrameTone.Target);
		bool sameServer=RemoteMutationCurrent(review);
		if(review.Kind==RemoteMutationKind.Delete)
		{
			var part=RemoteDescendantTotal();
			// A null total shows "counting them…" while descendant entries exist, otherwise a
			// plain full stop.
			frame.Put(4,0,$"{Many(review.Sources.Length,"selected root")}; folders include all descendants{(part==null?(_remoteDescendants.Count>0?"; counting them…":"."):": "+part+".")}",false,_width,FrameTone.Warning);
			// Rows left for names are the height minus 12; a 30-row screen lists 18, and with 25
			// roots the note reports 7 more.
			int rows=Math.Max(0,_height-12);var visible=review.Sources.Take(rows).ToArray();
			var view=ReviewRows(visible.Select((source,index)=>new ReviewItem("  ",source.Name,(source.IsContainer?"/":"")+RemoteDescendantText(index),false,_remoteLookAlikes.GetValueOrDefault(source.Name))).ToArray(),_width,_remoteTwins,out var marksMore,out var rowsMore);
			for(int i=0;i<view.Length;i++)frame.Put(6+i,0,view[i],false,_width,_remoteLookAlikes.ContainsKey(visible[i].Name)?FrameTone.Danger:FrameTone.Normal);
			// Negative when every root fits; each use below tests more>0.
			int more=review.Sources.Length-rows;
			// Note priority: look-alike marks with hidden rows, then marks alone, then unlisted
			// roots, then rows cut by width. FitKeys picks the shorter wording when the long one
			// does not fit.
			var moreNote=marksMore&&more>0?FitKeys(_width-2,$"Names marked {AlikeMark} differ beyond the visible part; {UiCount(more)} more not listed; F3 lists every name.",
				$"{AlikeMark} names differ; {UiCount(more)} more not listed; F3 lists all."):marksMore?AlikeNote:more>0?$"… and {UiCount(more)} more; F3 lists every name.":rowsMore?CutNote:null;
			if(moreNote!=null)frame.Put(_height-6,2,moreNote,false,_width-2,FrameTone.Muted);
			frame.Put(_height-5,0,FitKeys(_width,"No server Trash or Undo: the job records each removal in Operations.",
				"No server Trash or Undo; Operations records each removal."),false,null,FrameTone.Warning);PutField(frame,_height-3,TypeWordLabel(PermanentConfirmation),FrameTone.Target);
		}
		else
		{
			if(review.Kind==RemoteMutationKind.Rename)frame.Put(4,0,"Current "+TerminalText.NameEvidence(review.Sources[0].Name),false,null,FrameTone.Muted);
			frame.Put(5,0,FitKeys(_width,"New name is one literal server path component; existing names are kept.","One literal server name; existing names are kept."),false,null,FrameTone.Muted);
			PutField(frame,_height-5,"Name > ",FrameTone.Target);
			// The resolved target path is previewed only once something is typed.
			if(FieldText.Length>0)frame.Put(_height-4,0,TerminalText.TailCell("Target "+TerminalText.Evidence(_remote.Provider.GetDisplayPath(review.Location.WithPath(RemotePath.Combine(review.Location.Path,FieldText)))),_width),
				false,null,FrameTone.Target);
		}
		// A changed listing overrides everything. Otherwise a stored submit error wins over the
		// live name check.
		var problem=sameServer?(_remoteMutationProblem??RemoteMutationNameProblem(review)):"The server listing or selection changed. Esc, refresh and review it again.";
		if(problem!=null)frame.Put(_height-2,0,TerminalText.Evidence(problem),false,_width,FrameTone.Warning);
		frame.Put(_height-1,0,problem==null?"Enter Submit reviewed change   Ctrl+U Clear   Esc Cancel":"Submit unavailable   Ctrl+U Clear   Esc Cancel",false,null,FrameTone.Accent);
	}
	/// <summary>Reviews copy or confirms move only when both complete and source contents agree.</summary>
	private void OpenRemoteTransfer(JobKind kind,Location? resultOrigin=null,ItemRef[]? explicitRoots=null,int explicitVisibleRoots=0,bool pathsChecked=false)
	{
		if(kind!=JobKind.Copy&&kind!=JobKind.Move)return;
		// Each panel must have a location that is either local or owned by the connected server.
		if(_exitWhenIdle||_foregroundLost||Active.Location is not {} source||Target.Location is not {} target||
			!(source.IsFileSystem||_remote?.Owns(source)==true)||!(target.IsFileSystem||_remote?.Owns(target)==true))
		{_status="Choose an ordinary local or connected server folder in each panel.";return;}
		if(Active.State==ListingState.Loading||Active.IsRefreshing||Target.State==ListingState.Loading||Target.IsRefreshing)
		{_status="Wait for both folder listings to finish before reviewing F5.";return;}
		if(Active.State!=ListingState.Ready||Target.State!=ListingState.Ready||Active.Issues.Count!=0||Target.Issues.Count!=0)
		{_status="F5 needs two complete listings without read errors. Refresh the affected panel with Ctrl+R.";return;}
		if(Active.ViewSpecVersion!=Active.AppliedViewSpecVersion)
		{_status="Wait for the source filter or sort to settle before reviewing F5.";return;}
		if(Active.MarkedCount>4096){_status="Review at most 4,096 marked roots at once. Narrow the marks and retry.";return;}
		ItemRef[] roots;int visibleRoots;
		if(explicitRoots==null)
		{
			var captured=Active.CaptureTransferRoots();
			if(captured==null){_status="Focus or mark a file or folder to copy.";return;}
			// Release runs in finally so the captured roots are returned even if copying them
			// throws.
			try{roots=captured.Value.Roots.ToArray();}finally{captured.Value.Roots.Release();}
			visibleRoots=captured.Value.VisibleRoots;
		}
		else
		{
			roots=explicitRoots;visibleRoots=explicitVisibleRoots;
			// Explicit roots are capped at 64, and the visible count must lie between 0 and the
			// number of roots.
			if(roots.Length>64||visibleRoots<0||visibleRoots>roots.Length)
			{_status="Review at most 64 collected server references in one transfer.";return;}
		}
		if(roots.Length==0){_status="Focus or mark a file or folder to copy.";return;}
		// Moving needs both folders on the same server scheme and session.
		if(kind==JobKind.Move&&(source.IsFileSystem||target.IsFileSystem||source.Scheme!=target.Scheme||source.Session!=target.Session))
		{_status="F6 currently moves only within one connected server. Use F5 to copy between local and server folders.";return;}
		// Compares resolved server paths, so two spellings of one folder are still refused.
		if(kind==JobKind.Move&&_remote!.Provider.Resolve(source)==_remote.Provider.Resolve(target))
		{_status="Choose a different server folder in the TARGET panel before F6.";return;}
		// When either side is local, the path checks run first and then re-enter this method with
		// pathsChecked set. With two local folders, the source path is allowed before the target
		// path is checked.
		if(!pathsChecked)
		{
			if(source.IsFileSystem||target.IsFileSystem)
			{
				void Open()=>OpenRemoteTransfer(kind,resultOrigin,explicitRoots,explicitVisibleRoots,true);
				// The view snapshot is captured now so the deferred checks refer to the screen the
				// user acted on.
				var asNow=VisiblePage==Page.Panels?PanelAsNow():PageAsNow();
				WhenPathAllowed(source.IsFileSystem?source.Path:target.Path,asNow,()=>
					{if(source.IsFileSystem&&target.IsFileSystem)WhenPathAllowed(target.Path,asNow,Open);else Open();});
				return;
			}
		}
		// Any previous transfer review is closed before the new one replaces it.
		CloseRemoteTransfer();
		var review=_remoteTransfer=new(kind,Active,source,Target,target,roots,visibleRoots);review.ResultOrigin=resultOrigin;_page=Page.RemoteTransferReview;
		BeginRemoteTransferPreparation(review);
	}
	private void BeginRemoteTransferPreparation(RemoteTransferReview review)
	{
		// Incrementing the revision and cancelling the previous stop lets restarts, such as the F4
		// toggle, begin preparation afresh. A disposed source is ignored.
		int revision=++review.PreparationRevision;try{review.Stop?.Cancel();}catch(ObjectDisposedException){}review.Stop=null;
		review.LocalSources=null;review.LocalDestination=null;review.Prepared=false;review.Problem=null;review.Offset=review.InspectIndex=review.DetailOffset=0;review.Details=false;
		// A zero effective count stops here with a hint, since only hidden marks remain.
		var count=review.EffectiveCount;if(count==0){review.Problem="No visible source remains. F4 includes hidden marks.";return;}
		var selected=review.Roots[..count];var source=review.SourceLocation;var target=review.TargetLocation;
		// Every item must sit directly in the source folder. A review with a result origin on a
		// server source may also take items from elsewhere on the same scheme and session. Only
		// plain files and folders without the unsupported-name flag pass.
		if(selected.Any(item=>item.Parent!=source&&(review.ResultOrigin==null||source.IsFileSystem||item.Parent.Scheme!=source.Scheme||item.Parent.Session!=source.Session)||(item.Kind!=EntryKind.File&&item.Kind!=EntryKind.Directory)||(item.Flags&EntryFlags.UnsupportedName)!=0))
		{review.Problem="Select ordinary files and folders; a link or unsupported item is selected.";return;}
		// Within one server, refuses when the target is a selected folder or lies under one, e.g.
		// copying /a into /a/b.
		if(!source.IsFileSystem&&!target.IsFileSystem&&source.Scheme==target.Scheme&&source.Session==target.Session&&selected.Any(item=>item.IsContainer&&RemotePath.IsSameOrUnder(_remote!.Provider.Resolve(target),RemotePath.Combine(_remote.Provider.Resolve(item.Parent),item.Name))))
		{review.Problem="The target is inside a selected source folder. Choose a different destination.";return;}
		var stop=review.Stop=new CancellationTokenSource();PrepareRemoteTransferAsync(review,selected,revision,stop);
	}
	/// <summary>
	/// True only while nothing the review captured has changed: panels, locations, generations,
	/// marks, view spec, focus, readiness, errors and server ownership.
	/// </summary>
	private bool RemoteTransferCurrent(RemoteTransferReview review)=>!_disposed&&!_exitWhenIdle&&!_foregroundLost&&(object?)_remoteTransfer==review&&(object?)Active==review.Source&&(object?)Target==review.Target&&
		Active.Location==review.SourceLocation&&Target.Location==review.TargetLocation&&Active.Generation==review.SourceGeneration&&Target.Generation==review.TargetGeneration&&
		Active.MarkRevision==review.MarkRevision&&Active.ViewSpecVersion==review.SourceViewRevision&&Active.AppliedViewSpecVersion==review.SourceViewRevision&&
		(review.FocusedStore<0||Active.FocusedStoreIndex==review.FocusedStore)&&
		Active.State==ListingState.Ready&&Target.State==ListingState.Ready&&!Active.IsRefreshing&&!Target.IsRefreshing&&Active.Issues.Count==0&&Target.Issues.Count==0&&
		(review.SourceLocation.IsFileSystem||_remote?.Owns(review.SourceLocation)==true)&&(review.TargetLocation.IsFileSystem||_remote?.Owns(review.TargetLocation)==true);
	/// <summary>
	/// The replace word is demanded only for a copy with Replace into a local folder that the file
	/// layer reports as replaceable.
	/// </summary>
	private bool TransferNeedsReplaceWord(RemoteTransferReview review)=>review.Kind==JobKind.Copy&&review.Conflicts==ConflictPolicy.Replace&&review.TargetLocation.IsFileSystem&&_jobs.FileOperations.CanReplaceReviewed(review.TargetLocation.Path);
	/// <summary>
	/// Policies without a label fall back to their enum name.
	/// </summary>
	internal static string ConflictLabel(ConflictPolicy policy)=>policy switch{ConflictPolicy.Ask=>"Ask",ConflictPolicy.Skip=>"Skip",
		ConflictPolicy.Replace=>"Replace",ConflictPolicy.ReplaceIfNewer=>"Replace if newer",ConflictPolicy.KeepBothDestinationFirst=>"Keep both, rename incoming",ConflictPolicy.KeepBothIncomingFirst=>"Keep both, rename existing",_=>policy.ToString()};
	private static string VerifyLabel(VerifyMode mode)=>mode==VerifyMode.None?"Server size":"Read back bytes";
	private void RemoteTransferKey(KeyChord key,string text)
	{
		if(_remoteTransfer is not {} review)return;
		// Single typed characters and unmodified Back or Delete edit the word field only while the
		// replace word is needed. After that, any modified key is ignored.
		if(TransferNeedsReplaceWord(review)&&TerminalInput.IsTypedText(key,text)&&key.Key.Length==1){if(Edit(key,text))review.WordProblem=null;return;}
		if(TransferNeedsReplaceWord(review)&&key.Key is "Back" or "Delete"&&key.Mods==KeyMods.None){if(Edit(key,text))review.WordProblem=null;return;}
		if(key.Mods!=KeyMods.None)return;
		// Page step is the height minus FullTime, at least 1.
		int count=review.EffectiveCount;int page=Math.Max(1,_height-FullTime);
		switch(key.Key)
		{
			case "Escape":if(review.Details&&count>0){review.Details=false;review.DetailOffset=0;}else CloseRemoteTransfer();break;
			case "F3":if(count>0){review.Details=!review.Details;review.DetailOffset=0;}break;
			// F2 cycles Ask, Skip, keep both (rename incoming), Replace, then back to Ask; any
			// other policy also returns to Ask. Changing the policy clears the typed word.
			case "F2":if(review.Kind!=JobKind.Copy)break;review.Conflicts=review.Conflicts switch
			{ConflictPolicy.Ask=>ConflictPolicy.Skip,ConflictPolicy.Skip=>ConflictPolicy.KeepBothDestinationFirst,ConflictPolicy.KeepBothDestinationFirst=>ConflictPolicy.Replace,_=>ConflictPolicy.Ask};
				_field.Set("",16,0,0);review.WordProblem=null;break;
			// F4 only toggles when hidden marked roots exist, and it restarts preparation because
			// the effective root set changes.
			case "F4":if(review.Roots.Length>review.VisibleRoots){review.IncludeHidden=!review.IncludeHidden;BeginRemoteTransferPreparation(review);}break;
			case "F6":if(review.Kind==JobKind.Copy)review.Verify=review.Verify==VerifyMode.None?VerifyMode.ServerReported:VerifyMode.None;break;
			case "Up":if(review.Details)review.DetailOffset=Math.Max(0,review.DetailOffset-1);else review.InspectIndex=Math.Max(0,review.InspectIndex-1);break;
			// Outside the detail view, the inspected index is clamped to the last effective root.
			case "Down":if(count==0)break;if(review.Details)review.DetailOffset++;else review.InspectIndex=Math.Min(count-1,review.InspectIndex+1);break;
			case "Left":if(review.Details){review.InspectIndex=Math.Max(0,review.InspectIndex-1);review.DetailOffset=0;}break;
			case "Right":if(review.Details){if(count>0){review.InspectIndex=Math.Min(count-1,review.InspectIndex+1);review.DetailOffset=0;}}break;
			case "PageUp":if(review.Details)review.DetailOffset=Math.Max(0,review.DetailOffset-page);else review.InspectIndex=Math.Max(0,review.InspectIndex-page);break;
			case "PageDown":if(count==0)break;if(review.Details)review.DetailOffset+=page;else review.InspectIndex=Math.Min(count-1,review.InspectIndex+page);break;
			// F8 and Enter queue the job automatically; F9 queues it for later.
			case "F8"or"Enter":SubmitRemoteTransfer(QueueMode.Automatic);break;
			case "F9":SubmitRemoteTransfer(QueueMode.Later);break;
		}
	}
}
