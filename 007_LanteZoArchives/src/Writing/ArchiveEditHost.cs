/*
 * Runs the reviewed path for native edits of archive members: it reviews the container and member,
 * finds or creates the retained edit session, checks and plans the commit, submits the archive job
 * and records the committed edit after re-reviewing the published archive. A Review carries the
 * reviewed target, the member path and, when the archive is encrypted, the password it owns.
 * Submit moves that password into the job, and Dispose releases whatever remains. Source lets the
 * session store read the member and check the held container against that same review. ZIP
 * locations use the ZIP provider, which takes no password, and all other formats use the general
 * archive provider.
 */
using System.IO.Compression;
using LanteZo.Core.Archives;
using LanteZo.Core.Edit;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.Archives.Writing;

// Owns the two reviewed archive boundaries used by native Edit: member entry and committed replacement.
internal sealed class ArchiveEditHost(JobManager jobs,EditSessionStore sessions,ZipProvider zip,ArchiveProvider archives)
{private JobManager _jobs=jobs;private EditSessionStore _sessions=sessions;private readonly ZipProvider _zip=zip;private readonly ArchiveProvider _archives=archives;
 /// <summary>
 /// Fails before any I/O when the item has no archive revision, using the item's own mutation
 /// problem as the message if it has one.
 /// </summary>
 internal async Task<Review> ReviewSelectionAsync(ItemRef item,ArchiveJobPassword? password,CancellationToken ct)
 {var revision=item.ArchiveRevision;if(revision==null)throw new IOException(item.ArchiveMutationProblem??"Refresh the archive before editing its member.");
  // A revision given as a listing token becomes a concrete revision, which the review then
  // requires the archive to match.
  var (path,profile)=TargetOf(item.Parent);profile=WithPasswordMode(profile,password);var expected=ResolveRevision(item.Parent,revision,ct);
  // If the archive needs its existing password and none was given, the open failure comes back as
  // PasswordRequired.
  var target=await ReviewTargetAsync(path,profile,password,ct,expected).ConfigureAwait(false);
  var member=item.Parent.Scheme=="zip"?_zip.ReviewedMemberPath(target,item,ct):_archives.ReviewedMemberPath(target,item,password,ct);
  // UniqueMember's result is not used here, and Source recomputes it later. When the reviewed
  // profile is unencrypted, any supplied password is disposed so the Review holds no secret.
  ArchiveEditEvidence.UniqueMember(target,member);if(target.Profile.Encryption.Mode==ArchiveEncryptionMode.None){password?.Dispose();password=null;}return new(target,member,password);
 }
 /// <summary>
 /// Rebuilds a review from a stored session record rather than from a listing, so no expected
 /// revision is passed to the target review.
 /// </summary>
 internal async Task<Review> ReviewRetainedAsync(EditSessionRecord record,ArchiveJobPassword? password,CancellationToken ct)
 {if(!record.IsSupported||!record.IsNativeArchive||record.ArchiveProfile is null)throw new NotSupportedException("This retained edit has no supported native archive profile.");
  // The six-argument constructor leaves out the stored encryption settings, so encryption comes
  // only from WithPasswordMode when a password is supplied.
  var stored=record.ArchiveProfile;var profile=new ArchiveWriteProfile(stored.Format,stored.Version,stored.CompressionLevel,stored.DictionaryBytes,stored.SevenZip,stored.Rar5);profile=WithPasswordMode(profile,password);
  // An empty plan with no changes, used only to ask whether this writer can review the archive
  // here.
  var plan=new ArchivePlan(record.ArchivePath,null,Array.Empty<ArchiveChange>(),CompressionLevel.Optimal,false,profile);
  if(!_jobs.CanReviewArchive(plan))throw new IOException(_jobs.ArchiveAvailability(plan).Reason??"This archive writer is unavailable here.");
  // Writer availability is checked first, so an unavailable writer is reported even for an
  // encrypted record that has no password.
  if(record.ArchiveProfile.Encryption.Mode!=ArchiveEncryptionMode.None&&password is null)throw new ArchiveWriteException(ArchiveWriteReason.PasswordRequired,"Enter the archive's existing password to review this edit.");
  var target=await ReviewTargetAsync(record.ArchivePath,profile,password,ct).ConfigureAwait(false);
  if(target.Profile.Encryption.Mode==ArchiveEncryptionMode.None){password?.Dispose();password=null;}return new(target,record.MemberPath,password);
 }
 /// <summary>
 /// The lookup includes the reviewed version identity, so a record made for an earlier version of
 /// the same archive does not match.
 /// </summary>
 internal EditSessionRecord? Find(Review review)=>_sessions.FindArchive(review.Target.Path,review.Target.Profile.Format,review.Target.Native.Version.Identity,review.MemberPath);
 /// <summary>
 /// The session is created while the job manager holds the reviewed archive, and Source passes that
 /// held file to the store.
 /// </summary>
 internal EditSessionRecord Create(Review review,string displayName,CancellationToken ct)=>_jobs.ReadReviewedArchive(review.Target,held=>_sessions.CreateArchive(new Source(this,review,held),displayName,ct),ct);
 internal CommitCheck Check(EditSessionRecord record,Review review)=>EditSessionStore.ReviewArchive(record,review.Target);
 internal ArchivePlan Plan(EditSessionRecord record,Review review,EditCommitCopy copy,bool acceptRebase)=>EditSessionStore.CommitArchivePlan(record,review.Target,copy,acceptRebase);
 /// <summary>
 /// TakePassword hands ownership to the job and leaves the Review without a password, so its
 /// Dispose no longer touches that secret.
 /// </summary>
 internal Job Submit(ArchivePlan plan,Review review,Action<Job> register,string description)=>_jobs.SubmitArchive(plan,review.TakePassword(),QueueMode.Normal,description,register);
 internal static bool HasPublication(Job job)=>job.ArchiveEditPublication!=null;
 // Revalidates and re-reviews the actual published archive before recording the committed edit.
 internal async Task<EditSessionRecord> AcknowledgeAsync(Job job,EditSessionRecord record,EditCommitCopy copy,ArchiveJobPassword? readbackPassword,CancellationToken ct)
 {var published=job.ArchiveEditPublication??throw new IOException("No native publication receipt is available.");
  var profile=published.Profile;
  // An encrypted publication cannot be read back without the password, so this fails early instead
  // of failing at open.
  if(profile.Encryption.Mode!=ArchiveEncryptionMode.None&&readbackPassword is null)throw new IOException("The saved archive password is no longer available for readback.");
  var target=await _jobs.ReviewArchiveUpdateAsync(published.Path,profile,readbackPassword,ct).ConfigureAwait(false);
  // The Review gets its own clone because it is disposed when this method returns, while the
  // caller keeps readbackPassword.
  using var review=new Review(target,record.MemberPath,readbackPassword is null?null:Clone(readbackPassword));
  // The direct-mutation activity stays open for the whole read and commit and is disposed before
  // the review.
  using var activity=_jobs.BeginDirectMutation();return _jobs.ReadReviewedArchive(target,held=>_sessions.CommittedArchive(record,new Source(this,review,held),copy,published,ct),ct);
 }
 // Copies the readback password into a new disposable secret owned by the review.
 private static ArchiveJobPassword Clone(ArchiveJobPassword value)
 {using var grant=value.CreateGrant();return grant.UseOnce(chars=>new ArchiveJobPassword(chars));}
 /// <summary>
 /// ZIP targets need the worker route and a file-system container, whose path becomes the write
 /// target. Other schemes ask the archive provider and use its read-only reason as the error.
 /// </summary>
 private (string Path,ArchiveWriteProfile Profile) TargetOf(Location folder)
 {string path;ArchiveWriteProfile profile;
  if(folder.Scheme=="zip"){
   if(!_zip.UsesWorkerRoute(folder)||folder.Container is not { IsFileSystem:true }c)throw new IOException("This ZIP has no qualified native writer here; extract the member with F5.");
   path=c.Path;profile=ZipProvider.WorkerProfile;
  }else if(!_archives.TryGetWriteTarget(folder,out path,out profile))throw new IOException(_archives.ReadOnlyReason(folder));
  var plan=new ArchivePlan(path,null,Array.Empty<ArchiveChange>(),CompressionLevel.Optimal,false,profile);
  if(!_jobs.CanReviewArchive(plan))throw new IOException(_jobs.ArchiveAvailability(plan).Reason??"This archive writer is unavailable here.");
  return(path,profile);}
 /// <summary>
 /// Strings that are not listing tokens are returned unchanged as concrete revisions.
 /// </summary>
 private string ResolveRevision(Location listing,string revision,CancellationToken ct)
 {if(!ArchiveListingRevision.IsToken(revision))return revision;return listing.Scheme=="zip"?_zip.ResolveListingRevision(revision,ct):_archives.ResolveListingRevision(revision,ct);}
 // Encrypted editing switches to standard encryption and drops CAB options.
 private static ArchiveWriteProfile WithPasswordMode(ArchiveWriteProfile profile,ArchiveJobPassword? password)
 =>password is null?profile:new(profile.Format,profile.Version,profile.CompressionLevel,profile.DictionaryBytes,profile.SevenZip,profile.Rar5,new(ArchiveEncryptionMode.Standard,19));
 // Turns an open failure that needs the existing password into a password request.
 private async Task<ArchiveTargetReview> ReviewTargetAsync(string path,ArchiveWriteProfile profile,ArchiveJobPassword? password,CancellationToken ct,string? expected=null)
 {try{return await _jobs.ReviewArchiveUpdateAsync(path,profile,password,ct,expected:expected).ConfigureAwait(false);}
  catch(ArchiveWriteException ex) when(password is null&&ex.Reason==ArchiveWriteReason.TargetOpenFailed&&ex.Message.Contains("existing password",StringComparison.Ordinal))
  {throw new ArchiveWriteException(ArchiveWriteReason.PasswordRequired,"Enter the archive's existing password to review this edit.",ex);}}
 /// <summary>
 /// Owns at most one password and nulls it out on take or dispose, so no path disposes the same
 /// secret twice.
 /// </summary>
 internal sealed class Review(ArchiveTargetReview target,string memberPath,ArchiveJobPassword? password):IDisposable
 {internal ArchiveTargetReview Target{get;}=target;internal string SourceSha256=>Target.Native.Version.Sha256;internal string MemberPath{get;}=memberPath;internal ArchiveJobPassword? Password{get;private set;}=password;
  /// <summary>
  /// Returns the password and clears the property, so after this call CopyPassword returns null and
  /// Dispose does nothing.
  /// </summary>
  internal ArchiveJobPassword? TakePassword(){var value=Password;Password=null;return value;}
  // Copies the password into a new disposable secret.
  internal ArchiveJobPassword? CopyPassword()
  {if(Password is null)return null;using var grant=Password.CreateGrant();return grant.UseOnce(value=>new ArchiveJobPassword(value));}
  /// <summary>
  /// Disposing is idempotent because Password is set to null.
  /// </summary>
  public void Dispose(){Password?.Dispose();Password=null;}}

 // The one native provider adapter that lets EditSessionStore retain the exact reviewed container.
 private sealed class Source(ArchiveEditHost host,Review review,IArchiveRetainedFile held):IArchiveEditSource
 {public ArchiveTargetReview Target=>review.Target;public ArchiveManifestMember Member{get;}= ArchiveEditEvidence.UniqueMember(review.Target,review.MemberPath);
  /// <summary>
  /// Non-ZIP members are opened with the review's current password, which is null once TakePassword
  /// has run.
  /// </summary>
  public IContentSource OpenContent(CancellationToken ct)=>Target.Profile.Format==ArchiveWriteFormat.Zip
   ?host._zip.OpenReviewedMember(Target,Member.Name,ct)
   :host._archives.OpenReviewedMember(Target,Member.Name,review.Password,ct);
  /// <summary>
  /// Checks the held container against the reviewed native version.
  /// </summary>
  public void ReviewSource(CancellationToken ct) => held.Review(Target.Native,ct);
  /// <summary>
  /// A handle with no stable identity throws instead of returning null.
  /// </summary>
  public string WorkingIdentity(Microsoft.Win32.SafeHandles.SafeFileHandle handle) => host._archives.GetOpenedSourceIdentity(handle) ?? throw new IOException("The private edit file has no stable native identity.");
  /// <summary>
  /// With a directory lease the origin is copied by the lease under the working file's name.
  /// Otherwise the Unix origin is copied onto the working file's handle.
  /// </summary>
  public void PreserveOrigin(FileStream working,EditDirectoryLease? files,string workingPath,CancellationToken ct)
  {if(files!=null){files.CopyOrigin(working,Path.GetFileName(workingPath),Target.Native.Origin,ct);return;}
   ArchiveUnixOrigin.CopyToNewWorkingFile(working.SafeFileHandle,Target.Native.Origin,ct);}}
}
