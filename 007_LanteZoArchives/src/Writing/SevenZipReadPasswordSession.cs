using System.Security.Cryptography;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>
/// The password one job reads encrypted 7z data with. Each 7zAES coder's properties name the
/// work factor, salt and IV; keys derived for a work factor and salt are kept (at most 16, the
/// oldest evicted first) so several folders sharing them are derived once. Derivation work is
/// charged to the job's budget. Dispose zeroes the password and every kept key.
/// </summary>
internal sealed class SevenZipReadPasswordSession : IDisposable
{
    private readonly byte[] _password;
    private readonly ArchiveCryptoWorkBudget _budget;
    private readonly CancellationToken _ct;
    private readonly Dictionary<(int Power, string Salt), SevenZipDerivedKey> _keys = [];
    private readonly Queue<(int Power, string Salt)> _order = [];
    private bool _disposed;

    internal SevenZipReadPasswordSession(ReadOnlySpan<char> password, ArchiveCryptoWorkBudget budget, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(budget);
        ct.ThrowIfCancellationRequested();
        _password = ArchivePasswordEncoding.Encode(password, sevenZip: true);
        _budget = budget;
        _ct = ct;
    }

    /// <summary>
    /// A decryptor for one 7zAES coder. Its properties are a byte with the work factor (low six
    /// bits) and the salt and IV presence bits, then, when either is present, a byte with the
    /// extra salt and IV lengths, then the salt and the IV (zero-padded to 16 bytes).
    /// </summary>
    internal ICryptoTransform CreateDecryptor(ReadOnlySpan<byte> properties)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _ct.ThrowIfCancellationRequested();
        if (properties.IsEmpty) throw Invalid();
        int first = properties[0];
        int power = first & 0x3f;
        int saltLength = 0, ivLength = 0;
        if ((first & 0xc0) != 0)
        {
            if (properties.Length < 2) throw Invalid();
            saltLength = ((first >> 7) & 1) + (properties[1] >> 4);
            ivLength = ((first >> 6) & 1) + (properties[1] & 0x0f);
        }
        int header = (first & 0xc0) != 0 ? 2 : 1;
        if (properties.Length != header + saltLength + ivLength || saltLength > 16 || ivLength > 16) throw Invalid();
        ReadOnlySpan<byte> salt = properties.Slice(header, saltLength);
        byte[] iv = new byte[16];
        properties.Slice(header + saltLength, ivLength).CopyTo(iv);

        var key = (power, Convert.ToHexString(salt));
        if (!_keys.TryGetValue(key, out var derived))
        {
            if (_keys.Count == 16)
            {
                var evicted = _order.Dequeue();
                _keys[evicted].Dispose();
                _keys.Remove(evicted);
            }
            derived = SevenZipEncryptionPrimitives.Derive(_password, salt, power, _budget, _ct);
            _keys.Add(key, derived);
            _order.Enqueue(key);
        }
        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.None;
        byte[] keyBytes = derived.Key.ToArray();
        try { return aes.CreateDecryptor(keyBytes, iv); }
        finally { CryptographicOperations.ZeroMemory(keyBytes); CryptographicOperations.ZeroMemory(iv); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var derived in _keys.Values) derived.Dispose();
        _keys.Clear();
        _order.Clear();
        CryptographicOperations.ZeroMemory(_password);
    }

    private static ArchiveWriteException Invalid() => new(ArchiveWriteReason.Malformed,
        "The 7z AES properties are invalid.");
}
