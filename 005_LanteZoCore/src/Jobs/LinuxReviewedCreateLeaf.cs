/*
 * Creates one new directory or empty file inside a parent directory, on Linux or macOS only, and
 * only while that parent still matches an earlier DestinationPathReview. CreateDirectory and
 * CreateEmptyFile both call Create. Create pins the parent, checks its filesystem type, and
 * re-verifies the parent before and after creating the child through the parent's descriptor. It
 * then confirms the child's identity and syncs the parent. If anything fails after the item
 * exists, the journal is marked for recovery before the error is rethrown.
 */
using System.Runtime.InteropServices;using Microsoft.Win32.SafeHandles;using LanteZo.Core.Archives.Unix;using LanteZo.Core.FileSystem;
namespace LanteZo.Core.Jobs;
internal static partial class LinuxReviewedCreateLeaf
{
 /// <summary>
 /// Flag values differ by platform; on Linux, NoFollow and DirectoryOnly come from
 /// LinuxOpenFlags.Current.
 /// </summary>
 const int WriteOnly=1;static bool Mac=>OperatingSystem.IsMacOS();static int CreateNew=>Mac?0x00000a00:0xc0;static int NoFollow=>Mac?0x00000100:LinuxOpenFlags.Current.NoFollow;static int CloseOnExec=>Mac?0x01000000:0x80000;static int DirectoryOnly=>Mac?0x00100000:LinuxOpenFlags.Current.Directory;
 internal static void CreateDirectory(DestinationPathReview review,string parentPath,string name,Action checkpoint,JobJournal journal)=>Create(review,parentPath,name,true,checkpoint,journal);
 internal static void CreateEmptyFile(DestinationPathReview review,string parentPath,string name,Action checkpoint,JobJournal journal)=>Create(review,parentPath,name,false,checkpoint,journal);
 static void Create(DestinationPathReview review,string parentPath,string name,bool directory,Action checkpoint,JobJournal journal)
 {
  // Rejects a review that itself creates a directory, a parent path that differs ordinally from
  // the reviewed one, an invalid name, and a name longer than 255 UTF-8 bytes.
  if((!OperatingSystem.IsLinux()&&!OperatingSystem.IsMacOS())||review.CreatesDirectory||!string.Equals(review.Directory,parentPath,StringComparison.Ordinal)||PathUtil.ValidateNewName(name)is not null||System.Text.Encoding.UTF8.GetByteCount(name)>255)throw new IOException("The reviewed item name or parent is unavailable for native creation.");
  var parent=Mac?UnixArchiveNative.PinDirectory(parentPath):LinuxCopyArtifact.OpenAbsoluteDirectory(parentPath);
  // Runs the caller's checkpoint first. It then requires the pinned handle and a fresh lookup of
  // parentPath to be the same non-link directory, with the reviewed identity, mount id and real
  // path.
  void VerifyParent(){checkpoint();var pinned=UnixFiles.Stat(parent);var current=UnixFiles.Stat(parentPath,false);if(!pinned.HasValue||!pinned.Value.IsDirectory||pinned.Value.IsLink||pinned.Value.Identity.ToString()!=review.Identity||current?.Identity!=pinned.Value.Identity||UnixFiles.LinuxMountId(parent)!=review.MountId||UnixFiles.LinuxMountId(parentPath)!=review.MountId||UnixFiles.RealPath(parentPath)!=review.FinalPath)throw new IOException("The reviewed item parent changed before creation.");}
  // parentMayNeedRecovery turns true only after creation succeeds, so earlier failures leave the
  // journal untouched. A new file must be regular, with one link and size zero, before it is
  // synced. The child is then looked up by name and, for a file, matched against the open handle,
  // which catches a swapped entry. After the parent is synced, both parent and child are checked
  // once more.
  try{if((Mac?!UnixIdentifiedRemoval.NativeRenameFileSystem(parent):!JournalRecovery.IsLocalExt4(parentPath,parent)))throw new IOException(Mac?"Reviewed item creation requires a local APFS parent.":"Reviewed item creation requires a local Linux ext4 parent.");VerifyParent();if(UnixFiles.StatChild(parent,name).HasValue)throw new IOException("An item already occupies the reviewed name.");var fd=checked((int)parent.DangerousGetHandle());var parentMayNeedRecovery=false;SafeFileHandle? created=null;try{VerifyParent();if(directory){if(MkdirAt(fd,name,511)!=0)throw new IOException("The reviewed folder could not be created without replacing an item.",Marshal.GetLastPInvokeError());parentMayNeedRecovery=true;}else{var newFd=OpenAt(fd,name,WriteOnly|CreateNew|NoFollow|CloseOnExec,438);if(newFd<0)throw new IOException("The reviewed empty file could not be created without replacing an item.",Marshal.GetLastPInvokeError());created=new SafeFileHandle((nint)newFd,true);parentMayNeedRecovery=true;var createdStat=UnixFiles.Stat(created);if(!createdStat.HasValue||!createdStat.Value.IsRegular||createdStat.Value.IsLink||createdStat.Value.LinkCount!=1||createdStat.Value.Size!=0|| UnixFiles.LinuxMountId(created)!=review.MountId)throw new IOException("The new empty file could not be identified after creation.");UnixArchiveNative.SyncFile(created);}var newStat=UnixFiles.StatChild(parent,name);if(!newStat.HasValue||newStat.Value.IsLink||newStat.Value.IsDirectory!=directory||(!directory&&!newStat.Value.IsRegular)||(created!=null&&UnixFiles.Stat(created)?.Identity!=newStat.Value.Identity)||UnixFiles.LinuxMountIdChild(parent,name)!=review.MountId)throw new IOException("The new item could not be identified after creation.");using var parentSync=OpenForSync(fd);UnixArchiveNative.SyncDirectory(parentSync);VerifyParent();var completedStat=UnixFiles.StatChild(parent,name);if(completedStat?.Identity!=newStat.Value.Identity)throw new IOException("The new item name changed before completion.");}catch{if(parentMayNeedRecovery)journal.RequireRecovery();throw;}finally{created?.Dispose();}}finally{parent.Dispose();}
 }
 /// <summary>
 /// Reopens the parent as "." relative to its descriptor, without following links, giving
 /// SyncDirectory a separate handle that the caller disposes.
 /// </summary>
 static SafeFileHandle OpenForSync(int parentFd){var fd=OpenAt(parentFd,".",DirectoryOnly|NoFollow|CloseOnExec,0);if(fd<0)throw new IOException("The reviewed item parent could not be synced.",Marshal.GetLastPInvokeError());return new SafeFileHandle((nint)fd,true);}
}
