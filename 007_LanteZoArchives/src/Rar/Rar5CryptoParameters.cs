/*
 * Decodes a RAR 5 encryption record into the key-derivation count power, salt, IV, optional
 * password check and MAC flag. It rejects any version, flag bit or trailing byte it does not
 * handle.
 */
namespace LanteZo.Archives.Rar;

internal sealed record Rar5CryptoParameters(
    int CountPower,
    byte[] Salt,
    byte[] Iv,
    byte[] Check,
    bool UseMac)
{
    internal static Rar5CryptoParameters Parse(ReadOnlySpan<byte> data, bool header)
    {
        var reader = new RarHeaderReader(data);
        if (reader.VarInt() != 0) throw RarData.Unsupported("this RAR encryption version");
        ulong flags = reader.VarInt();
        // Header records may set only bit 0, which marks a present check value. File records may
        // also set bit 1, which becomes UseMac. For example, flags 2 in a header record throws.
        if ((flags & ~(header ? 1ul : 3ul)) != 0)
            throw RarData.Unsupported("unknown RAR encryption properties");
        byte countPower = reader.Bytes(1)[0];
        if (countPower > 24)
            throw new InvalidDataException(
                "The RAR password derivation exceeds the supported work factor.");
        byte[] salt = reader.Bytes(16).ToArray();
        byte[] iv = header ? [] : reader.Bytes(16).ToArray();
        byte[] check = (flags & 1) != 0
            ? reader.Bytes(12).ToArray()
            : [];
        if (reader.Remaining != 0) throw RarData.Unsupported("trailing RAR encryption properties");
        return new Rar5CryptoParameters(
            countPower,
            salt,
            iv,
            check,
            !header && (flags & 2) != 0);
    }
}
