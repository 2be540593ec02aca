namespace LanteZo.Core.Operations;

/// <summary>A checksum or hash LanteZo computes.</summary>
public enum ChecksumKind
{
    Crc32,
    Adler32,
    Crc64,
    Md5,
    Sha1,
    Sha256,
    Sha384,
    Sha512,
}
