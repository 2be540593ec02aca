/*
 * Edits a snapshot's POSIX ACL rows as a draft, either the access ACL or the default ACL. Every
 * edit replaces Rows with a new immutable array. Adding a named entry creates a mask row when none
 * exists. Collapsing folds the mask into the owner, owning-group and other rows and drops
 * everything else.
 */
using System.Collections.Immutable;
using System.Globalization;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Permissions;

internal sealed class PosixAccessDraft
{
    private PermissionSnapshot snapshot;
    private bool isDefault;
    private readonly string _authority;

    public PosixAccessDraft(PermissionSnapshot snapshot, bool isDefault = false)
    {
        this.snapshot = snapshot;
        this.isDefault = isDefault;
        _authority = this.snapshot.Subject.Authority.Id;
        // A default draft starts from the snapshot's default ACL, or from an empty array when no
        // POSIX default ACL was read.
        Rows = this.isDefault ? DefaultRows(this.snapshot) : LinuxPermissionAcl.AccessRows(this.snapshot);
    }

    internal ImmutableArray<PosixAclEntry> Rows { get; private set; }

    internal static ImmutableArray<PosixAclEntry> DefaultRows(PermissionSnapshot snapshot)
        => snapshot.Defaults.Value?.Acl is PosixAcl acl ? acl.Entries : ImmutableArray<PosixAclEntry>.Empty;

    internal void CreateDefault()
    {
        // Only an empty default ACL is seeded. The seed is the three base rows of the access ACL,
        // with the access mask already applied.
        if (isDefault && Rows.IsEmpty)
            Rows = BaseAccess(LinuxPermissionAcl.AccessRows(snapshot));
    }

    internal void RemoveDefault()
    {
        if (isDefault)
            Rows = ImmutableArray<PosixAclEntry>.Empty;
    }

    /// <summary>
    /// With no mask row this returns 7, so masking leaves rights unchanged.
    /// </summary>
    internal static byte Mask(ImmutableArray<PosixAclEntry> rows)
        => rows.FirstOrDefault(row => row.Tag == PosixAclTag.Mask, new PosixAclEntry(PosixAclTag.Mask, 7, null)).Rights;

    internal static bool IsNamed(PosixAclEntry row)
        => row.Tag is PosixAclTag.NamedUser or PosixAclTag.NamedGroup;

    /// <summary>
    /// The mask limits named entries and the owning group, but never the owner or other. For
    /// example, an owning group with 7 under mask 5 yields 5.
    /// </summary>
    internal static byte EffectiveRights(PosixAclEntry row, byte mask)
        => row.Tag is PosixAclTag.NamedUser or PosixAclTag.OwningGroup or PosixAclTag.NamedGroup
            ? (byte)(row.Rights & mask)
            : row.Rights;

    internal string? ValidateNewPrincipal(bool group, string text, out Principal principal)
    {
        principal = default;
        if (Rows.IsEmpty)
            return "Create a default ACL before adding named entries.";
        // The length and digit checks make TryParse reject signs, spaces and anything over ten
        // digits. The value uint.MaxValue is refused as well.
        if (text is not { Length: > 0 and <= 10 } || !text.All(char.IsAsciiDigit)
            || !uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var id)
            || id == uint.MaxValue)
            return "Enter a numeric ID from 0 to 4294967294.";
        principal = new(group ? PrincipalKind.UnixGroup : PrincipalKind.UnixUser, id.ToString(CultureInfo.InvariantCulture), _authority);
        var proposed = principal;
        if (Rows.Any(row => row.Principal == proposed))
            return "This account already has an entry.";
        // Without a mask row, the add also inserts a mask, so two rows count toward the 4096
        // limit.
        var added = Rows.Any(row => row.Tag == PosixAclTag.Mask) ? 1 : 2;
        return Rows.Length + added <= 4096 ? null : "The ACL has reached the entry limit.";
    }

    internal bool TryAdd(bool group, string text, byte rights, out int index)
    {
        index = -1;
        if (rights > 7 || ValidateNewPrincipal(group, text, out var principal) is not null)
            return false;
        var entry = new PosixAclEntry(group ? PosixAclTag.NamedGroup : PosixAclTag.NamedUser, rights, principal);
        var added = Rows.Add(entry);
        if (!Rows.Any(row => row.Tag == PosixAclTag.Mask))
        {
            // An owning-group row must exist, because First throws otherwise. The new mask is the
            // group's rights OR the new rights, so neither loses bits: group 4 and entry 2 give
            // mask 6.
            var groupRights = Rows.First(row => row.Tag == PosixAclTag.OwningGroup).Rights;
            added = added.Add(new(PosixAclTag.Mask, (byte)(groupRights | rights), null));
        }
        // Rows stay sorted by tag, then numeric ID, so the index is found after sorting.
        Rows = ImmutableArray.ToImmutableArray(added
            .OrderBy(row => row.Tag)
            .ThenBy(row => row.Principal is { } named ? uint.Parse(named.Id, CultureInfo.InvariantCulture) : 0u));
        // Record equality finds the new entry's position after sorting.
        index = Rows.IndexOf(entry);
        return true;
    }

    internal void SetRights(int index, byte rights)
    {
        if (rights > 7)
            throw new ArgumentOutOfRangeException(nameof(rights));
        // Rights are a three-bit rwx value from 0 to 7. An out-of-range index throws from the
        // immutable array.
        Rows = Rows.SetItem(index, Rows[index] with { Rights = rights });
    }

    internal bool Remove(int index)
    {
        // Only named rows can be removed, so the base and mask rows stay.
        if (!IsNamed(Rows[index]))
            return false;
        Rows = Rows.RemoveAt(index);
        return true;
    }

    internal void Collapse() => Rows = BaseAccess(Rows);

    private static ImmutableArray<PosixAclEntry> BaseAccess(ImmutableArray<PosixAclEntry> rows)
    {
        var mask = Mask(rows);
        return ImmutableArray.ToImmutableArray(rows
            .Where(row => row.Tag is PosixAclTag.Owner or PosixAclTag.OwningGroup or PosixAclTag.Other)
            .Select(row => row with { Rights = EffectiveRights(row, mask) }));
    }
}
