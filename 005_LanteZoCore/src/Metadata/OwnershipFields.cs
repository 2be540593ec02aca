/*
 * Builds the owner and group metadata fields from an ownership source and a shared principal-name
 * cache. One factory serves both fields, and they differ only in id, label and which read is made.
 * The open callback reads the principal for a path and calls `Request` for its name. The display,
 * sort-key, detail and final callbacks only call `Peek`. `Format` and `Detail` turn a principal
 * and its cached name into column text and explanatory detail text.
 */
using System.Globalization;

namespace LanteZo.Core.Metadata;

public static class OwnershipFields
{
    public static MetadataField CreateOwner(FileSystem.IOwnership source, FileSystem.PrincipalNames names) =>
        Create(source, names, group: false);

    public static MetadataField CreateGroup(FileSystem.IOwnership source, FileSystem.PrincipalNames names) =>
        Create(source, names, group: true);

    private static MetadataField Create(
        FileSystem.IOwnership source, FileSystem.PrincipalNames names, bool group)
    {
        string fieldId = group ? "group" : "owner", label = group ? "Group" : "Owner";
        // Every formatter checks for a `Principal`, so a value without one shows as empty text and
        // gets a null sort key. The last callback is true for a principal whose cached name is not
        // `Resolved`.
        return new MetadataField(fieldId, label, MetadataCost.Cheap, _ => true, Open,
            value => value is FileSystem.Principal p ? Format(p, names.Peek(p)) : string.Empty, false,
            value => value is FileSystem.Principal p
                ? new FileSystem.PrincipalOrderKey(p, names.Peek(p), CultureInfo.CurrentCulture.CompareInfo) : null,
            true, TimeSpan.FromSeconds(5),
            value => value is FileSystem.Principal p ? Detail(p, names.Peek(p)) : string.Empty,
            value => value is FileSystem.Principal p && names.Peek(p).Status != FileSystem.NameStatus.Resolved);

        object Open(string path, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var read = group ? source.ReadGroup(path) : source.ReadOwner(path);
            // Checking again after the read keeps a cancelled request from returning a result.
            ct.ThrowIfCancellationRequested();
            if (read.Status == FileSystem.OwnerReadStatus.Ok && read.Principal is { } p)
            {
                // Column/details open is the display lease: an eviction under live
                // scroll must not make current rows flicker into another lookup.
                names.Request(p);
                return new MetadataValue(MetadataState.Available, p, read.Reason);
            }
            // An `Ok` read that carries no principal also falls through to `Failed`.
            var state = read.Status switch
            {
                FileSystem.OwnerReadStatus.Denied => MetadataState.Denied,
                FileSystem.OwnerReadStatus.Unsupported => MetadataState.Unsupported,
                FileSystem.OwnerReadStatus.Gone => MetadataState.Absent,
                _ => MetadataState.Failed
            };
            // Only `Gone` is marked `Discontinued`; every other failed read is `Transient`.
            return new MetadataValue(state, null, read.Reason,
                read.Status == FileSystem.OwnerReadStatus.Gone ? MetadataObservation.Discontinued : MetadataObservation.Transient);
        }
    }

    /// <summary>
    /// Pending, missing or blank names fall back to `DisplayId`, so the column always shows an
    /// identifier.
    /// </summary>
    public static string Format(FileSystem.Principal principal, FileSystem.PrincipalName name) =>
        name.Status == FileSystem.NameStatus.Resolved && !string.IsNullOrEmpty(name.Name) ? name.Name : principal.DisplayId;

    public static string Detail(FileSystem.Principal principal, FileSystem.PrincipalName name)
    {
        // For example, a `UnixUser` with Id 1000 gives "UID 1000"; other kinds show the raw Id.
        string id = principal.Kind == FileSystem.PrincipalKind.UnixUser ? "UID " + principal.Id
            : principal.Kind == FileSystem.PrincipalKind.UnixGroup ? "GID " + principal.Id : principal.Id;
        if (name.Status == FileSystem.NameStatus.Resolved)
            return string.IsNullOrEmpty(name.Type) ? id : name.Type + " · " + id;
        // An unresolved name gets an explanation appended. The default arm covers any status not
        // listed, such as a name that has never been requested.
        string reason = name.Status switch
        {
            FileSystem.NameStatus.Pending => "Name lookup in progress.",
            FileSystem.NameStatus.NotFound => principal.Kind == FileSystem.PrincipalKind.UnixUser
                ? "This system has no user name for " + id + "."
                : principal.Kind == FileSystem.PrincipalKind.UnixGroup
                ? "This system has no group name for " + id + "."
                : "This computer has no name for this ID. It may belong to another computer or domain, or to an account that no longer exists.",
            FileSystem.NameStatus.Unavailable =>
                "The name is unavailable just now. It becomes eligible for retry after 30 seconds, when ownership is next read.",
            _ => "No name is cached. The next ownership read can request it."
        };
        return id + " · " + reason;
    }
}

/// <summary>Read-only field publication. Revision/generation belong to the owning store; Origin is the immutable owner key.</summary>
public readonly record struct MetadataPublication(string FieldId, string? Key, long Revision, object? Origin);
