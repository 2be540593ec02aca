/*
 * Decides whether a uid with a set of group ids receives requested rwx bits under a snapshot's
 * access ACL. It checks in POSIX order: owner, named user, groups, then other. FromSnapshot
 * validates the snapshot and builds the lookup tables once. Evaluate then answers each request,
 * returning null when incomplete group membership leaves the result open.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Permissions;

internal sealed class PosixAclEvaluation
{
    private readonly uint _owner;
    private readonly byte _ownerRights;
    private readonly byte _otherRights;
    private readonly byte _mask;
    private readonly ImmutableDictionary<uint, byte> _users;
    private readonly ImmutableArray<(uint Group, byte Rights)> _groups;

    private PosixAclEvaluation(
        uint owner,
        uint group,
        ImmutableArray<PosixAclEntry> rows)
    {
        _owner = owner;
        // Single throws unless exactly one owner row and one other row exist.
        _ownerRights = rows.Single(row => row.Tag == PosixAclTag.Owner).Rights;
        _otherRights = rows.Single(row => row.Tag == PosixAclTag.Other).Rights;
        _mask = PosixAccessDraft.Mask(rows);
        _users = ImmutableDictionary.ToImmutableDictionary(
            rows.Where(row => row.Tag == PosixAclTag.NamedUser),
            row => ParseId(row.Principal.Value.Id),
            row => row.Rights);

        // The owning group comes first, followed by named groups; Evaluate applies the mask to all
        // of them.
        var groups = new List<(uint Group, byte Rights)> { (group, rows.Single(row => row.Tag == PosixAclTag.OwningGroup).Rights) };
        groups.AddRange(rows
            .Where(row => row.Tag == PosixAclTag.NamedGroup)
            .Select(row => (ParseId(row.Principal.Value.Id), row.Rights)));
        _groups = ImmutableCollectionsMarshal.AsImmutableArray(groups.ToArray());
    }

    internal static PosixAclEvaluation? FromSnapshot(PermissionSnapshot snapshot)
    {
        // Returns null unless owner and group are resolved Unix principals in the subject's
        // authority with valid numeric ids. Access must also hold a POSIX ACL, or be absent while
        // a mode is present.
        if (snapshot is not
        {
            Model: PermissionModel.PosixAcl,
            Owner.Status: PermissionReadStatus.Present,
            Owner.Value: { Kind: PrincipalKind.UnixUser } owner
        } || snapshot.Group is not { Status: PermissionReadStatus.Present, Value: { Kind: PrincipalKind.UnixGroup } group }
        || owner.Authority != snapshot.Subject.Authority.Id
        || group.Authority != snapshot.Subject.Authority.Id
        || !TryParseId(owner.Id, out var uid) || !TryParseId(group.Id, out var gid)
        || !(snapshot.Access is { Status: PermissionReadStatus.Present, Value: { Acl: PosixAcl } }
            || snapshot.Access.Status == PermissionReadStatus.Absent
                && snapshot.Mode is { Status: PermissionReadStatus.Present, Value: not null }))
            return null;
        return new(uid, gid, LinuxPermissionAcl.AccessRows(snapshot));
    }

    internal PosixAccessEstimate Evaluate(
        byte requested,
        uint user,
        IReadOnlySet<uint> groups,
        bool groupsComplete)
    {
        // Requested is a nonzero three-bit rwx mask.
        if (requested is < 1 or > 7)
            throw new ArgumentOutOfRangeException(nameof(requested));

        // Owner rights are never masked.
        if (user == _owner)
            return new(Allows(_ownerRights, requested), PosixAccessClass.Owner);
        if (_users.TryGetValue(user, out var rights))
            return new(Allows((byte)(rights & _mask), requested), PosixAccessClass.NamedUser);

        // Matched records that a known group of the user has an entry. MatchedAllowed records that
        // some group not known to include the user would grant access.
        var matched = false;
        var matchedAllowed = false;
        foreach (var entry in _groups)
        {
            var allowed = Allows((byte)(entry.Rights & _mask), requested);
            if (groups.Contains(entry.Group))
            {
                matched = true;
                if (allowed)
                    return new(true, PosixAccessClass.MatchingGroup);
            }
            else
            {
                matchedAllowed |= allowed;
            }
        }
        // If the list is complete, or no unlisted group could grant, the matching groups' denial
        // is final. Otherwise the result stays open: a user in group 10 (rights 0) who may also be
        // in granting group 20 gets null.
        if (matched && (groupsComplete || !matchedAllowed))
            return new(false, PosixAccessClass.MatchingGroup);
        // Other applies only when the list is complete; an unlisted group could still match.
        if (groupsComplete)
            return new(Allows(_otherRights, requested), PosixAccessClass.Other);
        return new(null, PosixAccessClass.IncompleteGroups);
    }

    internal static bool TryParseId(string? text, out uint id)
    {
        id = 0;
        // Only plain decimal digits of up to ten characters are accepted, with uint.MaxValue
        // excluded.
        return text is { Length: > 0 and <= 10 } && text.All(char.IsAsciiDigit)
            && uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out id)
            && id < uint.MaxValue;
    }

    private static uint ParseId(string text) => uint.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// Every requested bit must be configured: configured 5 with requested 6 gives 4, which is not
    /// 6, so access is denied.
    /// </summary>
    private static bool Allows(int configured, byte requested) => (configured & requested) == requested;
}
