using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows.Elevation;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

// The adapter's own surface: its construction, the IStorageTransforms entry points, the facts it
// decodes from held handles and the native calls they rest on.
internal sealed partial class WindowsStorageTransforms
{
    private const uint Compressed = 0x800, Encrypted = 0x4000, SparseAttribute = 0x200, SystemAttribute = 0x4;

    /// <summary>
    /// Windows can allocate space in sparse holes when it removes compression, so compression is not removed
    /// from a sparse file longer than 30,000,000,000 bytes.
    /// </summary>
    private const long FirstUnqualifiedSparseRemovalLength = 30_000_000_001L;

    private readonly WindowsEfsKeys _efsKeys = new();
    private readonly bool _qualifyNativeArm64;
    private readonly Action? _compressionSetStartingForQualification;
    private readonly Action<int>? _compressionSetPendingForQualification;
    private readonly Action<StorageAction, bool>? _compressionSetReturnedForQualification;

    /// <param name="qualifyNativeArm64">Whether this build is qualified on a native Arm64 host; otherwise only x64 hosts run changes.</param>
    /// <param name="compressionSetStarting">Qualification hook: runs right before FSCTL_SET_COMPRESSION.</param>
    /// <param name="compressionSetPending">Qualification hook: runs when the call answers ERROR_IO_PENDING.</param>
    /// <param name="compressionSetReturned">Qualification hook: sees the action and whether the call succeeded.</param>
    internal WindowsStorageTransforms(
        bool qualifyNativeArm64 = false,
        Action? compressionSetStarting = null,
        Action<int>? compressionSetPending = null,
        Action<StorageAction, bool>? compressionSetReturned = null)
    {
        _qualifyNativeArm64 = qualifyNativeArm64;
        _compressionSetStartingForQualification = compressionSetStarting;
        _compressionSetPendingForQualification = compressionSetPending;
        _compressionSetReturnedForQualification = compressionSetReturned;
    }

    /// <summary>Whether this process runs on a host the adapter is qualified on: Windows on x64, or Arm64 when qualified.</summary>
    private static bool SupportsHost(bool qualifyNativeArm64) =>
        OperatingSystem.IsWindows() && RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => true,
            Architecture.Arm64 => qualifyNativeArm64,
            _ => false,
        };

    private const string EfsEditionReason =
        "EFS encryption needs Windows Pro, Enterprise or Education; this Windows edition cannot encrypt files with EFS.";

    /// <summary>Whether the Windows edition offers EFS encryption (Home editions, EditionID "Core…", do not).</summary>
    private static readonly Lazy<bool> EfsEdition = new(() =>
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var version = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        return version?.GetValue("EditionID") is string edition && edition.Length > 0 &&
            !edition.StartsWith("Core", StringComparison.OrdinalIgnoreCase);
    });

    public StorageProblem? Unavailable(StorageAction action)
    {
        if (!SupportsHost(_qualifyNativeArm64))
            return Problem(StorageReasonKind.WindowsLimitation, "host-unqualified",
                "NTFS storage changes are qualified only on Windows x64 hosts.");
        return action switch
        {
            StorageAction.Compress or StorageAction.Decompress => null,
            StorageAction.EncryptEfs or StorageAction.DecryptEfs => Problem(StorageReasonKind.LanteZoBoundary, "efs-adapter",
                "EFS changes run through the EFS job adapter."),
            _ => Problem(StorageReasonKind.Unsupported, "action-unsupported", "This storage change is not available."),
        };
    }

    /// <summary>Refuses an EFS action on a host or edition without EFS.</summary>
    private void RequireEfsHost(StorageAction action)
    {
        if (!StorageJournalPolicy.IsEfs(action))
            throw Refuse("efs-action", "Choose an EFS action.");
        if (!SupportsHost(_qualifyNativeArm64) || !EfsEdition.Value)
            throw new StorageInspectionException(Problem(StorageReasonKind.Prerequisite, "efs-build", EfsEditionReason));
    }

    /// <summary>The SID of the account this process runs as: the EFS invoker.</summary>
    private static string? EfsInvoker()
    {
        using var current = WindowsIdentity.GetCurrent();
        return current.User?.Value;
    }

    internal static StorageProblem Problem(StorageReasonKind kind, string code, string message) =>
        new(kind, code, message, kind is not (StorageReasonKind.Unsupported or StorageReasonKind.UnsupportedFilesystem
            or StorageReasonKind.WindowsLimitation or StorageReasonKind.LanteZoBoundary or StorageReasonKind.RefusedPath
            or StorageReasonKind.NotEligible or StorageReasonKind.Prerequisite or StorageReasonKind.Oversized
            or StorageReasonKind.ReadOnly));

    /// <summary>A refusal by LanteZo's storage boundary: nothing was changed.</summary>
    internal static StorageInspectionException Refuse(string code, string message) =>
        new(Problem(StorageReasonKind.LanteZoBoundary, code, message));

    /// <summary>A held object or ancestor no longer is what was reviewed.</summary>
    internal static StorageInspectionException Changed(string code, string message) =>
        new(Problem(StorageReasonKind.IdentityChanged, code, message));

    /// <summary>A failed native call as an inspection failure that keeps its Win32 error.</summary>
    internal static StorageInspectionException NativeFailure(int error, string operation)
    {
        var native = new Win32Exception(error);
        var kind = error switch
        {
            5 => StorageReasonKind.Denied,
            2 or 3 => StorageReasonKind.Missing,
            32 or 33 => StorageReasonKind.Locked,
            50 or 1 => StorageReasonKind.Unsupported,
            _ => StorageReasonKind.Failed,
        };
        return new(Problem(kind, "native-" + error, operation + " failed: " + native.Message), native);
    }

    /// <summary>Whether an object in <paramref name="state"/> still differs from what <paramref name="action"/> asks for.</summary>
    internal static bool NeedsChange(StorageObservationState state, StorageAction action) =>
        state != StorageJournalPolicy.Desired(action);

    /// <summary>Bytes NTFS rewrites when <paramref name="action"/> changes a file with these attributes; 0 when it is already so.</summary>
    internal static long RewriteLength(StorageAction action, uint attributes, long size) => action switch
    {
        StorageAction.Compress when (attributes & Compressed) == 0 => Math.Max(0, size),
        StorageAction.Decompress when (attributes & Compressed) != 0 => Math.Max(0, size),
        StorageAction.EncryptEfs when (attributes & Encrypted) == 0 => Math.Max(0, size),
        StorageAction.DecryptEfs when (attributes & Encrypted) != 0 => Math.Max(0, size),
        _ => 0,
    };

    /// <summary>Offline, pinned, unpinned or recall-on-open/-data-access: a cloud provider or HSM manages the data.</summary>
    internal static bool ManagedAttributes(uint attributes) => (attributes & 0x005D_1000u) != 0;

    private sealed partial record Inspection(StorageObservation Basic, bool ReadOnly, bool SparseFile, long Size);

    /// <summary>The held leaf's storage facts: compression and EFS state, identity and what makes it ineligible.</summary>
    /// <param name="windowsIdentity">The held Windows folder; it and everything inside it is refused.</param>
    /// <param name="checkEncryptionStatus">Also ask Windows whether EFS could encrypt the leaf (FileEncryptionStatus).</param>
    private static Inspection Inspect(NativePath path, StorageObjectIdentity windowsIdentity, CancellationToken ct,
        bool checkEncryptionStatus = true)
    {
        var facts = Facts(path.Leaf.File, path.Volume.Binding, ct);
        if (facts.Identity != path.LeafFacts.Identity)
            throw Changed("review-stale", "The held item no longer is the reviewed object.");
        var inspection = FromFacts(facts, path.Nodes.Select(node => node.Facts.Identity), windowsIdentity);
        if (checkEncryptionStatus && inspection.Basic.Ineligible is null && path.Nodes.Count > 1)
        {
            if (WindowsStorageTransformInterop.EncryptionStatus(EfsStatusPath(path), out var status) && status is 2 or 3 or 4 or 6)
                inspection = inspection with
                {
                    Basic = inspection.Basic with
                    {
                        Ineligible = Problem(StorageReasonKind.NotEligible, $"efs-status-{status}",
                            "Windows reports that this item cannot be encrypted (a system, read-only or root item, or encryption is disabled).")
                    }
                };
        }
        ct.ThrowIfCancellationRequested();
        return inspection;
    }

    /// <summary>The current storage facts read through one held handle, for <paramref name="action"/>.</summary>
    private static StorageObservation Observe(SafeFileHandle handle, StorageObjectIdentity identity,
        IEnumerable<StorageObjectIdentity> ancestry, StorageObjectIdentity volumeRoot, VolumeFacts volume,
        StorageObjectIdentity windowsIdentity, StorageAction action, CancellationToken ct)
    {
        var facts = Facts(handle, volume.Binding, ct);
        if (facts.Identity != identity)
            throw Changed("held-identity-changed", "The held object no longer has its reviewed identity.");
        var chain = ancestry.ToList();
        if (chain.Count == 0 || chain[0] != volumeRoot)
            throw Changed("volume-root-changed", "The held object's ancestry no longer starts at its admitted volume root.");
        return FromFacts(facts, chain, windowsIdentity).For(action);
    }

    private static Inspection FromFacts(NodeFacts facts, IEnumerable<StorageObjectIdentity> ancestry, StorageObjectIdentity windowsIdentity)
    {
        StorageProblem? ineligible =
            facts.DeletePending ? Problem(StorageReasonKind.Changed, "delete-pending", "The item is being deleted.")
            : (facts.Attributes & 0x400u) != 0 ? Problem(StorageReasonKind.Unsupported, "reparse-point",
                "Links, junctions and other reparse points are not changed; select the item they point to.")
            : ManagedAttributes(facts.Attributes) ? Problem(StorageReasonKind.Unsupported, "managed",
                "A cloud or storage provider manages this item's data; LanteZo does not change its storage.")
            : (facts.Attributes & SystemAttribute) != 0 ? Problem(StorageReasonKind.Unsupported, "system-item",
                "Windows system items are not changed.")
            : ancestry.Contains(windowsIdentity) || facts.Identity == windowsIdentity ? Problem(StorageReasonKind.RefusedPath,
                "windows-folder", "Items in the Windows folder are not changed.")
            : null;
        var observation = new StorageObservation(
            (facts.Attributes & Compressed) != 0 ? StorageObservationState.Yes : StorageObservationState.No,
            (facts.Attributes & Encrypted) != 0 ? StorageObservationState.Yes : StorageObservationState.No,
            facts.Identity, facts.IsDirectory, ineligible);
        return new Inspection(observation, (facts.Attributes & 1u) != 0, (facts.Attributes & SparseAttribute) != 0, facts.Size);
    }

    /// <summary>The ordinary path spelling of a held path, rebuilt from its volume and components.</summary>
    private static string EfsStatusPath(NativePath path) =>
        @"\\?\Volume{" + path.Volume.Binding + @"}\" + string.Join('\\', path.Nodes.Skip(1).Select(node => node.Name));

    /// <summary>The held Windows folder (and its ancestors): the adapter refuses it and everything inside it.</summary>
    private NativePath ProtectedWindowsPath(CancellationToken ct)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (!StoragePaths.IsOrdinaryLocalPath(windows))
            throw Refuse("windows-folder-unknown", "The Windows folder could not be established; storage changes are unavailable.");
        return Walk(windows, false, ct);
    }

    private Pin RequirePin(IStorageReviewLease root) =>
        root is Pin pin && ReferenceEquals(pin.Adapter, this)
            ? pin
            : throw new ArgumentException("The storage pin does not belong to this adapter.", nameof(root));

    public IStorageReviewLease InspectRoot(StorageTarget target, StorageAction? action, CancellationToken ct) =>
        InspectPinned(target, action, null, ct);

    /// <summary>Pins an EFS root for the invoking user: its later EFS work must run as the same account.</summary>
    private IStorageReviewLease InspectEfsRoot(StorageTarget target, StorageAction action, CancellationToken ct)
    {
        RequireEfsHost(action);
        return InspectPinned(target, action, EfsInvoker() ?? throw Refuse("efs-invoker", "The invoking Windows account has no SID."), ct);
    }

    private Pin InspectPinned(StorageTarget target, StorageAction? action, string? invokerSid, CancellationToken ct)
    {
        if (StoragePaths.Capture([target.Source])[0] != target)
            throw Refuse("target-spelling", "The storage target does not match its captured original path.");
        using var path = Walk(target.Path, true, ct);
        if (path.LeafFacts.IsDirectory != (target.Source.Kind == EntryKind.Directory))
            throw Changed("kind-changed", "The selected item is no longer the same kind of entry.");
        using var windows = ProtectedWindowsPath(ct);
        var inspection = Inspect(path, windows.LeafFacts.Identity, ct, invokerSid is not null);
        var leaf = path.TakeLeaf();
        try { return new Pin(this, target, inspection, action, leaf, invokerSid); }
        catch { leaf.Dispose(); throw; }
    }

    public StorageObservation? EvaluatePinnedRoot(IStorageReviewLease root, StorageAction? action)
    {
        var pin = RequirePin(root);
        return pin.IsAlive ? pin.Reframe(action) : null;
    }

    public StorageObservation InspectPinnedRoot(IStorageReviewLease root, StorageAction? action, CancellationToken ct)
    {
        var pin = RequirePin(root);
        using var path = Walk(pin.Target.Path, false, ct);
        // The fresh walk and the held pin must both still name the reviewed object.
        if (path.LeafFacts.Identity != pin.Observation.Identity ||
            Facts(pin.Handle.File, path.Volume.Binding, ct).Identity != pin.Observation.Identity)
            throw Changed("review-stale", "The captured path no longer names its original reviewed object.");
        using var windows = ProtectedWindowsPath(ct);
        return pin.Update(Inspect(path, windows.LeafFacts.Identity, ct, false), action);
    }

    public IStorageTraversal OpenReviewedRoot(IStorageReviewLease root, StorageAction action, CancellationToken ct)
    {
        var pin = RequirePin(root);
        if (pin.InvokerSid is not null || StorageJournalPolicy.IsEfs(action))
            throw Refuse("efs-review-action", "An EFS review runs through the EFS job adapter.");
        if (Unavailable(action) is { } unavailable) throw new StorageInspectionException(unavailable);
        var allowance = StorageNativeAllowance.RequireCurrent();
        var path = Walk(pin.Target.Path, false, ct);
        NativePath? windows = null;
        try
        {
            if (path.LeafFacts.Identity != pin.Observation.Identity)
                throw Changed("review-stale", "The captured path no longer names its original reviewed object.");
            windows = ProtectedWindowsPath(ct);
            return new Traversal(this, allowance, pin, pin.Target.Path, path, windows, action);
        }
        catch
        {
            windows?.Dispose();
            path.Dispose();
            throw;
        }
    }

    public IDisposable StartScopeCount(IReadOnlyList<IStorageReviewLease> roots, StorageAction action, StorageScope scope,
        IStorageScopeCountSink sink) =>
        ScopeCount.Start([.. roots.Select(root => (root.Target.Path, root.Observation.IsDirectory))], action, scope, sink);

    /// <summary>The binding an EFS job holds on one reviewed root: a fresh walk of its captured path, checked against the pin.</summary>
    private EfsPathBinding OpenEfsBinding(Pin pin, StorageEfsConsent consent, StorageEfsRecoveryApproval? recovery,
        bool requireRecovery, CancellationToken ct, Func<string, StorageAction, EfsNativeReturn> invoke, int sourceIndex,
        Func<CancellationToken, StorageEfsRecoveryApproval>? resolveRecovery)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(sourceIndex);
        RequireEfsHost(consent.Action);
        if (pin.InvokerSid is null || EfsInvoker() != pin.InvokerSid)
            throw Changed("efs-invoker", "The invoking EFS user changed; create a new review.");
        var path = Walk(pin.Target.Path, false, ct);
        NativePath? windows = null;
        try
        {
            if (path.LeafFacts.Identity != pin.Observation.Identity)
                throw Changed("review-stale", "The captured EFS path no longer names its original reviewed object.");
            windows = ProtectedWindowsPath(ct);
            return new EfsPathBinding(pin, path, windows, consent, invoke, recovery, requireRecovery, resolveRecovery);
        }
        catch
        {
            windows?.Dispose();
            path.Dispose();
            throw;
        }
    }

    /// <summary>The spelling the path-based EFS calls take: the captured original in its extended-length form.</summary>
    private static string EfsApiPath(NativePath path, string captured)
    {
        if (!StoragePaths.IsOrdinaryLocalPath(captured) || path.Nodes.Count < 2)
            throw Refuse("efs-path", "EFS changes need an ordinary local path below a volume root.");
        return captured.StartsWith(@"\\?\", StringComparison.Ordinal) ? captured : @"\\?\" + captured;
    }

    /// <summary>
    /// Checks that the captured spelling still resolves, component by component, to the held objects, so a
    /// path-based EFS call reaches exactly the held item.
    /// </summary>
    private static void ValidateCapturedEfsPath(NativePath path, string captured, CancellationToken ct)
    {
        using var fresh = Walk(captured, false, ct);
        if (fresh.Nodes.Count != path.Nodes.Count || fresh.Volume.Binding != path.Volume.Binding)
            throw Changed("efs-path-changed", "The captured EFS path no longer resolves to the held item.");
        for (var i = 0; i < path.Nodes.Count; i++)
            if (fresh.Nodes[i].Facts.Identity != path.Nodes[i].Facts.Identity)
                throw Changed("efs-path-changed", "The captured EFS path no longer resolves to the held item.");
    }

    /// <summary>
    /// Before the first path-based EFS call: the captured spelling must still name the held objects, and every
    /// held ancestor must still be a plain, unmanaged folder of the same identity.
    /// </summary>
    private static void PromoteEfsGuards(NativePath path, string captured, CancellationToken ct)
    {
        ValidateCapturedEfsPath(path, captured, ct);
        for (var i = 0; i < path.Nodes.Count - 1; i++)
        {
            var current = Facts(path.Nodes[i].Handle.File, path.Volume.Binding, ct);
            if (current.Identity != path.Nodes[i].Facts.Identity || !current.IsDirectory || current.DeletePending ||
                (current.Attributes & 0x400u) != 0 || ManagedAttributes(current.Attributes))
                throw Changed("efs-ancestor-changed", "A held EFS ancestor changed; stop and review the scope.");
        }
    }

    /// <summary>
    /// A decryption that may wait for the user's key (a smart card or a protected key): null when a usable
    /// key of the invoker is associated with the file.
    /// </summary>
    private static StorageProblem? KeyWaitProblem(StorageEfsAssociationSnapshot association, string fileName) =>
        association.HasMatchedCurrentUserKey
            ? null
            : Problem(StorageReasonKind.Prerequisite, "efs-key-wait",
                $"Windows may ask for your EFS key (for example a smart card or key password) to decrypt \"{fileName}\". Continue only when you can provide it.");

    /// <summary>A child whose opened handle does not match what the directory listing reported.</summary>
    private static StorageProblem? CompareCursorEntry(NodeFacts facts, WindowsStorageDirectoryCursor.Entry entry) =>
        facts.IsDirectory != entry.IsDirectory || ((facts.Attributes ^ entry.Attributes) & 0x400u) != 0 ||
        entry.ObjectId is { } id && id != facts.Identity.ObjectId
            ? Problem(StorageReasonKind.Changed, "cursor-entry-changed",
                "The opened child no longer matches its directory entry; it was not changed.")
            : null;

    /// <summary>What an admitted FSCTL_SET_COMPRESSION did, judged by the state observed after it.</summary>
    private static StorageMutationResult ClassifyCompressionOutcome(StorageAction action, StorageObservation before,
        StorageObservation after, WindowsCompression.Call call)
    {
        if (after.Ineligible is { } ineligible)
            return new(before, after, StorageEffect.Unverified, ineligible) { NativeCallAttempted = true };
        if (!NeedsChange(after.Compression, action))
            return new(before, after, StorageEffect.Applied, call.Succeeded ? null
                : Problem(StorageReasonKind.Busy, $"compression-native-{call.Error}",
                    "The requested compression state was observed after a failed native return."))
            { NativeCallAttempted = true };
        return new(before, after, call.Succeeded ? StorageEffect.Unverified : StorageEffect.Failed,
            Problem(call.Succeeded ? StorageReasonKind.Unsupported : StorageReasonKind.Failed, "compression-postcondition",
                call.Succeeded
                    ? "Windows returned success without the requested compression state."
                    : $"Windows did not change the compression state (error {call.Error}: {new Win32Exception(call.Error).Message})."))
        { NativeCallAttempted = true };
    }

    /// <summary>Encrypts or decrypts one path with EFS (EncryptFileW/DecryptFileW) and keeps the Win32 error.</summary>
    private static EfsNativeReturn InvokeEfs(string path, StorageAction action)
    {
        var succeeded = action switch
        {
            StorageAction.EncryptEfs => EncryptFileW(path),
            StorageAction.DecryptEfs => DecryptFileW(path, 0),
            _ => throw new ArgumentOutOfRangeException(nameof(action), "Choose an EFS action."),
        };
        return new EfsNativeReturn(succeeded, succeeded ? 0 : Marshal.GetLastPInvokeError());
    }

    /// <summary>
    /// The allocated ranges of a held file's unnamed data (FSCTL_QUERY_ALLOCATED_RANGES): what removing or
    /// adding compression must leave as holes.
    /// </summary>
    private static unsafe SparseLayout? ReadSparseLayout(SafeFileHandle file, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Span<byte> standard = stackalloc byte[24];
        Query(file, 1 /* FileStandardInfo */, standard, ct);
        long allocation = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(standard);
        long length = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(standard[8..]);
        var ranges = new List<AllocatedRange>();
        long offset = 0;
        var output = new long[2 * 512];
        while (offset < length)
        {
            ct.ThrowIfCancellationRequested();
            long* input = stackalloc long[2];
            input[0] = offset;
            input[1] = length - offset;
            uint returned;
            bool ok;
            fixed (long* buffer = output)
                ok = DeviceIoControl(file, 0x000940CF /* FSCTL_QUERY_ALLOCATED_RANGES */, input, 16, buffer,
                    (uint)(output.Length * sizeof(long)), out returned, 0);
            int error = ok ? 0 : Marshal.GetLastPInvokeError();
            if (!ok && error != 234 /* ERROR_MORE_DATA */) throw NativeFailure(error, "Read the sparse layout");
            int count = (int)(returned / 16);
            for (int i = 0; i < count; i++) ranges.Add(new AllocatedRange(output[2 * i], output[2 * i + 1]));
            if (ok || count == 0) break;
            var last = ranges[^1];
            offset = last.Offset + last.Length;
        }
        return new SparseLayout(length, allocation, [.. ranges]);
    }

    private static unsafe bool GetInfo(SafeFileHandle file, int infoClass, byte* buffer, uint length) =>
        GetFileInformationByHandleEx(file, infoClass, buffer, length);

    private static unsafe bool GetVolume(SafeFileHandle file, char* volumeName, uint volumeNameLength, out uint serial,
        out uint maximumComponent, out uint flags, char* fileSystemName, uint fileSystemNameLength) =>
        GetVolumeInformationByHandleW(file, volumeName, volumeNameLength, out serial, out maximumComponent, out flags,
            fileSystemName, fileSystemNameLength);

    private static unsafe uint FinalPath(SafeHandle file, char* buffer, uint length, uint flags) =>
        GetFinalPathNameByHandleW(file, buffer, length, flags);

    /// <summary>Reads one FILE_FS_* volume information class of a held handle.</summary>
    private static unsafe void QueryVolume(SafeFileHandle file, int infoClass, Span<byte> output, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        output.Clear();
        IoStatus io;
        int status;
        fixed (byte* buffer = &output.GetPinnableReference())
            status = NtQueryVolumeInformationFile(file, &io, buffer, (uint)output.Length, infoClass);
        if (status < 0) throw NativeFailure(RtlNtStatusToDosError(status), "Read the storage volume");
        ct.ThrowIfCancellationRequested();
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool GetFileInformationByHandleEx(SafeFileHandle file, int infoClass, byte* buffer, uint length);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool GetVolumeInformationByHandleW(SafeFileHandle file, char* volumeName, uint volumeNameLength,
        out uint serial, out uint maximumComponent, out uint flags, char* fileSystemName, uint fileSystemNameLength);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static unsafe partial uint GetFinalPathNameByHandleW(SafeHandle file, char* buffer, uint length, uint flags);

    [LibraryImport("ntdll.dll")]
    private static unsafe partial int NtQueryVolumeInformationFile(SafeFileHandle file, IoStatus* io, byte* buffer, uint length, int infoClass);

    [LibraryImport("ntdll.dll")]
    private static partial int RtlNtStatusToDosError(int status);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool DeviceIoControl(SafeFileHandle device, uint code, void* input, uint inputLength,
        void* output, uint outputLength, out uint returned, nint overlapped);

    [LibraryImport("advapi32.dll", EntryPoint = "EncryptFileW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool EncryptFileW(string path);

    [LibraryImport("advapi32.dll", EntryPoint = "DecryptFileW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DecryptFileW(string path, uint reserved);
}

internal sealed partial class WindowsStorageTransforms
{
    internal sealed partial record NodeFacts
    {
        /// <summary>What a reader of the item's contents relies on: kind, length, links and attributes but the archive bit.</summary>
        internal SourceFacts Source => new(IsDirectory, Size, Links, Attributes & ~0x20u);
    }

    internal sealed record SourceFacts(bool IsDirectory, long Size, uint Links, uint Attributes)
    {
        internal bool IsEquivalent(SourceFacts other) => this == other;
    }
}
