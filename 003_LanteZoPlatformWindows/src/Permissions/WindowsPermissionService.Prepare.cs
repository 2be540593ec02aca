using System.ComponentModel;
using System.Runtime.InteropServices;
using LanteZo.Core.Permissions;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows.Elevation;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows.Permissions;

/// <summary>
/// The ordinary route's review of one access-rule change: projected against the inspection, bound
/// to a handle admitted for WRITE_DAC through a fresh walk to the same object, and written by the
/// job through that handle only.
/// </summary>
internal sealed partial class WindowsPermissionService
{
    private const uint WriteDac = 0x00040000;

    /// <summary>One rule change on a file: written with SetSecurityInfo, which keeps the file's inherited rules in step with its folder.</summary>
    internal static (ReviewedPermissionOperation Operation, PermissionSnapshot Expected) Prepare(
        PermissionInspection inspection, ItemRef source, PermissionDraft draft, CancellationToken cancellation) =>
        PrepareCore(inspection, source, draft, false, cancellation);

    /// <summary>
    /// One rule change that reaches a folder alone: written as a whole descriptor with
    /// NtSetSecurityObject, so nothing propagates to what the folder holds.
    /// </summary>
    internal (ReviewedPermissionOperation Operation, PermissionSnapshot Expected) PrepareFolderOnly(
        PermissionInspection inspection, ItemRef source, PermissionDraft draft, CancellationToken cancellation)
    {
        if (!CanReviewFolderOnly(inspection.Snapshot))
            throw new NotSupportedException("A folder-only grant requires a simple, unprotected DACL on a writable local NTFS directory.");
        return PrepareCore(inspection, source, draft, true, cancellation);
    }

    private static (ReviewedPermissionOperation Operation, PermissionSnapshot Expected) PrepareCore(
        PermissionInspection inspection, ItemRef source, PermissionDraft draft, bool folderOnly, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var snapshot = inspection.Snapshot;
        if (EditRefusal(snapshot, WindowsQualifiedWrites.None) is { } refusal)
            throw new NotSupportedException(refusal);
        var directory = snapshot.Binding.Identity.Kind == PermissionObjectKind.Directory;
        // A folder's rules propagate to what it holds unless the change is folder-only, and no
        // propagation boundary is reviewed here.
        if (source.FileSystemPath != snapshot.Subject.RawLocator || draft.Scope != PermissionScope.Objects || draft.Changes.Length != 1
            || draft.Changes[0] is not (AddWindowsAce or ChangeWindowsAce) || directory != folderOnly)
            throw new NotSupportedException("Review one access rule change on the inspected item.");
        var change = draft.Changes[0];
        var (expected, mask, bytes) = folderOnly ? ProjectFolderOnly(snapshot, change, false) : Project(snapshot, change, false, null, false);
        var before = PermissionRevision.Read(snapshot, EditSections)
            ?? throw new IOException("The security sections needed to verify the change are unavailable.");
        var after = PermissionRevision.Read(expected, EditSections)
            ?? throw new IOException("The projected security sections are unavailable.");
        if (after == before) throw new InvalidOperationException("The requested access rules already match.");
        var pin = inspection.TransferLease<WindowsInspectionPin>()
            ?? throw new IOException("The inspection has ended. Inspect the item again.");
        SafeFileHandle? admitted = null;
        try
        {
            // The write handle comes from a fresh walk that must reach the inspected object by the
            // same chain; the inspection's read-only handle is released once it is admitted.
            using (Walk(pin.Root, pin.Names, snapshot.Subject.Authority, cancellation, out admitted, out var chain, out var binding,
                WriteDac, false, false, snapshot.Binding.RemovableMedia))
            {
                if (!SameChain(pin.Chain, chain) || binding != snapshot.Binding)
                    throw new PermissionBindingConflictException("The inspected Windows object or its names changed. Inspect it again.");
            }
            var mutation = new WindowsDiscretionaryMutation(snapshot, pin.Root, pin.Names, pin.Chain, admitted,
                WindowsPermissionToken.CurrentStamp(), change, mask, bytes, null!, null!, false, folderOnly);
            admitted = null;
            try
            {
                // A stale inspection fails here, before an operation is returned.
                mutation.CheckCurrent(EditSections, cancellation);
                var component = new ReviewedPermissionComponent(change, before, after,
                    folderOnly ? "Windows NtSetSecurityObject folder-only DACL" : "Windows SetSecurityInfo DACL");
                return (new ReviewedPermissionOperation(PermissionScope.Objects,
                    [new ReviewedPermissionTarget(source, snapshot.Subject, snapshot.Binding, [component], after, mutation)]), expected);
            }
            catch
            {
                mutation.Dispose();
                throw;
            }
        }
        catch (ReadFailure failure)
        {
            throw ReadError(failure);
        }
        finally
        {
            admitted?.Dispose();
            pin.Dispose();
        }
    }

    private sealed partial class WindowsDiscretionaryMutation
    {
        /// <summary>
        /// Writes the reviewed bytes through the admitted handle, once, and only after CheckCurrent
        /// passed and the held object still has the stamp it checked.
        /// </summary>
        public PermissionMutationReturn Apply(PermissionDelta change, CancellationToken cancellation)
        {
            if (change != _change)
                return new(RejectedBeforeChange: true, Detail: "The change differs from the reviewed one.");
            if (_checked is not { } checkedStamp)
                return new(RejectedBeforeChange: true, Detail: "The held object was not checked before the write.");
            if (cancellation.IsCancellationRequested)
                return new(CanceledBeforeChange: true);
            _checked = null;
            try
            {
                if (ReadStamp(cancellation) != checkedStamp)
                    return new(RejectedBeforeChange: true, BindingConflict: true, Detail: "The held Windows object changed before the write.");
            }
            catch (Exception exception) when (exception is PermissionBindingConflictException or ReadFailure or Win32Exception or IOException)
            {
                return new(RejectedBeforeChange: true, BindingConflict: exception is PermissionBindingConflictException, Detail: exception.Message);
            }
            var error = _descriptorWrite ? WriteDescriptor(_held, _section, _bytes.AsSpan()) : WriteSecurityInfo(_held, _section, _bytes.AsSpan());
            return error == 0 ? new() : new(error, Detail: "Windows refused the security change: " + new Win32Exception(error).Message);
        }
    }

    /// <summary>NtSetSecurityObject with a whole self-relative descriptor; the protection travels in its control.</summary>
    private static unsafe int WriteDescriptor(SafeFileHandle file, uint section, ReadOnlySpan<byte> descriptor)
    {
        fixed (byte* bytes = descriptor)
        {
            var status = NtSetSecurityObject(file, section & 0xFF, bytes);
            return status >= 0 ? 0 : StatusToDosError(status);
        }
    }

    /// <summary>SetSecurityInfo with the SID or ACL the section names, keeping the protection flags of the section.</summary>
    private static unsafe int WriteSecurityInfo(SafeFileHandle file, uint section, ReadOnlySpan<byte> value)
    {
        fixed (byte* bytes = value)
        {
            return (int)SetSecurityInfo(file, 1 /* SE_FILE_OBJECT */, section,
                (section & OwnerInformation) != 0 ? bytes : null, (section & GroupInformation) != 0 ? bytes : null,
                (section & DaclInformation) != 0 ? bytes : null, null);
        }
    }

    [LibraryImport("ntdll.dll")]
    private static unsafe partial int NtSetSecurityObject(SafeFileHandle file, uint information, byte* descriptor);

    [LibraryImport("advapi32.dll")]
    private static unsafe partial uint SetSecurityInfo(SafeFileHandle file, int type, uint information, byte* owner, byte* group,
        byte* dacl, byte* sacl);
}
