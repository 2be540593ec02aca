/*
 * Runs the Registry value pages of the local terminal session: drawing the edit-value data and
 * review screens, and the create-value flow from name to data to review to job submission, plus
 * the checks that open a key rename. Each flow keeps a draft that records the listing object,
 * location and generation it started from, and its Current predicate compares these against the
 * active listing before a draw shows success and before Enter or Y moves on. Problems are kept in
 * one field per flow that is drawn on the status row. Submission runs under the admission lock and
 * repeats every check first.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using Microsoft.Win32.SafeHandles;
using LanteZo.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;
namespace LanteZo.Terminal;
internal sealed partial class LocalTerminalSession:IDisposable{
 /// <summary>
 /// Bumping the generation before cancelling makes work started under the old number no longer
 /// match the session, so a late capture result cannot fill a closed or reopened edit.
 /// </summary>
 void CloseRegistryEditValue(){_registryEditGeneration++;CancelWork(_registryEditStop);_registryEditStop=null;_registryEditValue=null;
  _registryEditPrevious=null;_registryEditDesired=null;_registryEditOldDigest=null;_registryEditOldInput=null;_registryEditNewDigest=null;
  // Closes only the two edit-value pages, falling back to the panels. It resets the shared field
  // to an empty 4096-character limit so the next user starts from a known state.
  _registryEditProblem=null;_registryEditBusy=false;_registryEditRaw=false;ClosePage(page=>page is Page.RegistryEditValueData or Page.RegistryEditValueReview,Page.Panels);_field.Set("",4096);
 }
 void DrawRegistryEditValueData(TerminalFrame frame){if(_registryEditValue is not{} draft)return;frame.Put(0,0,"=^.^=  REGISTRY / EDIT VALUE DATA",true,tone:FrameTone.Accent);
  frame.Put(1,0,"VIEW  "+TerminalText.Evidence(LanteZo.Platform.Windows.WindowsRegistryProvider.ViewLabel(draft.Parent.Session)));
  frame.Put(2,0,"PARENT  "+TerminalText.TailCell(TerminalText.PathEvidence(draft.Parent.Path),_width-9));
  var name=draft.Name.Length==0?"(Default)":draft.Name;frame.Put(3,0,"VALUE  "+TerminalText.TailCell(TerminalText.NameEvidence(name,false),_width-8));
  // Without a snapshot, the busy flag picks between a capture-in-progress note and a message that
  // no complete value could be read. Either way no input field is drawn.
  if(_registryEditPrevious is not{} previous){frame.Put(6,0,_registryEditBusy?"Capturing the native type and exact current bytes…":"No complete value snapshot is available.",tone:FrameTone.Muted);}
  else{frame.Put(5,0,"TYPE  "+LanteZo.Platform.Windows.RegistryValueCodec.TypeName(previous.Type)+(_registryEditRaw?"  ·  raw hex bytes":"  ·  typed data"));
   frame.Put(6,0,_registryEditRaw?"Hex byte pairs; spaces allowed. Native type stays the same.":FitKeys(_width,"One line of text or an unsigned number. Native type stays the same.","One line of text or an unsigned number; same native type."),tone:FrameTone.Muted);
   // The old digest is assumed to be set whenever a previous snapshot exists, since both are shown
   // together here.
   PutField(frame,8,_registryEditRaw?"Hex bytes > ":"New data > ");frame.Put(10,0,"CURRENT  "+UiCount((long)previous.Data.Length)+" bytes  ·  SHA-256 "+_registryEditOldDigest!,limit:_width,tone:FrameTone.Muted);}
  frame.Put(_height-3,0,TerminalText.Evidence(_registryEditProblem??(RegistryValueEditCurrent(draft)?"Enter prepares a separate old/new byte review.":FitKeys(_width,"The listing or focus changed; cancel and read the value again.","Listing or focus changed; cancel and read the value again."))),limit:_width,tone:_registryEditProblem is null&&RegistryValueEditCurrent(draft)?FrameTone.Success:FrameTone.Warning);
  frame.Put(_height-1,0,"Enter Review exact change   Esc Keep value",tone:FrameTone.Accent);
 }
 /// <summary>
 /// Formats each byte as two uppercase hex digits joined by single spaces. For example, bytes 0x0A
 /// and 0xFF give "0A FF", and an empty array gives an empty string.
 /// </summary>
 static string SpacedHex(byte[] data)=>string.Join(' ',data.Select(value=>value.ToString("X2",CultureInfo.InvariantCulture)));
 void DrawRegistryEditValueReview(TerminalFrame frame){if(_registryEditValue is not{} draft||_registryEditPrevious is not{} previous||_registryEditDesired is not{} desired)return;
  frame.Put(0,0,"=^.^=  REGISTRY / REVIEW VALUE EDIT",true,tone:FrameTone.Accent);frame.Put(1,0,"VIEW  "+TerminalText.Evidence(LanteZo.Platform.Windows.WindowsRegistryProvider.ViewLabel(draft.Parent.Session)));
  frame.PutRule(2,0,Math.Max(1,_width-1));
  // In raw mode both sides show hex bytes. In typed mode the old side shows the captured text form
  // of the value and the new side shows the field as typed.
  var name=draft.Name.Length==0?"(Default)":draft.Name;var oldLine=_registryEditRaw?"OLD bytes  "+SpacedHex(previous.Data):"OLD data  "+TerminalText.Evidence(_registryEditOldInput??"");
  var newLine=_registryEditRaw?"NEW bytes  "+SpacedHex(desired.Data):"NEW data  "+TerminalText.Evidence(FieldText);
  List<(string Text,FrameTone Tone)> details=[("PARENT key  "+TerminalText.PathEvidence(draft.Parent.Path),FrameTone.Target),("VALUE name  "+TerminalText.NameEvidence(name,false),FrameTone.Target),("TARGET value  "+TerminalText.PathEvidence(draft.Parent.Path,separator:'\\',name),FrameTone.Target),("NATIVE type  "+LanteZo.Platform.Windows.RegistryValueCodec.TypeName(previous.Type)+" (preserved)",FrameTone.Default),
   ("BEFORE  "+UiCount((long)previous.Data.Length)+" bytes  ·  SHA-256 "+_registryEditOldDigest!,FrameTone.Warning),("AFTER   "+UiCount((long)desired.Data.Length)+" bytes  ·  SHA-256 "+_registryEditNewDigest!,FrameTone.Success),(oldLine,FrameTone.Warning),(newLine,FrameTone.Default),("",FrameTone.Default),("SCOPE  One HKCU value; the key and other values stay.",FrameTone.Default),("CONFLICT  Changed or missing original refuses at execution.",FrameTone.Warning),("OUTCOME  Job journal and guarded Undo while these bytes remain.",FrameTone.Muted)];
  // Inserted at index 3, directly after the TARGET line, only for names that need scalar evidence.
  if(TerminalText.NeedsScalarEvidence(draft.Name))details.Insert(3,("Name scalars  "+TerminalText.ScalarEvidence(draft.Name),FrameTone.Muted));
  DrawDetails(frame,details,3,_height-3);
  if(_registryEditProblem is not null)frame.Put(_height-3,0,TerminalText.Evidence(_registryEditProblem),limit:_width,tone:FrameTone.Warning);
  else if(!RegistryValueEditCurrent(draft))frame.Put(_height-3,0,"Listing or focus changed; cancel and review again.",tone:FrameTone.Warning);
  else frame.Put(_height-3,0,"Y submits this edit; the job rechecks the exact old bytes.",tone:FrameTone.Success);
  frame.Put(_height-2,0,"Up/Down PgUp/PgDn scroll; approval is a separate keypress.",tone:FrameTone.Muted);
  frame.Put(_height-1,0,"Y Apply value edit   Esc Edit data",tone:FrameTone.Accent);
 }
 /// <summary>
 /// A draft stays current only while the session is live and not closing or backgrounded, the
 /// parent is writable HKCU, and the active listing is the same object, location and generation as
 /// when the draft opened. That listing must also still be complete, not refreshing and free of
 /// issues.
 /// </summary>
 bool RegistryNewValueCurrent(RegistryNewValueDraft draft)=>!_disposed&&!_exitWhenIdle&&!_foregroundLost
  &&RegistryHkcuWritable(draft.Parent)&&ReferenceEquals(Active,draft.Listing)&&Active.Location==draft.Parent&&Active.Generation==draft.Generation
  &&Active.State==LanteZo.Core.Listing.ListingState.Complete&&!Active.IsRefreshing&&Active.Issues.Count==0;
 /// <summary>
 /// Refuses outside HKCU or on an incomplete listing with only a status message. Otherwise it
 /// starts a draft with an empty name, the first type and a 255-character name field.
 /// </summary>
 void OpenRegistryNewValue(){if(!RegistryHkcuWritable(Active.Location)){_status="New Registry values are available under HKCU only.";return;}
  if(Active.State!=LanteZo.Core.Listing.ListingState.Complete||Active.IsRefreshing||Active.Issues.Count!=0){_status="Wait for a complete Registry listing before creating a value; R reads it again.";return;}
  CloseRegistryNewValue();_registryNewValue=new(Active,Active.Location,Active.Generation,"");_registryNewTypeIndex=0;_field.Set("",255);_page=Page.RegistryNewValueName;
 }
 /// <summary>
 /// Checked in order: length over 255, an embedded NUL, then control characters. The first problem
 /// found wins, and null means the name is acceptable.
 /// </summary>
 static string? RegistryNewValueNameProblem(string name)=>name.Length>255?"This terminal review accepts at most 255 characters in a value name.":name.Contains('\0')?"A Registry value name cannot contain NUL.":TerminalText.ControlNameProblem(name);
 static string? RegistryNewValueTargetProblem(LanteZo.Core.Resources.Location parent,string name){
  // Reads the named value from the parent key. Any value already present, whatever its type, is a
  // problem because this flow only creates. Listed I/O, access, Win32, state, argument and
  // security exceptions become a message, and other exception types propagate.
  try{using var key=LanteZo.Platform.Windows.WindowsRegistryProvider.Open(parent,false);return LanteZo.Platform.Windows.RegistryRaw.ReadIfPresent(key,name,4096)is null?null:"A value with this name already exists. Select it to edit rather than replacing it.";}
  catch(Exception exception) when(exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception
   or InvalidOperationException or ArgumentException or System.Security.SecurityException)
  {return "The parent key or value could not be checked: "+exception.Message;}
 }
 void RegistryNewValueNameKey(KeyChord key,string text){
  if(key==new KeyChord("Escape")){CloseRegistryNewValue();return;}
  if(key==new KeyChord("Enter")){
   // Staleness is checked first so a changed listing blocks moving on even when the name itself is
   // valid.
   if(_registryNewValue is not{} draft)return;if(!RegistryNewValueCurrent(draft)){_registryNewProblem="The Registry listing changed. Esc, read it again and start a fresh review.";return;}
   // Because of ??, the Registry is read only when the name passes the local checks.
   var name=FieldText;_registryNewProblem=RegistryNewValueNameProblem(name)??RegistryNewValueTargetProblem(draft.Parent,name);
   if(_registryNewProblem is not null)return;
   // The draft is copied with the accepted name, and the field is reused for data with a
   // 1,024-character limit.
   _registryNewValue=draft with{Name=name};_field.Set("",1024);_page=Page.RegistryNewValueData;
   return;
  }
  // Typing clears the shown problem only when the edit changed the field.
  if(Edit(key,text))_registryNewProblem=null;
 }
 void RegistryNewValueDataKey(KeyChord key,string text){
  // Escape puts the accepted name back into the field at the 255 limit so the name page shows what
  // was entered.
  if(key==new KeyChord("Escape")){if(_registryNewValue is not null)_field.Set(_registryNewValue.Name,255);_registryNewProblem=null;_page=Page.RegistryNewValueName;return;}
  if(key==new KeyChord("Tab")){_registryNewTypeIndex=(_registryNewTypeIndex+1)%RegistryNewTypes.Length;_registryNewProblem=null;return;}
  // Adding Length-1 before the modulo keeps the index non-negative. With three types, index 0
  // steps back to (0+3-1)%3 = 2.
  if(key==new KeyChord("Tab",KeyMods.Shift)){_registryNewTypeIndex=(_registryNewTypeIndex+RegistryNewTypes.Length-1)%RegistryNewTypes.Length;_registryNewProblem=null;return;}
  if(key==new KeyChord("Enter")){if(_registryNewValue is not{} draft)return;if(!RegistryNewValueCurrent(draft)){_registryNewProblem="The Registry listing changed. Esc twice, read it again and review anew.";return;}
   // The draw code labels 1 as text, 3 as hex bytes and 4 as a number. The flag passed here is
   // true only for the hex type, and a failed parse shows the codec's own problem text.
   var type=RegistryNewTypes[_registryNewTypeIndex];if(!LanteZo.Platform.Windows.RegistryValueCodec.TryParse(type,FieldText,type==3,out var data,out var problem)){_registryNewProblem=problem;return;}
   // For text, the encoded bytes minus their last two are decoded back as UTF-16 and compared
   // ordinally with the field. For example, "ab" encodes as 61 00 62 00 00 00, and its first four
   // bytes decode to "ab". Any mismatch means the text would not be stored exactly, so it is
   // refused.
   if(type==1&&!string.Equals(Encoding.Unicode.GetString(data.AsSpan(0,data.Length-2)),FieldText,StringComparison.Ordinal)){_registryNewProblem="Text contains an invalid Unicode character and cannot be stored exactly.";return;}
   // The digest is uppercase hex of the SHA-256 over exactly the bytes that will be submitted.
   _registryNewDesired=new(type,data);_registryNewDigest=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data));_registryNewProblem=null;
   // Review scrolling starts from the top each time the page is entered.
   _detailOffset=0;_page=Page.RegistryNewValueReview;return;
  }
  if(Edit(key,text))_registryNewProblem=null;
 }
 /// <summary>
 /// Keys with any modifier are ignored, so a shifted Y never approves. Escape keeps the encoded
 /// bytes and returns to the data page.
 /// </summary>
 void RegistryNewValueReviewKey(KeyChord key){if(key.Mods!=KeyMods.None)return;if(key.Key=="Escape"){_registryNewProblem=null;_page=Page.RegistryNewValueData;return;}
  // Page steps are the screen height less seven, at least one. Down, PageDown and End only raise
  // the offset, and no upper bound is applied in this method.
  int page=Math.Max(1,_height-7);switch(key.Key){case "Up":_detailOffset=Math.Max(0,_detailOffset-1);return;case "Down":_detailOffset++;return;case "PageUp":_detailOffset=Math.Max(0,_detailOffset-page);return;case "PageDown":_detailOffset+=page;return;case "Home":_detailOffset=0;return;case "End":_detailOffset=int.MaxValue;return;}
  // Approval needs a plain Y and the session's CanAccept. Anything else does nothing.
  if(key.Key!="Y"||!CanAccept)return;
  // Under the admission lock, the listing currency, name rules and value absence are all checked
  // again. Time spent on the review screen therefore cannot carry a stale check into the job.
  lock(_admission){if(_registryNewValue is not{} draft||_registryNewDesired is not{} desired)return;if(!RegistryNewValueCurrent(draft)){_registryNewProblem="The Registry listing changed. Esc back and review it again.";return;}
   _registryNewProblem=RegistryNewValueNameProblem(draft.Name)??RegistryNewValueTargetProblem(draft.Parent,draft.Name);if(_registryNewProblem is not null)return;
   // A Create change carries no old value, only the desired type and bytes.
   var change=new RegistryChange(RegistryAction.Create,draft.Parent,draft.Name,null,desired);
   // On success the flow closes and the job's short id is reported. On a listed admission
   // exception the review stays open with the message, and other exceptions propagate.
   try{var job=_jobs.Submit(new JobRequest{Kind=JobKind.Registry,Registry=change,Destination=draft.Parent,
     Description=LanteZo.Platform.Windows.RegistryChangeRunner.Describe(change)});CloseRegistryNewValue();_status=job.ShortId+" new Registry value accepted; F12 shows its journaled outcome.";}
   catch(Exception exception) when(exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException){_registryNewProblem="Registry value was not admitted: "+exception.Message;}}
 }
 /// <summary>
 /// The range test relies on the name, data and review pages being declared in that order with
 /// nothing else between them.
 /// </summary>
 void CloseRegistryNewValue(){_registryNewValue=null;_registryNewDesired=null;_registryNewDigest=null;_registryNewProblem=null;ClosePage(page=>page is >=Page.RegistryNewValueName and <=Page.RegistryNewValueReview,Page.Panels);_field.Set("",4096);}
 void DrawRegistryNewValueName(TerminalFrame frame){if(_registryNewValue is not{} draft)return;
  frame.Put(0,0,"=^.^=  REGISTRY / NEW VALUE NAME",true,tone:FrameTone.Accent);
  frame.Put(1,0,"VIEW  "+TerminalText.Evidence(LanteZo.Platform.Windows.WindowsRegistryProvider.ViewLabel(draft.Parent.Session)));
  frame.Put(2,0,"PARENT  "+TerminalText.TailCell(TerminalText.PathEvidence(draft.Parent.Path),_width-9));
  frame.Put(4,0,FitKeys(_width,"One absent HKCU value. Empty name selects the (Default) value.","One absent HKCU value; an empty name means (Default)."),tone:FrameTone.Muted);
  PutField(frame,6,"Value name > ");
  // Previews the field live, showing an empty name as the (Default) value.
  frame.Put(8,0,"NAME  "+TerminalText.NameEvidence(FieldText.Length==0?"(Default)":FieldText,false),limit:_width);
  frame.Put(_height-3,0,TerminalText.Evidence(_registryNewProblem??(RegistryNewValueCurrent(draft)?"Enter checks that this value is absent.":"The listing changed; cancel and read the parent again.")),limit:_width,tone:_registryNewProblem is null&&RegistryNewValueCurrent(draft)?FrameTone.Success:FrameTone.Warning);
  frame.Put(_height-1,0,"Enter Next: data and type   Esc Cancel",tone:FrameTone.Accent);
 }
 void DrawRegistryNewValueData(TerminalFrame frame){if(_registryNewValue is not{} draft)return;var type=RegistryNewTypes[_registryNewTypeIndex];
  frame.Put(0,0,"=^.^=  REGISTRY / NEW VALUE DATA",true,tone:FrameTone.Accent);
  frame.Put(1,0,"PARENT  "+TerminalText.TailCell(TerminalText.PathEvidence(draft.Parent.Path),_width-9));
  frame.Put(2,0,"NAME  "+TerminalText.TailCell(TerminalText.NameEvidence(draft.Name.Length==0?"(Default)":draft.Name,false),_width-7));
  frame.Put(4,0,"TYPE  "+LanteZo.Platform.Windows.RegistryValueCodec.TypeName(type)+"   Tab cycles text / DWORD / hex",tone:FrameTone.Target);
  // The hint and the prompt below follow the currently selected type and change as Tab cycles it.
  frame.Put(5,0,type switch{4=>"Unsigned decimal or 0x hexadecimal (32 bits).",1=>"Stored UTF-16 text; no variable expansion.",_=>"Hex byte pairs; spaces allowed."},tone:FrameTone.Muted);
  PutField(frame,7,type switch{4=>"Number > ",3=>"Hex bytes > ",_=>"Text > "});
  frame.Put(9,0,FitKeys(_width,"One line, at most 1,024 characters; the review shows encoded bytes.","One line, at most 1,024 characters; review shows the bytes."),tone:FrameTone.Muted);
  frame.Put(_height-3,0,TerminalText.Evidence(_registryNewProblem??"Enter encodes exact bytes for the separate approval screen."),limit:_width,tone:_registryNewProblem is null?FrameTone.Success:FrameTone.Warning);
  frame.Put(_height-1,0,"Tab Type   Enter Review bytes   Esc Name",tone:FrameTone.Accent);
 }
 void DrawRegistryNewValueReview(TerminalFrame frame){if(_registryNewValue is not{} draft||_registryNewDesired is not{} desired)return;
  frame.Put(0,0,"=^.^=  REGISTRY / REVIEW NEW VALUE",true,tone:FrameTone.Accent);frame.Put(1,0,"VIEW  "+TerminalText.Evidence(LanteZo.Platform.Windows.WindowsRegistryProvider.ViewLabel(draft.Parent.Session)));
  frame.PutRule(2,0,Math.Max(1,_width-1));
  // The DATA line reads the shared field, which still holds the typed data because the review page
  // does not edit it.
  List<(string Text,FrameTone Tone)> details=[("PARENT key  "+TerminalText.PathEvidence(draft.Parent.Path),FrameTone.Target),("VALUE name  "+TerminalText.NameEvidence(draft.Name.Length==0?"(Default)":draft.Name,false),FrameTone.Target),("TARGET value  "+TerminalText.PathEvidence(draft.Parent.Path,separator:'\\',draft.Name.Length==0?"(Default)":draft.Name),FrameTone.Target),("TYPE  "+LanteZo.Platform.Windows.RegistryValueCodec.TypeName(desired.Type),FrameTone.Default),
   ("EXACT bytes  "+UiCount((long)desired.Data.Length)+"  ·  SHA-256 "+_registryNewDigest!,FrameTone.Default),("DATA  "+TerminalText.Evidence(FieldText),FrameTone.Default),(string.Empty,FrameTone.Default),("SCOPE  One new HKCU value; the key and other values stay.",FrameTone.Default),("CONFLICT  Existing value refuses; it is never overwritten.",FrameTone.Warning),("OUTCOME  Job journal and guarded Undo while this value is unchanged.",FrameTone.Muted)];
  // Inserted at index 2, before the TARGET line, only when the name needs scalar evidence.
  if(TerminalText.NeedsScalarEvidence(draft.Name))details.Insert(2,("Name scalars  "+TerminalText.ScalarEvidence(draft.Name),FrameTone.Muted));
  DrawDetails(frame,details,3,_height-3);
  if(_registryNewProblem is not null)frame.Put(_height-3,0,TerminalText.Evidence(_registryNewProblem),limit:_width,tone:FrameTone.Warning);
  else if(!RegistryNewValueCurrent(draft))frame.Put(_height-3,0,"Listing changed; cancel and review again.",tone:FrameTone.Warning);
  else frame.Put(_height-3,0,"Y submits exactly these bytes; the job rechecks absence.",tone:FrameTone.Success);
  frame.Put(_height-2,0,"Up/Down PgUp/PgDn scroll; approval is a separate keypress.",tone:FrameTone.Muted);
  frame.Put(_height-1,0,"Y Create value   Esc Edit data",tone:FrameTone.Accent);
 }
 /// <summary>
 /// Beyond the new-value checks, a rename stays current only while nothing is marked and focus
 /// stays on the same store index. The focused entry must also still be an ordinary registry key
 /// with the captured name, not a link.
 /// </summary>
 bool RegistryKeyRenameCurrent(RegistryKeyRenameDraft draft)=>!_disposed&&!_exitWhenIdle&&!_foregroundLost
  &&RegistryHkcuWritable(draft.Parent)&&ReferenceEquals(Active,draft.Listing)&&Active.Location==draft.Parent&&Active.Generation==draft.Generation
  &&Active.State==LanteZo.Core.Listing.ListingState.Complete&&!Active.IsRefreshing&&Active.Issues.Count==0&&Active.MarkedCount==0&&Active.FocusedStoreIndex==draft.FocusedStore
  &&Active.TryGetFocused(out var focused)&&focused.Kind==LanteZo.Core.Resources.EntryKind.RegistryKey&&focused.Name==draft.SourceName&&!focused.Has(LanteZo.Core.Resources.EntryFlags.Link);
 void OpenRegistryRenameKey(){if(!RegistryHkcuWritable(Active.Location)){_status="Registry key rename is available under HKCU only.";return;}
  if(Active.State!=LanteZo.Core.Listing.ListingState.Complete||Active.IsRefreshing||Active.Issues.Count!=0){_status="Wait for a complete Registry listing before renaming; R reads it again.";return;}
  // F2 needs no marks and exactly one focused ordinary key; links and non-key entries are refused
  // with a status message.
  if(Active.MarkedCount!=0||!Active.TryGetFocused(out var focused)||focused.Kind!=LanteZo.Core.Resources.EntryKind.RegistryKey||focused.Has(LanteZo.Core.Resources.EntryFlags.Link)){_status="Clear marks and focus exactly one ordinary HKCU key before pressing F2.";return;}
  CloseRegistryRenameKey();var draft=_registryKeyRename=new(Active,Active.Location,Active.Generation,Active.FocusedStoreIndex,focused.Name,"");
  // The page opens busy while a capture runs in the background with a fresh generation and stop
  // source. The task is discarded, so its outcome is seen only through session state.
  _field.Set("",255);_registryKeyRenameBusy=true;_page=Page.RegistryRenameKeyName;_ = CaptureRegistryRenameKeyAsync(draft,++_registryKeyRenameGeneration,_registryKeyRenameStop=new());
 }
}
