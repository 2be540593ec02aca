namespace LanteZo.Archives.Rar;

/// <summary>
/// A RAR unpacking engine. One decoder instance spans a whole solid run, so
/// its window and history carry over between members.
/// </summary>
internal abstract class RarDecoder
{
    /// <summary>Begins a new member; solid members continue the previous one.</summary>
    public abstract void StartMember(RarBitReader input, bool solid);

    /// <summary>Decodes into the window.</summary>
    public abstract bool Decode(RarWindow window);

    /// <summary>Codecs that need the member's unpacked size override this;
    /// others ignore it.</summary>
    public virtual void StartMember(RarBitReader input, bool solid, long unpackedSize)
    {
        StartMember(input, solid);
    }

    /// <summary>True when Decode ends at an explicit member-completion item.</summary>
    public virtual bool EndsWithMarker => false;

    /// <summary>
    /// Read takes at most 32 bits, so wider values are read in two parts, high part first because
    /// bits come out most-significant first. For count 40 that is 8 bits, then 32.
    /// </summary>
    protected static long ReadLong(RarBitReader input, int count)
    {
        if (count <= 32) return input.Read(count);
        long high = input.Read(count - 32);
        return (high << 32) | input.Read(32);
    }
}
