/*
 * Holds the Darwin permission service's types for one inspected file object and the mutation bound
 * to it. An InspectionPin keeps the open handle, the directory and leaf name, the mounts and the
 * Entry metadata read when the object was inspected. DescriptorMutation keeps that pin with a
 * retained descriptor and re-reads it through CheckCurrent before acting, turning drift or read
 * failures into binding conflicts.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Permissions;

internal sealed partial class DarwinPermissionService : IPermissionService
{
    private readonly partial record struct Mount(
        ulong Id,
        string Type,
        string Root,
        uint Flags,
        uint Owner);

    /// <summary>
    /// Metadata captured for one object: the change time is always present, split into Changed and
    /// ChangedNanos, while creation time, modification time and size may be absent.
    /// </summary>
    private readonly record struct Entry(
        FileIdentity Object,
        ulong FileSystem,
        ulong Inode,
        PermissionObjectKind Kind,
        uint Links,
        uint Owner,
        uint Group,
        ushort Mode,
        uint Flags,
        DateTimeOffset? Created,
        DateTimeOffset? Modified,
        long Changed,
        long ChangedNanos,
        long? Size);

    private sealed record InspectionPin(
        SafeFileHandle Handle,
        string Directory,
        string Leaf,
        FileIdentity Identity,
        Mount ParentMount,
        Mount Mount,
        Entry Entry,
        SafeFileHandle? Descriptor) : IDisposable
    {
        /// <summary>
        /// Disposes the optional descriptor first and the pin's own handle last; a pin without a
        /// descriptor releases only the handle.
        /// </summary>
        public void Dispose()
        {
            Descriptor?.Dispose();
            Handle.Dispose();
        }
    }

    private sealed partial class DescriptorMutation(
        PermissionSubject subject,
        PermissionBinding binding,
        InspectionPin pin,
        SafeFileHandle descriptor,
        uint user,
        ImmutableArray<ReviewedPermissionComponent> components,
        DarwinGroupAuthority groupAuthority) : IBoundPermissionMutation, IDisposable
    {
        private readonly PermissionSubject _subject = subject;
        private readonly PermissionBinding _binding = binding;
        private readonly InspectionPin _pin = pin;
        private readonly SafeFileHandle _descriptor = descriptor;
        private readonly uint _user = user;
        private readonly ImmutableArray<ReviewedPermissionComponent> _components = components;
        private readonly DarwinGroupAuthority _groupAuthority = groupAuthority;
        /// <summary>
        /// _checked holds the observation from the latest successful CheckCurrent, and _previous is
        /// the baseline it is compared against.
        /// </summary>
        private LaneObservation? _checked, _previous;
        private bool _dispatched, _folderChanged;

        public PermissionSnapshot CheckCurrent(PermissionSections sections, CancellationToken cancellation)
        {
            // Cleared first so that a failed check leaves no stale observation behind.
            _checked = null;
            try
            {
                _checked = MacMaterializationPolicy.Run(
                    cancellation,
                    () =>
                    {
                        var observation = ReadDescriptor(sections);
                        // A conflict is raised if the group authority no longer matches, the name
                        // no longer points at the object, or, once a baseline exists, the new
                        // reading differs from it in the requested sections.
                        if (!GroupAuthorityMatches(_groupAuthority, cancellation)
                            || !NameMatches(observation.Entry)
                            || _previous is { } previous
                            && !SameObservation(previous, observation, sections))
                        {
                            throw new PermissionBindingConflictException(
                                "The original name or retained descriptor changed before the call.");
                        }

                        return observation;
                    },
                    (_, reason) => throw new IOException(reason));
                return _checked.Snapshot;
            }
            catch (Exception exception) when (exception is ReadFailure or
                IOException or NotSupportedException or UnauthorizedAccessException)
            {
                throw new PermissionBindingConflictException(exception.Message);
            }
        }
    }
}
