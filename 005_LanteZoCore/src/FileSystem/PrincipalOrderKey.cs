using System.Globalization;

namespace LanteZo.Core.FileSystem;

/// <summary>
/// Sort key of an owner or group cell: resolved names sort by the culture's comparison and come
/// before unresolved principals, which sort by kind, authority and numeric or ordinal id.
/// </summary>
public sealed class PrincipalOrderKey(Principal principal, PrincipalName name, CompareInfo comparison) : IComparable
{
    private readonly string? _name = name.Status == NameStatus.Resolved && !string.IsNullOrEmpty(name.Name) ? name.Name : null;

    public Principal Principal => principal;

    /// <summary>Characters the key keeps alive: the id, the authority and a resolved name.</summary>
    public int RetainedCharacters => principal.Id.Length + principal.Authority.Length + (_name?.Length ?? 0);

    public int CompareTo(object? other)
    {
        if (other is not PrincipalOrderKey key) throw new ArgumentException("Expected a captured principal key.");
        if (_name is not null && key._name is not null)
        {
            var byName = comparison.Compare(_name, key._name, CompareOptions.None);
            if (byName != 0) return byName;
        }
        else if ((_name is null) != (key._name is null)) return _name is null ? 1 : -1;
        var byKind = principal.Kind.CompareTo(key.Principal.Kind);
        if (byKind != 0) return byKind;
        var byAuthority = string.CompareOrdinal(principal.Authority, key.Principal.Authority);
        if (byAuthority != 0) return byAuthority;
        // Numeric ids sort as numbers, so UID 9 comes before UID 10.
        if (ulong.TryParse(principal.Id, NumberStyles.None, CultureInfo.InvariantCulture, out var a)
            && ulong.TryParse(key.Principal.Id, NumberStyles.None, CultureInfo.InvariantCulture, out var b))
            return a.CompareTo(b);
        return string.CompareOrdinal(principal.Id, key.Principal.Id);
    }
}
