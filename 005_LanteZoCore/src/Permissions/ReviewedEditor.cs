/*
 * Immutable records describe a reviewed permission edit: single changes, the target that carries
 * them, and a tree source with the same subject, binding and mutation fields.
 */
using System.Collections.Immutable;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Permissions;

/// <summary>
/// Each change holds its revision before and the revision expected after it.
/// </summary>
internal sealed record ReviewedPermissionComponent(
    PermissionDelta Change, PermissionRevision Before,
    PermissionRevision Expected, string NativeCall);

/// <summary>
/// Final is stored apart from the components, and ServerPath defaults to null.
/// </summary>
internal sealed record ReviewedPermissionTarget(
    ItemRef Source, PermissionSubject Subject, PermissionBinding Binding,
    ImmutableArray<ReviewedPermissionComponent> Components, PermissionRevision Final,
    IBoundPermissionMutation Mutation, PermissionServerPath? ServerPath = null);

internal sealed record ReviewedPermissionTreeSource(
    PermissionSubject Subject, PermissionBinding Binding,
    PermissionRevision Revision, IBoundPermissionMutation Mutation);
