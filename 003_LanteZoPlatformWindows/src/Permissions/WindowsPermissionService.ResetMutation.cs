/*
 * Applies a Windows permission reset only while every inheritance source it was reviewed against
 * is unchanged. Otherwise it hands the change, read-backs and disposal to a wrapped target
 * mutation. Apply runs the source check first. It turns a binding conflict, a cancellation of the
 * given token, or an I/O or access fault into a return value with nothing applied, and only then
 * calls the target. The file also declares small data shapes for SMB path details and access-check
 * buffers.
 */
using System.Buffers.Binary;
using System.Security.AccessControl;
using System.Security.Claims;
using System.Security.Principal;
using LanteZo.Core.Jobs;
using LanteZo.Core.Permissions;
using LanteZo.Platform.Windows.Analysis;
using LanteZo.Platform.Windows.Elevation;
using FileSystemRights = System.Security.AccessControl.FileSystemRights;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows.Permissions;

/// <summary>Reads and writes access rules through the verified-handle path walk.</summary>
unsafe internal sealed partial class WindowsPermissionService : IPermissionService
{
    private sealed partial class ResetMutation : IBoundPermissionMutation
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Design",
            "CA1031",
            Justification = "The reset summary must contain every committed or complete-consequence item before reporting a later runtime fault.")]
        public PermissionMutationReturn Apply(
            PermissionDelta change,
            CancellationToken cancellation)
        {
            // Every inheritance source is checked before _target.Apply runs, so a conflict,
            // cancellation or I/O fault here returns before any change is applied.
            try { RequireCurrentSources(cancellation); }
            catch (PermissionBindingConflictException conflict)
            {
                // A conflict keeps the exception's message and sets the second and third flags,
                // which tells it apart from the cancellation and I/O returns below.
                return new PermissionMutationReturn(null, true, true, conflict.Message, false, false);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // The filter limits this branch to cancellation of the caller's token, so an
                // OperationCanceledException from another token escapes Apply.
                return new PermissionMutationReturn(null, false, false, null, true, false);
            }
            catch (Exception source)
                when (source is IOException or UnauthorizedAccessException)
            {
                // Only these two exception types are caught, so any other fault from the source
                // check still propagates out of Apply.
                return new PermissionMutationReturn(
                    null,
                    true,
                    false,
                    source.Message,
                    false,
                    true);
            }

            // This is reached only after every source matched, so the target sees the change once
            // and only after the check.
            return _target.Apply(change, cancellation);
        }

        public PermissionReadBack Observe(PermissionSections sections) =>
            _target.Observe(sections);

        public void Dispose() => _target.Dispose();
        /// <summary>
        /// With an empty _sources the loop does nothing and Apply goes ahead. The first source
        /// whose binding differs, or whose revision re-read from the reviewed sections differs,
        /// throws and stops the loop.
        /// </summary>
        private void RequireCurrentSources(CancellationToken cancellation)
        {
            foreach (var source in _sources)
            {
                var check = source.Mutation
                    .CheckCurrent(source.Revision.Sections, cancellation);
                if (check.Binding == source.Binding)
                {
                    var currentRevision = PermissionRevision.Read(
                        check,
                        source.Revision.Sections);
                    if (currentRevision == source.Revision)
                    {
                        continue;
                    }
                }
                throw new PermissionBindingConflictException(
                    "An inheritance source changed after the Windows reset was reviewed.");
            }
        }
    }

    /// <summary>
    /// Record equality compares Names by array reference, not by its contents.
    /// </summary>
    private readonly record struct SmbTarget(
        string Root,
        string ExpectedShare,
        string[] Names);

    private sealed record SmbStamp(
        string Path,
        FileStamp Stamp,
        string Dialect,
        uint Flags,
        uint ShareCapabilities,
        uint ShareFlags);

    /// <summary>
    /// Structs keep sequential layout by default, so reordering these fields changes their memory
    /// layout.
    /// </summary>
    private struct AuthzReply
    {
        internal uint Count;
        internal uint* Granted;
        internal uint* Audit;
        internal uint* Error;
    }

    private struct AuthzRequest
    {
        internal uint DesiredAccess;
        internal nint PrincipalSelfSid;
        internal nint ObjectTypeList;
        internal uint ObjectTypeCount;
        internal nint Arguments;
    }

    private struct FileGenericMapping
    {
        internal uint Read;
        internal uint Write;
        internal uint Execute;
        internal uint All;
    }
}
