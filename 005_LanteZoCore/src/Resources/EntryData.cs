namespace LanteZo.Core.Resources;

/// <summary>
/// One listed entry as a provider reports it: name, kind, size and times (UTC ticks, 0 when
/// unknown), flags and the provider's own tag. A value type, so listings hold many cheaply.
/// </summary>
public readonly struct EntryData
{
    public EntryData(string name, EntryKind kind, long size = -1, long modified = 0)
    {
        ArgumentNullException.ThrowIfNull(name);
        Name = name;
        Kind = kind;
        Size = size;
        Modified = modified;
    }

    public string Name { get; }

    public EntryKind Kind { get; }

    /// <summary>Bytes, or -1 when unknown (folders usually).</summary>
    public long Size { get; init; }

    /// <summary>Last write time in UTC ticks; 0 or less means unknown.</summary>
    public long Modified { get; init; }

    /// <summary>Creation time in UTC ticks; 0 or less means unknown.</summary>
    public long Created { get; init; }

    /// <summary>Last access time in UTC ticks; 0 or less means unknown.</summary>
    public long Accessed { get; init; }

    public EntryFlags Flags { get; init; }

    /// <summary>The platform's file attributes, as listed.</summary>
    public uint Attributes { get; init; }

    /// <summary>The platform's reparse tag, as listed; 0 for none.</summary>
    public uint NativeReparseTag { get; init; }

    /// <summary>What the provider attached to the entry (its own reference or evidence).</summary>
    public object? Tag { get; init; }

    public bool IsContainer => Kind is EntryKind.Directory or EntryKind.Drive or EntryKind.Share or EntryKind.RegistryKey;

    /// <summary>True when the entry has any of <paramref name="flags"/>.</summary>
    public bool Has(EntryFlags flags) => (Flags & flags) != 0;

    public DateTime? ModifiedUtc => Modified > 0 ? new DateTime(Modified, DateTimeKind.Utc) : null;

    public DateTime? CreatedUtc => Created > 0 ? new DateTime(Created, DateTimeKind.Utc) : null;

    public DateTime? AccessedUtc => Accessed > 0 ? new DateTime(Accessed, DateTimeKind.Utc) : null;

    /// <summary>The extension without its dot, empty when the name has none.</summary>
    public string Extension => NameParts.GetExtension(Name);

    public override string ToString() => Name;
}
