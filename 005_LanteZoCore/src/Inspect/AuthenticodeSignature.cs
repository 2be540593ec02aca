using System.Formats.Asn1;
using System.Globalization;
using System.Security.Cryptography;
using LanteZo.Core.Archives.Cab;

namespace LanteZo.Core.Inspect;

/// <summary>What LanteZo's own reading of an Authenticode signature found.</summary>
internal sealed class AuthenticodeSignatureFacts
{
    /// <summary>Fields shown in the signature section, in reading order.</summary>
    internal List<(string Field, string Value)> Fields { get; } = [];
    /// <summary>Certificate rows: subject, issuer, valid from, valid to, SHA-1 thumbprint.</summary>
    internal List<string[]> Certificates { get; } = [];
    /// <summary>The outer signature plus the signatures nested in it.</summary>
    internal int Signatures { get; set; }
    /// <summary>The content digest the signature records (SpcIndirectDataContent messageDigest).</summary>
    internal byte[]? SignedHash { get; set; }
    /// <summary>The algorithm of that digest, when LanteZo can compute it.</summary>
    internal HashAlgorithmName? Algorithm { get; set; }
}

/// <summary>
/// Reads an Authenticode PKCS #7 blob: the recorded content digest, the signer and certificates,
/// time stamps and nested signatures. Nothing here decides trust.
/// </summary>
internal static class AuthenticodeSignature
{
    private const string SignedDataType = "1.2.840.113549.1.7.2";
    private const string IndirectDataType = "1.3.6.1.4.1.311.2.1.4";
    private const string NestedSignatureType = "1.3.6.1.4.1.311.2.4.1";
    private const string CounterSignatureType = "1.2.840.113549.1.9.6";
    private const string TimeStampTokenType = "1.3.6.1.4.1.311.3.3.1";
    private const string SigningTimeType = "1.2.840.113549.1.9.5";

    /// <summary>
    /// Fills facts from the blob of a cabinet's signature area. Fields read before a malformed
    /// part stay in facts; the malformation throws (AsnContentException or CryptographicException).
    /// </summary>
    internal static void ReadCab(byte[] blob, AuthenticodeSignatureFacts facts)
    {
        var signedData = OpenSignedData(blob);
        signedData.ReadInteger();
        signedData.ReadSetOf();
        var content = signedData.ReadSequence();
        var contentType = content.ReadObjectIdentifier();
        if (contentType != IndirectDataType)
            throw new CryptographicException("The signature does not carry Authenticode content.");
        var indirect = content.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
        indirect.ReadSequence();
        var digestInfo = indirect.ReadSequence();
        var algorithm = digestInfo.ReadSequence().ReadObjectIdentifier();
        var digest = digestInfo.ReadOctetString();
        facts.Algorithm = AlgorithmOf(algorithm);
        facts.SignedHash = digest;
        facts.Fields.Add(("Digest algorithm", facts.Algorithm?.Name ?? "unknown (" + algorithm + ")"));
        facts.Fields.Add(("Signed content digest", Convert.ToHexString(digest)));

        if (SignedData.Read(blob) is { } read)
        {
            facts.Fields.Add(("Signer", read.Signer ?? "not among the certificates in the file"));
            facts.Certificates.AddRange(read.Chain);
        }

        facts.Signatures = 1;
        // Skip the certificates [0] and CRLs [1] to reach the SignerInfos.
        while (signedData.HasData && signedData.PeekTag().TagClass == TagClass.ContextSpecific)
            signedData.ReadEncodedValue();
        var signerInfos = signedData.ReadSetOf();
        if (!signerInfos.HasData) return;
        var signer = signerInfos.ReadSequence();
        signer.ReadInteger();
        signer.ReadEncodedValue();
        signer.ReadSequence();
        if (signer.HasData && signer.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
            signer.ReadEncodedValue();
        signer.ReadSequence();
        signer.ReadOctetString();
        string? timeStamp = null;
        if (signer.HasData && signer.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 1)))
        {
            var unsigned = signer.ReadSetOf(new Asn1Tag(TagClass.ContextSpecific, 1));
            while (unsigned.HasData)
            {
                var attribute = unsigned.ReadSequence();
                var type = attribute.ReadObjectIdentifier();
                var values = attribute.ReadSetOf();
                while (values.HasData)
                {
                    var value = values.ReadEncodedValue();
                    if (type == NestedSignatureType) facts.Signatures++;
                    else if (type == CounterSignatureType) timeStamp ??= CounterSignatureTime(value) ?? "countersignature without a signing time";
                    else if (type == TimeStampTokenType) timeStamp ??= "RFC 3161 time stamp";
                }
            }
        }
        facts.Fields.Add(("Time stamp", timeStamp ?? "none"));
    }

    private static AsnReader OpenSignedData(byte[] blob)
    {
        var outer = new AsnReader(blob, AsnEncodingRules.BER).ReadSequence();
        if (outer.ReadObjectIdentifier() != SignedDataType)
            throw new CryptographicException("The signature is not PKCS #7 signed data.");
        return outer.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
    }

    /// <summary>The signing time of a PKCS #9 countersignature, in UTC, or null when it has none.</summary>
    private static string? CounterSignatureTime(ReadOnlyMemory<byte> value)
    {
        var counter = new AsnReader(value, AsnEncodingRules.BER).ReadSequence();
        counter.ReadInteger();
        counter.ReadEncodedValue();
        counter.ReadSequence();
        if (!counter.HasData || !counter.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0))) return null;
        var attributes = counter.ReadSetOf(new Asn1Tag(TagClass.ContextSpecific, 0));
        while (attributes.HasData)
        {
            var attribute = attributes.ReadSequence();
            if (attribute.ReadObjectIdentifier() != SigningTimeType) continue;
            var time = attribute.ReadSetOf();
            var tag = time.PeekTag();
            var at = tag.HasSameClassAndValue(Asn1Tag.GeneralizedTime) ? time.ReadGeneralizedTime() : time.ReadUtcTime();
            return "countersigned at " + at.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);
        }
        return null;
    }

    private static HashAlgorithmName? AlgorithmOf(string oid) => oid switch
    {
        "1.3.14.3.2.26" => HashAlgorithmName.SHA1,
        "2.16.840.1.101.3.4.2.1" => HashAlgorithmName.SHA256,
        "2.16.840.1.101.3.4.2.2" => HashAlgorithmName.SHA384,
        "2.16.840.1.101.3.4.2.3" => HashAlgorithmName.SHA512,
        "1.2.840.113549.2.5" => HashAlgorithmName.MD5,
        _ => null,
    };
}

/// <summary>
/// The content digest Authenticode records for a cabinet: every byte of the cabinet but the
/// reserved1 field, the cbCFHeader field and the 20-byte signature reference in the header
/// reserve, and nothing from the signature area after the cabinet.
/// </summary>
internal static class CabAuthenticodeDigest
{
    private const int FixedHeader = 36;
    private const int SignatureReference = 20;

    /// <summary>Why the recorded digest is not compared for this cabinet, or null when it is.</summary>
    internal static string? NotComparedReason(CabHeader header, HashAlgorithmName? algorithm)
    {
        if (algorithm is null)
            return "the signature names a digest algorithm LanteZo does not compute";
        if ((header.Flags & 0x0003) != 0)
            return "the cabinet is part of a set";
        if (header.HeaderReserve.Length != SignatureReference)
            return "the header reserve is not the 20-byte signature reference alone";
        if (header.CbCFFolder != 0 || header.CbCFData != 0)
            return "CAB folders or data blocks carry reserved bytes";
        if (header.HeaderEnd != FixedHeader + 4 + SignatureReference)
            return "the header has an unexpected length";
        return null;
    }

    /// <summary>The digest over the covered bytes, read in 64 KiB pieces with cancellation between them.</summary>
    internal static byte[] Compute(ICabSource source, CabHeader header, HashAlgorithmName algorithm, CancellationToken ct)
    {
        using var hash = IncrementalHash.CreateHash(algorithm);
        var head = new byte[FixedHeader + 4];
        source.ReadExactly(0, head);
        // signature "MSCF" (0-3); reserved1 (4-7) is left out.
        hash.AppendData(head, 0, 4);
        // cbCabinet, reserved2, coffFiles, reserved3, version, cFolders, cFiles, flags, setID,
        // iCabinet (8-35).
        hash.AppendData(head, 8, FixedHeader - 8);
        // cbCFFolder and cbCFData (38-39); cbCFHeader (36-37) and the reference are left out.
        hash.AppendData(head, FixedHeader + 2, 2);
        var buffer = new byte[64 * 1024];
        for (var offset = header.HeaderEnd; offset < header.CbCabinet;)
        {
            ct.ThrowIfCancellationRequested();
            var count = (int)Math.Min(buffer.Length, header.CbCabinet - offset);
            source.ReadExactly(offset, buffer.AsSpan(0, count));
            hash.AppendData(buffer, 0, count);
            offset += count;
        }
        return hash.GetHashAndReset();
    }
}
