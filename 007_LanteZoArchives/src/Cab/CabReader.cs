/*
 * Opens a cabinet file and, when its header marks it as chained, joins it with the other cabinets
 * of its set. It then serves the set's files as a listing and as forward-only streams. The static
 * Open reads the header and builds a CabSet, the constructor turns that set into a CabLayout, List
 * walks the layout, and Open(index) hands out a CabMemberStream whose reads come back into this
 * reader. Only the newest member stream can read, and all reads share one frame buffer, one
 * decoder set, a whole-folder cache and a forward cursor. Folders up to MaxCachedFolderBytes are
 * decoded once into memory; larger ones are decoded block by block, starting again from the
 * folder's start when a read goes backwards.
 */
using System.Runtime.ExceptionServices;
using LanteZo.Archives.Writing;
using LanteZo.Core.Content;
using LanteZo.Core.Archives.Cab;
namespace LanteZo.Archives.Cab;
sealed class CabReader:IMemberReader,IDisposable,IVolumeStreams,IVolumeRediscovery,IArchiveLength,IListingNotes,IWriteRefusalSource,IRetainedMemory{
/// <summary>
/// Equals 16 MiB, and Read compares with &lt;=, so a folder of exactly this size is still cached.
/// </summary>
internal const int MaxCachedFolderBytes=16777216;
readonly CabLayout layout;
/// <summary>
/// Volumes whose streams this reader closes on Dispose; held[0] is exposed as PrimaryVolume.
/// </summary>
readonly IReadOnlyList<CabSetVolume> held;
readonly IDisposable? access;
readonly Action verifyLookups;
readonly string? setNote,setWarning;
readonly bool signed;
CabMemberStream? active;
FolderCache? cache;
FolderCursor? cursor;
bool disposed;
/// <summary>
/// Holds one decoded block. FolderCursor's FrameStart and FrameEnd say which folder bytes it holds,
/// and FillCache decodes into the same buffer.
/// </summary>
readonly byte[] frame=new byte[32768];
readonly CabDecoderSet decoders=new();
public IReadOnlyList<string>Notes{get;private set;}=Array.Empty<string>();
/// <summary>
/// Read each time a charge is made, so setting it also changes the charges from cursors that
/// already exist.
/// </summary>
internal object ReplayRevision{get;set;}=new();
CabReader(CabSet set,bool isSet,IDisposable? access,CancellationToken ct){
this.access=access;
held=set.Held;
verifyLookups=set.VerifyLookups;
// When the opened cabinet is not the set's first volume, the reader exposes no members, CoveredBy
// holds the first volume's path and ArchiveLength counts only the opened cabinet.
bool covered=set.OpenedIndex!=0;
layout=covered?new(Array.Empty<CabLogicalMember>(),Array.Empty<CabLogicalFolder>(),Array.Empty<string>(),0):CabLayout.Build(set.Volumes,isSet,ct);
IsSet=isSet;
IncompleteReason=covered?null:set.IncompleteReason;
CoveredBy=covered?set.Volumes[0].Path:null;
CabSetVolume volume=set.Volumes[set.OpenedIndex];
// Only the opened volume's header is classified; a finding becomes the refusal text, and no
// finding leaves it null.
WriteRefusal=CabRules.ClassifyHeader(volume.Header,volume.Stream.Length) is {} finding?CabRules.Text(finding.Rule):null;
signed=CabSignatureLocator.Find(volume.Header,volume.Stream.Length,out _)!=null;
VolumeStreams=held.Select(v=>v.Stream).OfType<FileStream>().ToArray();
VolumePaths=held.Select(v=>v.Path).ToArray();
TestVolumes=set.Volumes.Select(v=>new Core.Archives.ArchiveTestVolume(v.Path,v.Identity,v.ChangeToken)).ToArray();
ArchiveLength=covered?volume.Stream.Length:held.Sum(v=>v.Stream.Length);
Format=isSet&&!covered?CabTexts.SetFormat(set.Volumes.Count):"CAB";
// A complete set gets a note and an incomplete one with a reason gets a warning; a single cabinet
// gets neither.
if(covered) setNote=CabTexts.LaterCabinet(set.Volumes[0].Name);
else if(isSet){
	if(set.Complete) setNote=CabTexts.CompleteSet(set.Volumes.Count);
	else if(set.IncompleteReason is {} reason) setWarning=CabTexts.IncompleteSet(reason,set.Volumes.Count);
}
}
/// <summary>
/// CabDiskFiles serves as both the file access and the disposable passed on, so the reader disposes
/// it with the volumes, or at once if opening fails.
/// </summary>
internal static CabReader Open(string path,Action<string,Microsoft.Win32.SafeHandles.SafeFileHandle>? verifyOpened,CancellationToken ct,bool allowCabSiblings=false,bool volumeFallbacks=false){
	var files=new CabDiskFiles(verifyOpened,allowCabSiblings,ct,volumeFallbacks);
	return Open(path,files,ct,files);
}
internal static CabReader Open(string path,ICabFileAccess files,CancellationToken ct)=>Open(path,files,ct,null);
static CabReader Open(string path,ICabFileAccess files,CancellationToken ct,IDisposable? access){
	Stream? stream=null;CabSet? set=null;
	try{
		ct.ThrowIfCancellationRequested();
		stream=files.OpenRead(path,true);
		// Only real files give a change token and identity; other streams get null, and Rediscover
		// skips volumes without a token.
		string? token=stream is FileStream fs?Core.FileSystem.SourceChangeToken.FromHandle(fs.SafeFileHandle):null;
		string? identity=stream is FileStream opened?ReadIdentity(path,opened.SafeFileHandle,(files as CabDiskFiles)?.VolumeFallbacks??false):null;
		var source=new CabStreamSource(stream);
		var header=CabHeader.Read(source,0,source.Length,ct);
		// Either neighbour flag sends the path to the set resolver. Otherwise a one-volume set is
		// built: complete, opened at index 0 and with a lookup check that does nothing.
		bool chained=(header.Flags&(CabFormat.FlagPrevCabinet|CabFormat.FlagNextCabinet))!=0;
		if(chained) set=CabSetResolver.Resolve(path,stream,header,files,ct,token,identity);
		else{
			var only=new CabSetVolume(path,stream,header,identity,token);
			set=new([only],0,true,null,Array.Empty<CabSetVolume>(),[only],()=>{});
		}
		return new(set,chained,access,ct);
	}catch{
		// Before a set exists only the stream needs closing; afterwards the set's held volumes
		// include it. The finally block releases access even when closing a volume throws.
		try{if(set==null)stream?.Dispose();else CloseVolumes(set.Held,null);}
		finally{access?.Dispose();}
		throw;
	}
}
public string Format{get;}
public string? WriteRefusal{get;}
public bool SharesCursor=>true;
public IReadOnlyList<FileStream>VolumeStreams{get;}
public IReadOnlyList<string>VolumePaths{get;}
public long ArchiveLength{get;}
internal CabLayout Layout=>layout;
/// <summary>
/// An estimate made of the layout's own figure plus, for each held volume, its table bytes and
/// fixed amounts per folder and file entry.
/// </summary>
public long RetainedBytes=>layout.RetainedBytes+held.Sum(v=>v.Header.TableBytes+24L*v.Header.Folders.Count+40L*v.Header.Files.Count);
internal bool IsSet{get;}
internal bool Signed=>signed;
internal string? IncompleteReason{get;}
internal string? CoveredBy{get;}
internal IReadOnlyList<Core.Archives.ArchiveTestVolume>TestVolumes{get;}
internal CabSetVolume PrimaryVolume=>held[0];
/// <summary>
/// I/O and access errors only cost the identity, which becomes null; other exceptions propagate.
/// </summary>
static string? ReadIdentity(string path,Microsoft.Win32.SafeHandles.SafeFileHandle handle,bool volumeFallbacks){
	try{return CabDirectory.ObserveOpened(Path.GetFileName(path),handle,volumeFallbacks).Identity;}
	catch(Exception error)when(error is IOException or UnauthorizedAccessException){return null;}
}
/// <summary>
/// Runs the set's lookup check first, then compares each file volume's current change token with
/// the one taken at open.
/// </summary>
public IReadOnlyList<string>Rediscover(){
	ObjectDisposedException.ThrowIf(disposed,this);
	verifyLookups();
	foreach(var volume in held)if(volume.Stream is FileStream fs&&volume.ChangeToken is not null&&!Core.FileSystem.SourceChangeToken.Holds(Core.FileSystem.SourceChangeToken.FromHandle(fs.SafeFileHandle),volume.ChangeToken))throw new IOException("An archive volume changed while it was being read.");
	return VolumePaths;
}
/// <summary>
/// Lazy: warnings and Notes are produced only after every member has been enumerated, so a caller
/// that stops early leaves Notes as they were.
/// </summary>
public IEnumerable<MemberInfo>List(Action<string>warn,CancellationToken ct){
	ObjectDisposedException.ThrowIf(disposed,this);
	bool invalidUtf8=false,legacy=false;
	for(int i=0;i<layout.Members.Length;i++){
		ct.ThrowIfCancellationRequested();
		var member=layout.Members[i];var entry=member.Entry;
		var name=CabNames.Decode(entry.NameBytes.Span,entry.Attribs,out bool invalid,out bool explicitLegacy);
		invalidUtf8|=invalid;legacy|=explicitLegacy;
		var attributes=CabTexts.Attributes(entry.Attribs);
		var folder=member.Folder;
		// Folder numbers are shown 1-based; a member without a resolved folder gets details with
		// no method or folder number.
		var details=folder==null?CabTexts.InvalidFolderDetails(attributes):CabTexts.MemberDetails(CabTexts.Method(folder.Compression,false),folder.Number+1,layout.FolderCount,attributes);
		yield return new MemberInfo(i,name,MemberKind.File,entry.CbFile,member.PackedSize,Modified(entry.Date,entry.Time),false,null,details);
	}
	foreach(string warning in layout.TableDamage)warn(CabTexts.FileTableWarning(warning));
	if(setWarning!=null)warn(setWarning);
	var notes=new List<string>(4);
	if(setNote!=null)notes.Add(setNote);
	if(legacy) notes.Add("Some file names in this cabinet contain characters outside ASCII without saying how they are encoded. LanteZo reads them as Western European (Windows-1252). If the cabinet was made on a computer set to another language, those names show wrong characters here, and files copied out get the names shown. The names stored in the cabinet are not changed.");
	if(invalidUtf8)notes.Add("A file name in this cabinet is marked as UTF-8 but is not valid UTF-8. It is shown as Western European text.");
	if(signed)notes.Add("This cabinet is digitally signed. F3 on the cabinet file shows the signature.");
	Notes=notes;
}
public Stream Open(int index,CancellationToken ct)=>Open(index,ct,null);
/// <summary>
/// Disposing the earlier stream makes its Check throw, so cache and cursor only ever serve the
/// newest stream.
/// </summary>
internal Stream Open(int index,CancellationToken ct,ArchiveReadOperation? operation,Func<bool>? contentDisposed=null){
	ObjectDisposedException.ThrowIf(disposed,this);
	active?.Dispose();active=null;
	ct.ThrowIfCancellationRequested();
	// The unsigned comparison also rejects negative indexes.
	if((uint)index>=(uint)layout.Members.Length)throw new ArgumentOutOfRangeException(nameof(index));
	var member=layout.Members[index];
	if(member.SetUnavailable)throw new InvalidDataException("This file's data begins or continues in a cabinet of the set that is missing or does not fit the set.");
	var folder=member.Folder??throw new InvalidDataException("This file's data lies outside the part of the cabinet it belongs to: the cabinet is damaged.");
	var cached=cache;
	// A cache for the same folder is kept, so several members of one folder decode it only once.
	if(cached!=null&&cached.Folder!=folder.Number)DropCache();
	// Empty files skip the damage and method checks, because their reads return 0 before reaching
	// the decoder.
	if(member.Entry.CbFile!=0){
		if(folder.Runs[0].Damaged)throw new InvalidDataException("This file's data blocks do not fit in the cabinet: the cabinet is damaged or cut short.");
		CabFolderDecoder.CheckMethod(folder.Compression);
	}
	return active=new CabMemberStream(this,member,ct,operation,contentDisposed);
}
/// <summary>
/// Unpacks DOS fields: the year from bit 9 up plus 1980, the month from bits 5-8, the day from bits
/// 0-4, and the hour from bit 11 up, the minute from bits 5-10, seconds stored halved. Time 2081 =
/// (1&lt;&lt;11)|(1&lt;&lt;5)|1 gives 01:01:02; a zero date gives month 0 and so null. The result
/// is read as local time and returned in UTC.
/// </summary>
static DateTime?Modified(ushort date,ushort time){
	int year=1980+(date>>9),month=(date>>5)&15,day=date&31;
	int hour=time>>11,minute=(time>>5)&63,second=(time&31)*2;
	if(month is<1 or>12||day<1||day>DateTime.DaysInMonth(year,month)||hour>23||minute>59||second>59)return null;
	return new DateTime(year,month,day,hour,minute,second,DateTimeKind.Local).ToUniversalTime();
}
/// <summary>
/// at is an offset within the decoded folder. A read past the cached data rethrows the decode error
/// saved during filling, or reports damage if the decoder simply ran out.
/// </summary>
int Read(CabMemberStream member,long at,Span<byte>destination){
	member.Check();
	var folder=member.Folder;
	try{
	if(folder.Needed<=MaxCachedFolderBytes){
		cache??=FillCache(member,folder);
		if(at+destination.Length>cache.Data.Length){cache.Failure?.Throw();throw new InvalidDataException("This file's data lies outside the part of the cabinet it belongs to: the cabinet is damaged.");}
		cache.Data.GetBuffer().AsSpan((int)at,destination.Length).CopyTo(destination);
		return destination.Length;
	}
	// A cursor is reused only for the same folder and operation and a position not past at;
	// otherwise decoding restarts from the folder's start.
	if(cursor==null||cursor.Folder!=folder.Number||cursor.Position>at||!ReferenceEquals(cursor.Operation,member.Operation)){DropCursor();cursor=NewCursor(folder,member.Operation);}
	// Skips forward one frame at a time. With 32768-byte blocks and at=70000 the frames decoded
	// are 0-32768, 32768-65536 and 65536-98304, which leaves Position at 70000. The copy then
	// starts at frame offset 4464 and takes up to 28304 bytes.
	while(cursor.Position<at){EnsureFrame(member,cursor);cursor.Position=Math.Min(cursor.FrameEnd,at);}
	EnsureFrame(member,cursor);
	int copied=(int)Math.Min(destination.Length,cursor.FrameEnd-at);
	frame.AsSpan((int)(at-cursor.FrameStart),copied).CopyTo(destination);
	cursor.Position+=copied;
	return copied;
	}catch{DropCursor();member.Check();throw;}
}
/// <summary>
/// Decodes up to Needed bytes and trims the last block. A decode error stops filling but keeps the
/// bytes decoded so far; other errors dispose the buffer. The cursor is dropped first because
/// filling overwrites the shared frame.
/// </summary>
FolderCache FillCache(CabMemberStream member,CabLogicalFolder folder){
	DropCursor();
	using var cursor=NewCursor(folder,member.Operation);
	var bytes=new MemoryStream();
	ExceptionDispatchInfo? failure=null;
	try{
	try{
	while(bytes.Length<folder.Needed){
		member.Check();
		int read=cursor.Decoder.ReadBlock(frame);
		member.Check();
		if(read==0)break;
		bytes.Write(frame,0,(int)Math.Min(read,folder.Needed-bytes.Length));
	}
	}catch(InvalidDataException error){failure=ExceptionDispatchInfo.Capture(error);}
	member.Check();
	return new(folder.Number,bytes,failure);
	}catch{bytes.Dispose();throw;}
}
FolderCursor NewCursor(CabLogicalFolder folder,ArchiveReadOperation?operation){
// Charges are passed on only when there is a read operation; each one carries this folder's number
// and the offsets as given.
var charge=operation==null?null:(Action<long,int,long,int>)((plainAt,plain,physicalAt,physical)=>operation.ChargeCabRecord(ReplayRevision,folder.Number,plainAt,plain,physicalAt,physical));
// Cancellation checks go to whichever member stream is active when a block is fetched.
var blocks=new CabSetBlocks(folder,()=>active?.Check(),charge);
return new(folder.Number,operation,new(folder.Compression,blocks,folder.Number+1,false,decoders));
}
/// <summary>
/// Decodes a new block only once the current frame is used up; an empty block at that point means
/// the folder ended too early.
/// </summary>
void EnsureFrame(CabMemberStream member,FolderCursor read){
	if(read.Position<read.FrameEnd)return;
	member.Check();
	int chunk=read.Decoder.ReadBlock(frame);
	member.Check();
	if(chunk==0)throw new InvalidDataException("This file's data lies outside the part of the cabinet it belongs to: the cabinet is damaged.");
	read.FrameStart=read.Position;read.FrameEnd=read.Position+chunk;
}
void DropCache(){cache?.Data.Dispose();cache=null;}
void DropCursor(){cursor?.Dispose();cursor=null;}
public void Dispose(){
	if(disposed)return;
	// Member stream, cache and cursor are released before the volumes and access they read from.
	disposed=true;active?.Dispose();active=null;DropCache();DropCursor();
	CloseVolumes(held,access);
}
/// <summary>
/// Tries every stream and then access even if some throw, and rethrows only the first error.
/// </summary>
static void CloseVolumes(IReadOnlyList<CabSetVolume>volumes,IDisposable?access){
	ExceptionDispatchInfo? failure=null;
	foreach(var volume in volumes)try{volume.Stream.Dispose();}catch(Exception error){failure??=ExceptionDispatchInfo.Capture(error);}
	try{access?.Dispose();}catch(Exception error){failure??=ExceptionDispatchInfo.Capture(error);}
	failure?.Throw();
}
sealed record FolderCache(int Folder,MemoryStream Data,ExceptionDispatchInfo? Failure);
sealed class FolderCursor(int folder,ArchiveReadOperation? operation,CabFolderDecoder decoder):IDisposable{
	internal int Folder=>folder;
	internal CabFolderDecoder Decoder=>decoder;
	internal ArchiveReadOperation? Operation=>operation;
	internal long Position,FrameStart,FrameEnd;
	public void Dispose()=>decoder.Dispose();
}
/// <summary>
/// A non-seekable view of one member. Reads are clamped to the member's length and moved by its
/// folder start before going to the owner.
/// </summary>
sealed class CabMemberStream(CabReader owner,CabLogicalMember member,CancellationToken ct,ArchiveReadOperation?operation,Func<bool>?contentDisposed):Stream{
	internal CabLogicalFolder Folder=>member.Folder!;
	internal ArchiveReadOperation?Operation=>operation;
	/// <summary>
	/// Disposal of this stream or of its content is reported before cancellation.
	/// </summary>
	internal void Check(){ObjectDisposedException.ThrowIf(disposed||(contentDisposed?.Invoke()??false),this);ct.ThrowIfCancellationRequested();}
	public override bool CanRead=>!disposed;
	public override bool CanSeek=>false;
	public override bool CanWrite=>false;
	public override long Length=>member.Entry.CbFile;
	public override long Position{get=>position;set=>throw new NotSupportedException();}
	public override int Read(Span<byte>buffer){
		Check();
		int wanted=(int)Math.Min(buffer.Length,Length-position);
		if(wanted==0)return 0;
		int copied=owner.Read(this,member.Entry.UoffFolderStart+position,buffer[..wanted]);
		position+=copied;return copied;
	}
	volatile bool disposed;
	long position;
	public override int Read(byte[]buffer,int offset,int count)=>Read(buffer.AsSpan(offset,count));
	protected override void Dispose(bool disposing){if(disposing)disposed=true;base.Dispose(disposing);}
	public override long Seek(long offset,SeekOrigin origin)=>throw new NotSupportedException();
	public override void SetLength(long value)=>throw new NotSupportedException();
	public override void Write(byte[]buffer,int offset,int count)=>throw new NotSupportedException();
	public override void Flush(){}
}
}
/// <summary>
/// Yields a folder's data blocks in order across its runs, joining a block split over two runs into
/// one payload.
/// </summary>
sealed class CabSetBlocks(CabLogicalFolder folder,Action checkCancellation,Action<long,int,long,int>?beforeRecord=null):ICabBlockSource{
	CabLogicalFolder folder=folder;
	Action checkCancellation=checkCancellation;
	Action<long,int,long,int>? beforeRecord=beforeRecord;
	int part,block;
	long plainAt,physicalAt;
CabPhysicalBlockSource?records;
public bool UsesUnsignedReserve{get;private set;}
/// <summary>
/// A record with cbUncomp 0 begins a block that goes on in the next run. Its bytes stay at the
/// front of payload and the next run's record is appended after them. Returns false at the folder's
/// end, or throws when that end lies in a missing cabinet.
/// </summary>
public bool TryNext(Span<byte>payload,out int cbData,out int cbUncomp,out CabBlockCheck check){
	cbUncomp=cbData=0;check=CabBlockCheck.Matches;
	bool splitResume=false;
	bool unsignedReserve=false;
	while(part<folder.Runs.Count){
		checkCancellation();
		var run=folder.Runs[part];
		if(records==null){
			if(run.Damaged)throw new InvalidDataException("This file's data blocks do not fit in the cabinet: the cabinet is damaged or cut short.");
			if(splitResume){
	// A continued block needs at least one data record in the next run.
	if(run.Entry.CCFData==0)throw SizeError();
}
			records=new(run.Source,run.Entry,run.Reserve,run.End,beforeRecord==null?null:Charge,SizeError);
		}
		if(!records.TryNext(payload[cbData..],out int data,out cbUncomp,out var blockCheck)){
			AdvanceRun();
			continue;
		}
			// The flag covers only the runs that gave parts to the latest block.
			unsignedReserve|=run.UnsignedReserve;
			UsesUnsignedReserve=unsignedReserve;
			cbData+=data;
			// A Mismatch in any part ends the block at once; a NotSupplied stays set even if a
			// later part matches.
			if(blockCheck==CabBlockCheck.Mismatch){check=blockCheck;return true;}
			if(blockCheck==CabBlockCheck.NotSupplied)check=blockCheck;
			// block counts finished blocks, giving the 1-based number used by SizeError.
			if(cbUncomp!=0){block++;return true;}
			// A split is allowed only on a run's last record, in a run that can split, and not in
			// the last run unless the folder's end is missing.
			if(!records.AtEnd||!run.CanSplit||part+1==folder.Runs.Count&&!folder.MissingEnd)throw SizeError();
			splitResume=true;AdvanceRun();
		}
		if(folder.MissingEnd)throw new InvalidDataException("This file's data begins or continues in a cabinet of the set that is missing or does not fit the set.");
		return false;
	}
void AdvanceRun(){
	// Running totals make charge offsets relative to the folder rather than the run; checked
	// arithmetic throws instead of wrapping.
	physicalAt=checked(physicalAt+records!.PhysicalBytes);plainAt=checked(plainAt+records.PlainBytes);records=null;part++;
	}
	void Charge(long plain,int plainBytes,long physical,int physicalBytes){checked{beforeRecord!(plainAt+plain,plainBytes,physicalAt+physical,physicalBytes);}}
	InvalidDataException SizeError()=>new(CabTexts.BlockError(block+1,folder.Number+1));
}
