/*
 * Answers access and permission-editing questions for Linux objects held as pinned handles. An
 * effective-access check validates the held object's identity, mount and ACL policy, then reads
 * the calling thread's credentials from procfs. It runs per-mask checks plus a delete-from-parent
 * check, then re-reads every input and rejects the report if anything moved. Broker support hands
 * a duplicated pin of an ext4 item to a separate path, takes statx revisions of it, and forecasts
 * the snapshot a requested change would produce. Constructor switches gate which capabilities the
 * Can* predicates report.
 */
using System.Runtime.InteropServices;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Permissions;

internal sealed partial class LinuxPermissionService : IPermissionService
{
	/// <summary>
	/// Access-check constants: the effective-ID flag for faccessat-style checks and the faccessat2
	/// syscall number.
	/// </summary>
	private const int AtEffectiveAccess = 0x200;
	private const int Faccessat2Number = 439;
	/// <summary>
	/// statvfs-style mount flag bits; only these three are carried into the access report.
	/// </summary>
	private const ulong MountReadOnly = 1, MountNoSetId = 2, MountNoExecute = 8;
	private const ulong AccessMountFlags = MountReadOnly | MountNoSetId | MountNoExecute;
	private const uint UniqueMountId = 16384;

	/// <summary>
	/// Checks run only if the snapshot passes CanCheckAccess and its lease can be taken over. The
	/// transferred lease is disposed once its own CheckEffectiveAccess returns, so the inspection
	/// no longer owns it.
	/// </summary>
	internal LinuxAccessReport CheckEffectiveAccess(PermissionSubject subject, CancellationToken cancellation)
	{
		using var inspection = Inspect(subject, PermissionSections.None, cancellation);
		if (!CanCheckAccess(inspection.Snapshot))
			throw new NotSupportedException(inspection.Snapshot.BindingProblem ?? "The current-process access check is unavailable for this object.");
		var retained = inspection.TransferLease<LinuxBoundPermission>() ?? throw new NotSupportedException(inspection.Snapshot.BindingProblem ?? "LanteZo could not bind the object for the access check.");
		using (retained) return retained.CheckEffectiveAccess(cancellation);
	}

	/// <summary>
	/// The before and after comparisons make the result a consistent snapshot. If the object, its
	/// mount, mount flags, namespace, credentials or parent stamp differ between the two reads, a
	/// PermissionBindingConflictException replaces the report.
	/// </summary>
	private static LinuxAccessReport CheckBoundAccess(SafeFileHandle pin, PermissionBinding binding, string[] names,
		Stamp[] ancestry, bool additionalFileSystems,
		Func<Dictionary<ulong, Mount>, CancellationToken, Stamp?, bool> namespaceMatches,
		CancellationToken cancellation)
	{
		// The parent handle comes from the delete check through state and is disposed in finally,
		// even when revalidation throws.
		SafeFileHandle? parent = null;
		try
		{
			using var proc = OpenOwnProc(out var pid, cancellation);
			var mounts = ReadMounts(proc, pid, cancellation);
			var stamp = ReadStamp(pin, "", false);
			var (deviceId, inodeId, mountId, fileType) = stamp.Identity;
			// The last ancestry entry is the stamp recorded at binding time; the freshly read
			// stamp must match its device, inode, mount and type.
			var (currentDeviceId, currentInodeId, currentMountId, currentFileType) = ancestry[^1].Identity;
			// A missing ChangeTime in the valid mask is treated as a conflict, because the later
			// stamp equality test relies on it to detect changes.
			if (deviceId != currentDeviceId || inodeId != currentInodeId || mountId != currentMountId
				|| fileType != currentFileType || (stamp.Valid & ChangeTime) == 0 || !namespaceMatches(mounts, cancellation, stamp))
				throw new PermissionBindingConflictException("The original object or its access path changed before the check.");
			var admittedMount = AdmitMount(pin, stamp, mounts, binding.MountRoot, additionalFileSystems, false, false);
			if (admittedMount.FileSystem != binding.FileSystem || admittedMount.PosixAclDisabled != binding.PosixAclDisabled)
				throw new PermissionBindingConflictException("The mounted filesystem or its ACL policy changed before the check.");
			var mountFlags = VerifiedMountFlags(pin, admittedMount.FileSystem, false) & AccessMountFlags;
			var credentials = ReadAccessCredentials(proc, pid);
			var childIteration = stamp.FileKind == DirectoryType;
			var checkedAt = DateTimeOffset.UtcNow;
			// The capacity must equal the number of checks added, or MoveToImmutable throws. A
			// directory adds 3 mask checks, the combined write-and-search check and the delete
			// check, giving 5; a file adds 3 plus delete, giving 4.
			var checks = System.Collections.Immutable.ImmutableArray.CreateBuilder<PermissionAccessCheck>(childIteration ? 5 : 4);
			var state = new FixedFunctionState { pin = pin, cancellation = cancellation, names = names, ancestry = ancestry, additionalFileSystems = additionalFileSystems };
			// Masks follow the rwx order: 4 is read or list, 2 is write, 1 is execute or search,
			// and 3 means write plus search on a directory.
			checks.Add(Check(childIteration ? "List names" : "Read content", 4, ref state));
			checks.Add(Check(childIteration ? "Write permission on this directory" : "Write content", 2, ref state));
			checks.Add(Check(childIteration ? "Search known names" : "Execute permission", 1, ref state));
			if (childIteration) checks.Add(Check("Write and search together", 3, ref state));
			Stamp? afterParent = null;
			checks.Add(CheckDeleteFromParent(mounts, stamp, credentials, ref afterParent, ref state));
			parent = state.parent;
			// Mounts, credentials, mount flags, stamp, namespace and parent stamp are all read a
			// second time here and compared to the first reading.
			var afterMounts = ReadMounts(proc, pid, cancellation);
			if (!credentials.Equals(ReadAccessCredentials(proc, pid))
				|| !admittedMount.Equals(AdmitMount(pin, stamp, afterMounts, binding.MountRoot, additionalFileSystems, false, false))
				|| (VerifiedMountFlags(pin, admittedMount.FileSystem, false) & AccessMountFlags) != mountFlags
				|| ReadStamp(pin, "", false) != stamp || !namespaceMatches(afterMounts, cancellation, stamp)
				|| (parent is not null && ReadStamp(parent, "", false) != afterParent))
				throw new PermissionBindingConflictException("The object, credentials or mount changed during the access check.");
			return new LinuxAccessReport(binding.Identity, checkedAt,
				credentials.EffectiveUid, credentials.EffectiveGid, credentials.FileSystemUid, credentials.FileSystemGid,
				System.Collections.Immutable.ImmutableArray.Create(credentials.Groups.Split(' ', StringSplitOptions.RemoveEmptyEntries)),
				credentials.Capabilities, admittedMount.ReadOnly || (mountFlags & MountReadOnly) != 0,
				(mountFlags & MountNoExecute) != 0, (mountFlags & MountNoSetId) != 0, checks.MoveToImmutable());
		}
		catch (ReadFailure failure) { throw new IOException(failure.Message, failure); } finally { parent?.Dispose(); }
	}

	/// <summary>
	/// Walks pid, then task, then the current thread id, then status through opened handles rather
	/// than one path string, so the values are the calling thread's own credentials. On Linux these
	/// can differ between threads.
	/// </summary>
	private static AccessCredentials ReadAccessCredentials(SafeFileHandle proc, string pid)
	{
		using var process = OpenProcChild(proc, pid, DirectoryPinFlags);
		using var tasks = OpenProcChild(process, "task", DirectoryPinFlags);
		using var thread = OpenProcChild(tasks, GetTid().ToString(System.Globalization.CultureInfo.InvariantCulture), DirectoryPinFlags);
		using var status = OpenProcChild(thread, "status", LinuxOpenFlags.CloseOnExec | LinuxOpenFlags.Current.NoFollow);
		using var reader = new StreamReader(new FileStream(status, FileAccess.Read));
		string[]? uid = null, gid = null;
		string? groups = null, cap = null;
		string? line;
		// Strips the five-character "Uid:\t" or "Gid:\t" prefix and splits the tab-separated
		// values.
		string[] ids(string line) => line[5..].Split('\t', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		while ((line = reader.ReadLine()) is not null)
		{
			if (line.StartsWith("Uid:\t", StringComparison.Ordinal)) uid = ids(line);
			if (line.StartsWith("Gid:\t", StringComparison.Ordinal)) gid = ids(line);
			if (line.StartsWith("Groups:\t", StringComparison.Ordinal)) groups = line[8..].Trim();
			if (line.StartsWith("CapEff:\t", StringComparison.Ordinal)) cap = line[8..].Trim();
			// Returns as soon as all four lines are seen. Uid and Gid need exactly four fields;
			// the second is the effective ID and the fourth the filesystem ID. CapEff must parse
			// as hex. If the stream ends first, an IOException is thrown.
			if (uid is { Length: 4 } && gid is { Length: 4 } && groups is not null && cap is { Length: > 0 }
				&& ulong.TryParse(cap, System.Globalization.NumberStyles.AllowHexSpecifier,
					System.Globalization.CultureInfo.InvariantCulture, out _))
				return new AccessCredentials(uid[1], gid[1], uid[3], gid[3], groups, cap);
		}
		throw new IOException("LanteZo could not observe the thread's access credentials in procfs.");
	}

	[System.Runtime.InteropServices.DllImport("libc", EntryPoint = "gettid", ExactSpelling = true)]
	private static extern int GetTid();
	[System.Runtime.InteropServices.DllImport("libc", EntryPoint = "getpid", ExactSpelling = true)]
	private static extern int GetPid();
	[System.Runtime.InteropServices.DllImport("libc", EntryPoint = "geteuid", ExactSpelling = true)]
	private static extern uint GetEffectiveUid();
	[System.Runtime.InteropServices.DllImport("libc", EntryPoint = "getegid", ExactSpelling = true)]
	private static extern uint GetEffectiveGid();
	/// <summary>
	/// Raw fcntl taking a command and a lowest acceptable descriptor number; SetLastError keeps
	/// errno readable by callers.
	/// </summary>
	[System.Runtime.InteropServices.LibraryImport("libc", EntryPoint = "fcntl", SetLastError = true)]
	private static partial int DuplicateBrokerPin(SafeFileHandle pin, int command, int minimum);

	/// <summary>
	/// Refuses non-Linux, non-x64, root (effective uid 0) and non-ext4 bindings before taking the
	/// lease. The lease is disposed after duplication, so the returned target owns its own pin.
	/// Changed or Inaccessible read failures become binding conflicts; other read failures become
	/// IOException.
	/// </summary>
	internal static LinuxBrokerTarget TakeBrokerTarget(PermissionInspection inspection, CancellationToken cancellation)
	{
		cancellation.ThrowIfCancellationRequested();
		if (!OperatingSystem.IsLinux() || RuntimeInformation.ProcessArchitecture != Architecture.X64 || GetEffectiveUid() == 0
			|| inspection.Snapshot.Binding?.FileSystem != "ext4") throw new NotSupportedException("The permissions broker requires an unelevated Linux x64 LanteZo and a bound ext4 item.");
		using var retained = inspection.TransferLease<LinuxBoundPermission>()
			?? throw new PermissionBindingConflictException("The original item is no longer bound. Review it again.");
		try { return retained.DuplicateBrokerTarget(cancellation); }
		catch (ReadFailure failure) when (failure.Status is PermissionReadStatus.Changed or PermissionReadStatus.Inaccessible) { throw new PermissionBindingConflictException(failure.Message); }
		catch (ReadFailure failure) { throw new IOException(failure.Message, failure); }
	}

	/// <summary>
	/// Offsets follow the kernel statx structure: mask at 0, attributes at 8, nlink 16, uid 20, gid
	/// 24, mode 28, inode 32, size 40, attributes mask 56, ctime 96/104, mtime 112/120, device
	/// major/minor 136/140, mount id 144. The buffer is zeroed first, and every requested field
	/// must be reported in the returned mask. Otherwise the revision is rejected.
	/// </summary>
	internal static unsafe LinuxBrokerStamp ReadBrokerStamp(LinuxBrokerTarget target)
	{
		const uint requestedFields = Type | Mode | Links | Uid | Gid | ModifyTime | ChangeTime | Inode | Size | UniqueMountId;
		byte* bytes = stackalloc byte[256];
		new Span<byte>(bytes, 256).Clear();
		if (Statx(target.Pin, "", AtEmptyPath, requestedFields, bytes) != 0
			|| (((uint*)bytes)[0] & requestedFields) != requestedFields)
			throw new PermissionBindingConflictException("The original object's native revision could not be corroborated.");
		var identity = new LinuxBrokerIdentity(
			((ulong*)(bytes + 144))[0], ((ulong*)(bytes + 32))[0], ((uint*)(bytes + 136))[0],
			((uint*)(bytes + 140))[0], (ushort)(((ushort*)(bytes + 28))[0] & 0xF000));
		if (identity != target.Identity) throw new PermissionBindingConflictException("The original broker subject changed.");
		return new LinuxBrokerStamp(identity, ((ushort*)(bytes + 28))[0],
			((uint*)(bytes + 20))[0], ((uint*)(bytes + 24))[0], ((uint*)(bytes + 16))[0],
			((ulong*)(bytes + 40))[0], ((ulong*)(bytes + 8))[0], ((ulong*)(bytes + 56))[0],
			((long*)(bytes + 96))[0], ((uint*)(bytes + 104))[0], ((long*)(bytes + 112))[0], ((uint*)(bytes + 120))[0]);
	}

	internal static PermissionSnapshot PreviewBrokerChange(
		PermissionSnapshot snapshot, PermissionDelta change, bool acceptSetIdClear)
	{
		var binding = snapshot.Binding;
		// Both immutable and append-only bits must be known, so the route can tell whether
		// protection blocks the change.
		if (binding is not { ReadOnly: false, FileSystem: "ext4", LinkCount: > 0 }
			|| snapshot.Flags.Value is not PermissionFlagsValue flags
			|| (flags.KnownBits & (LinuxPermissionService.ImmutableInode | LinuxPermissionService.AppendOnlyInode)) != (LinuxPermissionService.ImmutableInode | LinuxPermissionService.AppendOnlyInode))
			throw new NotSupportedException("The authorization route requires the original bound writable ext4 item.");
		if (change is ChangePermissionFlags flagChange)
		{
			// A protection-flag edit needs every inode flag bit known, touches only the two
			// protection bits, and sets no bit outside the touched mask.
			if (flags.KnownBits != uint.MaxValue || flagChange.TouchedBits == 0
				|| (flagChange.TouchedBits & ~(LinuxPermissionService.ImmutableInode | LinuxPermissionService.AppendOnlyInode)) != 0
				|| (flagChange.Bits & ~flagChange.TouchedBits) != 0)
				throw new NotSupportedException("Review one immutable or append-only change with the complete inode flags.");
			return snapshot with
			{
				Flags = snapshot.Flags with
				{
					Value = flags with { Bits = flags.Bits & ~flagChange.TouchedBits | flagChange.Bits }
				}
			};
		}
		// Every other change kind requires the object not to be immutable or append-only.
		RequireUnprotected(snapshot);
		return change switch
		{
			ChangePermissionMode mode when mode.Bits <= 0xFFF && mode.TouchedBits <= 0xFFF =>
				ForecastMode(snapshot, mode, acceptSetIdClear, out _, true),
			ChangePosixAcl acl when !acl.IsDefault => ForecastAccess(snapshot, acl, acceptSetIdClear, true),
			ChangePosixAcl acl => ForecastDefaults(snapshot, acl),
			AssignPermissionPrincipal principal => PreviewBrokerOwnership(snapshot, principal, acceptSetIdClear),
			_ => throw new NotSupportedException("This operation has no authorized Linux editor.")
		};
	}

	/// <summary>
	/// Validates the principal as a local numeric id of the right kind. For regular files it also
	/// forecasts the set-ID clearing and capability removal that an ownership change causes.
	/// </summary>
	private static PermissionSnapshot PreviewBrokerOwnership(PermissionSnapshot snapshot,
		AssignPermissionPrincipal change, bool acceptSetIdClear)
	{
		ValidateKnownAcl(snapshot);
		var principal = change.Principal;
		var observed = change.IsOwner ? snapshot.Owner : snapshot.Group;
		if (principal.Kind != (change.IsOwner ? PrincipalKind.User : PrincipalKind.Group)
			|| principal.Authority != snapshot.Subject.Authority.Id
			|| !uint.TryParse(principal.Id, System.Globalization.NumberStyles.None,
				System.Globalization.CultureInfo.InvariantCulture, out var candidate) || candidate == uint.MaxValue)
			throw new ArgumentException("Enter a local numerical account ID from 0 to 4294967294.");
		var forecast = observed.Value == principal ? snapshot
			: change.IsOwner ? snapshot with { Owner = observed with { Value = principal } }
			: snapshot with { Group = observed with { Value = principal } };
		if (snapshot.Binding!.Identity.Kind != PermissionObjectKind.File) return forecast;
		if (snapshot.FileCapabilities?.Status
			is not PermissionReadStatus.Present and not PermissionReadStatus.Absent)
			throw new NotSupportedException("Ownership changes require readable file capability evidence.");
		var modeBits = snapshot.Mode.Value!.Value;
		// Set-user-ID is always cleared; set-group-ID only when group execute is set. For example,
		// 06750 (0xDE8) becomes 0750 (0x1E8), while 02740 keeps its set-group-ID bit.
		var cleared = (ushort)(modeBits
			& ~(SetUserId | ((modeBits & GroupExecute) is not 0 ? SetGroupId : 0)));
		if (!acceptSetIdClear && (modeBits & SetIdBits & ~cleared) is not 0)
			throw new InvalidOperationException("Review and accept clearing the existing set-ID bits before applying.");
		// Clearing is applied even when the principal equals the observed one, and capabilities
		// are forecast as absent.
		return forecast with
		{
			Mode = snapshot.Mode with { Value = cleared },
			FileCapabilities = snapshot.FileCapabilities with
			{ Status = PermissionReadStatus.Absent, Value = null }
		};
	}


	private const string Source = "Linux statx", AclSource = "Linux POSIX ACL xattr";
	/// <summary>
	/// These qualification switches are fixed at construction and gate the Can* predicates; each
	/// defaults to off.
	/// </summary>
	private bool qualifyDefaultWrites, qualifyAccessChecks, qualifyGroupWrites, qualifyModeTrees;
	private bool qualifyAclResets, qualifyAdditionalFileSystems, qualifyProtectionWrites, qualifyMountProjections;

	public LinuxPermissionService(bool qualifyDefaultWrites = false, bool qualifyAccessChecks = false,
		bool qualifyGroupWrites = false, bool qualifyModeTrees = false, bool qualifyAclResets = false,
		bool qualifyAdditionalFileSystems = false, bool qualifyProtectionWrites = false,
		bool qualifyMountProjections = false)
	{
		this.qualifyDefaultWrites = qualifyDefaultWrites;
		this.qualifyAccessChecks = qualifyAccessChecks;
		this.qualifyGroupWrites = qualifyGroupWrites;
		this.qualifyModeTrees = qualifyModeTrees;
		this.qualifyAclResets = qualifyAclResets;
		this.qualifyAdditionalFileSystems = qualifyAdditionalFileSystems;
		this.qualifyProtectionWrites = qualifyProtectionWrites;
		this.qualifyMountProjections = qualifyMountProjections;
	}

	/// <summary>
	/// AT_* statx flags and O_PATH; pins are opened path-only and never follow a final symlink.
	/// </summary>
	private const int AtEmptyPath = 0x1000, AtNoAutomount = 0x800, AtStatxDontSync = 0x4000, OPath = 0x200000;
	private static int PinFlags => OPath | 0x80000 | LinuxOpenFlags.Current.NoFollow;
	private static int DirectoryPinFlags => PinFlags | LinuxOpenFlags.Current.Directory;
	/// <summary>
	/// statx mask bits. IdentityFields covers what identifies an object; Fields adds what detects a
	/// revision.
	/// </summary>
	private const uint Type = 0x1, Mode = 0x2, Links = 0x4, Uid = 0x8, Gid = 0x10, ModifyTime = 0x40,
		ChangeTime = 0x80, Inode = 0x100, Size = 0x200, MountId = 0x1000, IdentityFields =
			Type | Inode | MountId, Fields = IdentityFields | Mode | Links | Uid | Gid | ModifyTime | ChangeTime | Size;
	private const ushort DirectoryType = 0x4000, FileType = 0x8000;
	private const int NoAttribute = 61, Unsupported = 95, Range = 34;
	private const string CapabilitiesAttribute = "security.capability", CapabilitiesSource = "Linux security.capability on the retained object";
	/// <summary>
	/// Mode bits: rwx for all classes, group execute, set-user-ID, set-group-ID, and the full
	/// 12-bit permission range.
	/// </summary>
	private const ushort RegularModeBits = 0x1FF, GroupExecute = 0x8, SetUserId = 0x800, PermissionBits = 0xFFF, SetGroupId = 0x400,
		SetIdBits = SetGroupId | SetUserId;
	private const string AccessAttribute = "system.posix_acl_access", DefaultAttribute = "system.posix_acl_default";
	private const PermissionSections FileSecurity = PermissionSections.Owner | PermissionSections.Group
		| PermissionSections.Mode | PermissionSections.Access;

	/// <summary>
	/// Inode protection flags read and written through the GETFLAGS and SETFLAGS ioctls below.
	/// </summary>
	internal const uint ImmutableInode = 0x10, AppendOnlyInode = 0x20, InodeProtection = ImmutableInode | AppendOnlyInode;
	private const uint ImmutableCapability = 1u << 9;
	private const ulong GetInodeFlags = 0x8008_6601, SetInodeFlags = 0x4008_6602;
	private const string FlagSource = "Linux FS_IOC_GETFLAGS on the held inode", ClearProtectionFirst = "Review explicitly clearing immutable and append-only protection before changing this object's permissions.";
	internal const int ModeTreeTargetLimit = 96;
	private const int ModeTreeListingLimit = 4096;
	/// <summary>
	/// 24 MiB budget for ACL previews in a mode tree.
	/// </summary>
	private const long ModeTreeAclPreviewBytes = 24 << 20;

	/// <summary>
	/// Unlike the other predicates, this one has no qualification switch; it needs a POSIX ACL
	/// model and no mode-review refusal.
	/// </summary>
	internal bool CanEditAccessAcl(PermissionSnapshot snapshot) =>
		snapshot.Model is PermissionModel.PosixAcl && ModeReviewRefusal(snapshot) is null;

	internal bool CanEditDefaults(PermissionSnapshot snapshot) =>
		qualifyDefaultWrites && snapshot.Binding?.Identity.Kind is PermissionObjectKind.Directory &&
		CanEditAccessAcl(snapshot);

	/// <summary>
	/// `is ... or ...` patterns bind tighter than &amp;&amp;, so this requires the switch, a mode
	/// or ACL model, and a file, directory or symlink binding.
	/// </summary>
	internal bool CanCheckAccess(PermissionSnapshot snapshot) =>
		qualifyAccessChecks && snapshot.Model is PermissionModel.PosixAcl or PermissionModel.UnixMode &&
		snapshot.Binding?.Identity.Kind is PermissionObjectKind.File or PermissionObjectKind.Directory
			or PermissionObjectKind.Symlink;

	/// <summary>
	/// Group edits need capability evidence read as present or absent, since ownership changes on
	/// files alter capabilities.
	/// </summary>
	internal bool CanEditGroup(PermissionSnapshot snapshot) =>
		qualifyGroupWrites && snapshot.FileCapabilities?.Status
			is PermissionReadStatus.Present or PermissionReadStatus.Absent
		&& ModeReviewRefusal(snapshot) is null;

	internal bool CanEditModeTree(PermissionSnapshot snapshot) =>
		qualifyModeTrees && snapshot.Binding?.Identity.Kind is PermissionObjectKind.Directory &&
		ModeReviewRefusal(snapshot) is null;
}
