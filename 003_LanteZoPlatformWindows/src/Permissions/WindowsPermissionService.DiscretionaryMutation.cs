/*
 * Keeps a handle to an object whose permissions were already reviewed, and checks it again before
 * and after a write. CheckCurrent first compares the current token stamp with the captured one. It
 * then reads security through the held handle, between two stamp reads. Finally it walks the
 * original root and names again to confirm they still reach the same object, and only then records
 * the stamp in _checked. Observe flushes, rereads through the held handle and reports whether the
 * name or folder moved. It reports PossiblyChanged whenever FlushRefusal returns a message. The
 * records around it carry the pinned handle and its chain, the stamps used to detect change, and a
 * read failure with a status.
 */
using System;
using System.ComponentModel;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using LanteZo.Core.Permissions;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows.Permissions;

/// <summary>
/// Native Windows permission reads and writes.
/// </summary>
internal sealed partial class WindowsPermissionService : IPermissionService
{
    /// <summary>
    /// Bundles the open handle with the path parts and the stamp chain seen during inspection.
    /// Disposing the pin closes only the handle.
    /// </summary>
    private sealed record WindowsInspectionPin(
        SafeFileHandle File,
        string Root,
        string[] Names,
        FileStamp[] Chain) : IDisposable
    {
        public void Dispose() => File.Dispose();
    }

    /// <summary>
    /// Carries a PermissionReadStatus and an optional native error code alongside the message.
    /// ObserveHeld turns it into another exception through ReadError, and CheckNamespace sorts it
    /// by status.
    /// </summary>
    private sealed class ReadFailure : Exception
    {
        public ReadFailure(PermissionReadStatus status,
            string message,
            int? error = null) : base(message)
        {
            Status = status;
            Error = error;
        }

        internal PermissionReadStatus Status
        {
            get;
        }
        internal int? Error
        {
            get;
        }
    }

    /// <summary>
    /// Record struct equality means two stamps match only when identity, attributes, change time,
    /// link count, size and modified ticks all agree. One differing field, such as a size going
    /// from 10 to 11, counts as a change.
    /// </summary>
    private readonly record struct FileStamp(
        PermissionIdentity Identity,
        uint Attributes,
        long ChangeTime,
        uint Links,
        long Size,
        long? ModifiedUtcTicks);

    internal sealed record InheritanceParent(
        PermissionIdentity Identity,
        PermissionRevision Revision,
        WindowsDacl Acl,
        string Locator);

    private sealed partial class WindowsDiscretionaryMutation
        : IBoundPermissionMutation
    {
        private PermissionSnapshot _original;
        private string _root;
        private string[] _names;
        private FileStamp[] _inspectedChain;
        /// <summary>
        /// Owned by this instance and closed by Dispose. Every read goes through this handle rather
        /// than reopening the path.
        /// </summary>
        private SafeFileHandle _held;
        private WindowsPermissionToken.Stamp _token;
        private PermissionDelta _change;
        private uint _section;
        private ImmutableArray<byte> _bytes;
        private PropagationBoundary _boundary;
        private InheritanceParent _inheritanceParent;
        private bool _captured;
        private bool _descriptorWrite;
        /// <summary>
        /// Stamp from the last successful CheckCurrent. It stays null until a check passes.
        /// </summary>
        private FileStamp? _checked;

        public WindowsDiscretionaryMutation(
            PermissionSnapshot original, string root,
            string[] names, FileStamp[] inspectedChain,
            SafeFileHandle admitted, WindowsPermissionToken.Stamp token,
            PermissionDelta reviewedChange, uint section,
            ImmutableArray<byte> bytes, PropagationBoundary boundary,
            InheritanceParent inheritanceParent, bool captured,
            bool descriptorWrite)
        {
            _original = original;
            _root = root;
            _names = names;
            _inspectedChain = inspectedChain;
            _held = admitted;
            _token = token;
            _change = reviewedChange;
            _section = section;
            _bytes = bytes;
            _boundary = boundary;
            _inheritanceParent = inheritanceParent;
            _captured = captured;
            _descriptorWrite = descriptorWrite;
        }

        public PermissionSnapshot CheckCurrent(
            PermissionSections sections,
            CancellationToken cancellation)
        {
            // Cleared first, so a check that throws leaves no stamp from an earlier pass.
            _checked = null;
            if (WindowsPermissionToken.CurrentStamp() != _token)
                throw new PermissionBindingConflictException(
                    "The ordinary Windows token changed before the write.");
            var current = ObserveHeld(sections, cancellation,
                out var held);
            // `is not true` rejects both false (the namespace moved or was refused) and null (it
            // could not be rechecked).
            if (CheckNamespace(held, cancellation) is not true)
                throw new PermissionBindingConflictException(
                    "The reviewed object or its original namespace could not be verified.");
            _checked = held;
            return current;
        }

        public PermissionMutationReturn Apply(
            PermissionDelta change)
            => Apply(change, CancellationToken.None);

        public PermissionReadBack Observe(
            PermissionSections sections)
        {
            // The flush result is taken before the read-back, so a refused flush marks whatever is
            // read as possibly changed.
            var flush = WindowsPermissionService.FlushRefusal(
                _root, _names, _original.Subject.Authority,
                CancellationToken.None, _original.Binding);
            var current = ObserveHeld(sections,
                CancellationToken.None, out var held);
            var namespaceCurrent = CheckNamespace(held,
                CancellationToken.None);
            // Only a definite false counts as moved. Null means unknown and gets its own message
            // below.
            var moved = namespaceCurrent == false;
            if (flush is not null)
                return new(current,
                    PermissionVerification.PossiblyChanged,
                    moved, flush, false, null);
            return new(current,
                PermissionVerification.Verified, moved,
                namespaceCurrent == false
                    ? "Security was read back on the original object. Its name or folder changed during the call."
                    : namespaceCurrent is null
                        ? "Security was read back on the held object. Its original name could not be rechecked."
                        : null, false, null);
        }

        private PermissionSnapshot ObserveHeld(
            PermissionSections sections,
            CancellationToken cancellation,
            out FileStamp held)
        {
            try
            {
                held = ReadStamp(cancellation);
                // The link count is taken from the fresh stamp, because the reviewed identity can
                // hold while hard links are added or removed.
                var heldBinding = _original.Binding with
                {
                    LinkCount = held.Links
                };
                // The base snapshot marks the requested sections Unavailable, with a route
                // message, before the held descriptor is read into it.
                var read = WindowsPermissionService.ReadHeldDescriptor(
                    PermissionSnapshots.Create(_original.Subject,
                        _original.Model, heldBinding, sections,
                        DateTimeOffset.UtcNow,
                        Source,
                        PermissionReadStatus.Unavailable,
                        "This section is unavailable on the active permissions route."), sections,
                    _held, cancellation);
                // A second stamp read brackets the descriptor read. Any field that differs means
                // the security may belong to a changed object.
                if (ReadStamp(cancellation) != held)
                    throw new PermissionBindingConflictException(
                        "The held Windows object changed while reading security.");
                return read;
            }
            catch (ReadFailure exception)
            {
                throw ReadError(exception);
            }
            catch (Win32Exception exception)
            {
                // Native failures are rethrown as IOException, keeping the original as the inner
                // exception.
                throw new IOException("The held Windows object could not be verified.",
                    exception);
            }
        }

        private FileStamp ReadStamp(CancellationToken cancellation)
        {
            var id = _original.Binding.Identity;
            // The handle is screened against the reviewed mount instance and folder kind. Its
            // identity must still equal the one bound at review.
            var held = WindowsPermissionService.Screen(_held,
                id.MountInstance,
                id.Kind == PermissionObjectKind.Folder,
                _original.Subject.Authority, cancellation, true, false);
            if (held.Identity != id)
                throw new PermissionBindingConflictException(
                    "The security handle did not identify the reviewed object.");
            return held;
        }

        private bool? CheckNamespace(FileStamp held,
            CancellationToken cancellation)
        {
            try
            {
                SafeFileHandle directory = null;
                SafeFileHandle file = null;
                FileStamp[] chain;
                PermissionBinding binding;
                try
                {
                    // Reopens the path from the root with the same file system and removable-media
                    // settings as the original binding. It yields a fresh chain and binding to
                    // compare.
                    directory = WindowsPermissionService.Walk(_root, _names,
                        _original.Subject.Authority,
                        cancellation, out file, out chain, out binding,
                        0, false, _original.Binding.FileSystem == "ReFS",
                        _original.Binding.RemovableMedia);
                    // All three must hold: the chain still matches inspection, the binding is
                    // unchanged, and the last link is the very stamp read through the held handle.
                    return WindowsPermissionService.SameChain(_inspectedChain, chain)
                        && binding == _original.Binding
                        && chain[^1] == held;
                }
                finally
                {
                    // The null checks cover Walk throwing before it assigns either handle.
                    file?.Dispose();
                    directory?.Dispose();
                }
            }
            catch (ReadFailure exception) when (exception.Status is
                PermissionReadStatus.Unsupported or
                PermissionReadStatus.AccessDenied)
            {
                return false;
            }
            catch (Exception exception) when (exception is ReadFailure
                or Win32Exception or IOException or UnauthorizedAccessException)
            {
                // Unknown rather than false, so callers can tell that the namespace was not
                // rechecked from a namespace that moved.
                return null;
            }
        }

        /// <summary>
        /// Closes the held handle. Calls made after this cannot read through it.
        /// </summary>
        public void Dispose() => _held.Dispose();
    }

    internal sealed partial record PropagationMember(
        string RelativePath,
        PermissionIdentity Identity,
        long? DirectoryChangeTime);
}
