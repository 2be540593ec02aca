/*
 * Holds one archive object's identity, length and SHA-256 digest, checked on construction:
 * identity text up to 4096, digest format, and a length from 0 up to 85_899_345_920 inclusive.
 */
using System;

namespace LanteZo.Core.Archives;

public sealed record ArchiveObjectVersion {
    public ArchiveObjectVersion(string identity, long length, string sha256) {
        ArchiveTransactionFacts.ValidateText(identity, 4096);
        if (length is < 0 or > 85_899_345_920L) {
            throw new ArgumentException("An archive object length is outside the supported range.");
        }
        ArchiveWritePolicy.ValidateDigest(sha256);
        Identity = identity;
        Length = length;
        Sha256 = sha256;
    }

    public string Identity { get; }
    public long Length { get; }
    public string Sha256 { get; }
}
