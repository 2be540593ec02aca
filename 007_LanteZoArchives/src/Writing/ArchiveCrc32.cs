/*
 * Keeps an incremental, table-driven, bit-reflected CRC-32: Append may be called repeatedly on
 * consecutive chunks, and Value applies the final inversion on read. Before any Append, Value is
 * 0, and appending an empty span also gives 0. Compute is the one-shot form.
 */
namespace LanteZo.Archives.Writing;

internal struct ArchiveCrc32 {
    private uint _inverted;
    private bool _started;
    internal readonly uint Value => _started ? ~_inverted : 0;
    internal void Append(ReadOnlySpan<byte> bytes) {
        // The register starts at all ones on the first Append and then carries over between calls.
        var current = _started ? _inverted : uint.MaxValue;
        foreach (var value in bytes) current = Table[(current ^ value) & 0xff] ^ (current >> 8);
        _inverted = current; _started = true;
    }
    internal static uint Compute(ReadOnlySpan<byte> bytes) {
        var crc = new ArchiveCrc32(); crc.Append(bytes); return crc.Value;
    }
    private static uint[] MakeTable() {
        var table = new uint[256];
        for (uint value = 0; value < table.Length; value++) {
            var current = value;
            for (var bit = 0; bit < 8; bit++)
                current = (current >> 1) ^ ((current & 1) == 0 ? 0 :
                    unchecked((uint)-306674912));
            table[value] = current;
        }
        return table;
    }
    /// <summary>
    /// Built once for the type: each of the 256 entries is one byte's value run through eight
    /// shift-and-xor steps.
    /// </summary>
    private static readonly uint[] Table = MakeTable();
}
