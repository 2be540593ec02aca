/*
 * Writes RAR5 header records, passing each through a cipher when the session hides names, and
 * encodes the variable-length integers those headers use.
 */
using LanteZo.Core.Archives;
using System.Buffers.Binary;

namespace LanteZo.Archives.Writing;

internal static partial class Rar5WireHeaderWriter
{
    internal static void Record(Stream output, ReadOnlySpan<byte> body, int kind,
        long? packed, int extra, Rar5EncryptionSession? encryption,
        CancellationToken ct, ulong? headerFlags = null)
    {
        ct.ThrowIfCancellationRequested();
        if (encryption?.HideNames != true) Header(output, body, kind, packed, extra, headerFlags);
        else
        {
            // With hidden names the IV goes out in the clear, and the header then passes through
            // the cipher, which is finished before it is disposed.
            var (cipher, iv) = encryption.CreateCipher(output, true, body.Length + 40L, ct);
            using (cipher)
            {
                output.Write(iv);
                Header(cipher, body, kind, packed, extra, headerFlags);
                cipher.Finish();
            }
        }
    }

    /// <summary>
    /// Seven bits per byte, low bits first, high bit set while more follow, so 300 becomes 0xAC
    /// 0x02 and 0 becomes a single 0x00; running out of target throws.
    /// </summary>
    internal static int VarInt(Span<byte> target, ulong value)
    {
        var count = 0;
        do {
            if (count == target.Length) throw new ArchiveWriteException(ArchiveWriteReason.HardBudget, "The RAR header integer exceeded its bound.");
            var part = (byte)(value & 0x7F);
            value >>= 7;
            target[count++] = (byte)(part | (value == 0 ? 0 : 0x80));
        } while (value != 0);
        return count;
    }
}
