using System.Security.Cryptography;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal static partial class Rar5EncryptionPrimitives
{
    /// <summary>
    /// RAR5's key derivation: PBKDF2-HMAC-SHA256 over 2^countPower rounds gives the AES key; the
    /// same chain run 16 and 32 rounds further gives the checksum key and the password check
    /// value. The check is that value folded to 8 bytes, followed by the first 4 bytes of its
    /// SHA-256, as archives store it. The rounds are charged to the job's budget first.
    /// </summary>
    internal static Rar5DerivedKeys Derive(ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt,
        int countPower, ArchiveCryptoWorkBudget budget, CancellationToken ct)
    {
        if (countPower is < 0 or > 24 || salt.Length != 16)
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidSource,
                "The RAR password derivation parameters are invalid.");
        ct.ThrowIfCancellationRequested();
        long rounds = (1L << countPower) + 32;
        budget.Reserve(rounds, checked(rounds * 32 + salt.Length + 4));
        byte[] aes = new byte[32], checksum = new byte[32], value = new byte[32], check = new byte[12];
        byte[] u = new byte[32], next = new byte[32], block = new byte[salt.Length + 4];
        try
        {
            salt.CopyTo(block);
            block[^1] = 1;   // PBKDF2 block index 1, big-endian
            using var hmac = new HMACSHA256(password.ToArray());
            ComputeInto(hmac, block, u);
            u.CopyTo(aes, 0);
            long keyRounds = 1L << countPower;
            if (keyRounds == 1) aes.CopyTo(checksum, 0);
            for (long round = 2; round <= keyRounds + 32; round++)
            {
                if ((round & 0xFFF) == 0) ct.ThrowIfCancellationRequested();
                ComputeInto(hmac, u, next);
                (u, next) = (next, u);
                if (round <= keyRounds) Xor(aes, u);
                if (round == keyRounds) { aes.CopyTo(checksum, 0); }
                if (round > keyRounds && round <= keyRounds + 16) Xor(checksum, u);
                if (round == keyRounds + 16) { checksum.CopyTo(value, 0); }
                if (round > keyRounds + 16) Xor(value, u);
            }
            for (int i = 0; i < value.Length; i++) check[i % 8] ^= value[i];
            Span<byte> digest = stackalloc byte[32];
            SHA256.HashData(check.AsSpan(0, 8), digest);
            digest[..4].CopyTo(check.AsSpan(8));
            return new Rar5DerivedKeys(aes, checksum, check);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(aes);
            CryptographicOperations.ZeroMemory(checksum);
            CryptographicOperations.ZeroMemory(check);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(u);
            CryptographicOperations.ZeroMemory(next);
            CryptographicOperations.ZeroMemory(value);
        }
    }

    private static void Xor(byte[] into, byte[] from)
    {
        for (int i = 0; i < into.Length; i++) into[i] ^= from[i];
    }
}
