using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal sealed partial class StrictSevenZipHeaderDecoder
{
    private sealed partial class ExactAes
    {
        /// <summary>
        /// The ciphertext must be whole AES blocks and hold the declared plaintext with less than
        /// one block of padding; without a password the data cannot be read.
        /// </summary>
        public ExactAes(Stream input, long packedLength, long length, ReadOnlySpan<byte> properties,
            SevenZipReadPasswordSession? password, CancellationToken ct) : base(length)
        {
            if (password is null) throw ArchiveWriteException.PasswordRequired();
            if (packedLength < 0 || length < 0 || (packedLength & 15) != 0 ||
                packedLength < length || packedLength - length > 15) throw Invalid();
            this.input = input;
            this.packedLength = packedLength;
            this.ct = ct;
            transform = password.CreateDecryptor(properties);
        }
    }
}
