/*
 * Growable bitset of non-negative indices, 64 per ulong word, with Count kept in step with the
 * number of set bits. Set grows the array only when a bit is turned on, while Get and clearing
 * treat out-of-range indices as unset. CopyAfter pages through set indices in ascending order, so
 * a caller can resume from the last index it received.
 */
namespace LanteZo.Core.Listing;

public sealed class MarkSet
{
    private ulong[] _bits = [];
    public int Count { get; private set; }

    public MarkSet Snapshot() => new() { _bits = (ulong[])_bits.Clone(), Count = Count };

    public bool Get(int index) => index >= 0 && (index >> 6) < _bits.Length &&
                               (_bits[index >> 6] & (1UL << (index & 63))) != 0;

    public bool Set(int index, bool value)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        // Index 70 maps to word 1 (70 >> 6) and bit 6 (70 & 63).
        int word = index >> 6;
        ulong mask = 1UL << (index & 63);
        if (value)
        {
            if (word >= _bits.Length)
                Array.Resize(ref _bits, Math.Max((word + 1), _bits.Length * 2));
            // Returns false when the bit is already set, so Count is not incremented twice.
            if ((_bits[word] & mask) != 0) return false;
            _bits[word] |= mask;
            Count++;
            return true;
        }
        if (word >= _bits.Length || (_bits[word] & mask) == 0) return false;
        _bits[word] &= ~mask;
        Count--;
        return true;
    }

    public void Clear()
    {
        Array.Clear(_bits);
        Count = 0;
    }

    public int CopyAfter(int afterIndex, Span<int> destination)
    {
        if (afterIndex < -1) throw new ArgumentOutOfRangeException(nameof(afterIndex));
        // afterIndex -1 starts at index 0, and int.MaxValue returns 0 because first would
        // overflow.
        if (afterIndex == int.MaxValue || destination.IsEmpty || Count == 0) return 0;
        int first = afterIndex + 1;
        int copied = 0;
        for (int word = first >> 6; word < _bits.Length; word++)
        {
            ulong bits = _bits[word];
            // Clears the bits below first in the starting word; first 70 keeps bits 6 to 63 of
            // word 1.
            if (word == first >> 6) bits &= ulong.MaxValue << (first & 63);
            while (bits != 0)
            {
                destination[copied++] = (word << 6) + System.Numerics.BitOperations.TrailingZeroCount(bits);
                if (copied == destination.Length) return copied;
                // Clears the lowest set bit so the next TrailingZeroCount finds the following
                // index.
                bits &= bits - 1;
            }
        }
        return copied;
    }

    public IEnumerable<int> Enumerate()
    {
        for (int word = 0; word < _bits.Length; word++)
        {
            for (ulong bits = _bits[word]; bits != 0; bits &= bits - 1)
            {
                int bit = System.Numerics.BitOperations.TrailingZeroCount(bits);
                yield return (word << 6) + bit;
            }
        }
    }
}
