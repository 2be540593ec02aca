namespace LanteZo.Core.Listing;

/// <summary>
/// The memory that the listings of one session may hold in indexes and orderings together. Each
/// owner holds one reservation, which it grows with <see cref="TryReserve"/> and gives back with
/// <see cref="Release"/>.
/// </summary>
public sealed class IndexMemoryBudget(long limitBytes)
{
    private readonly object _gate = new();
    private readonly Dictionary<object, long> _reservations = new(ReferenceEqualityComparer.Instance);
    private long _reserved;

    public long LimitBytes { get; } = limitBytes;

    public long ReservedBytes { get { lock (_gate) return _reserved; } }

    /// <summary>Sets <paramref name="owner"/>'s reservation to <paramref name="totalBytes"/> when the budget allows it.</summary>
    public bool TryReserve(object owner, long totalBytes)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentOutOfRangeException.ThrowIfNegative(totalBytes);
        lock (_gate)
        {
            var held = _reservations.GetValueOrDefault(owner);
            if (_reserved - held + totalBytes > LimitBytes && totalBytes > held) return false;
            _reserved += totalBytes - held;
            _reservations[owner] = totalBytes;
            return true;
        }
    }

    /// <summary>Gives back everything <paramref name="owner"/> holds.</summary>
    public void Release(object owner)
    {
        lock (_gate)
            if (_reservations.Remove(owner, out var held)) _reserved -= held;
    }
}
