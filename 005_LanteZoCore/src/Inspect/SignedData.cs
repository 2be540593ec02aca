/*
 * Reads a BER-encoded PKCS#7 signedData blob, loads up to 32 embedded X.509 certificates, and
 * matches the first SignerInfo to one of them, either by issuer and serial number or by subject
 * key identifier. It returns the signer's simple name and one row per loaded certificate, with
 * dates formatted from UTC. A wrong content type or any exception other than cancellation yields
 * null. Certificates are disposed in the finally block, so only strings leave the method.
 */
using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;

namespace LanteZo.Core.Inspect;

// PKCS#7 signer + certificate chain. "Signed" ≠ trusted: this only reports key identifiers
// and names. Certs loaded with X509CertificateLoader (CA5397); NO VerifySignatureOnly/X509Chain.Build (CA5385/CA5386).
internal static class SignedData
{
    /// <returns>(SignerCN, chain rows [Subject, Issuer, NotBeforeIso, NotAfterIso, Thumbprint]).</returns>
    public static (string? Signer, List<string[]> Chain)? Read(ReadOnlyMemory<byte> blob)
    {
        // Declared outside the try so that the finally block can dispose every loaded certificate,
        // even when parsing throws partway through.
        var certs = new List<X509Certificate2>();
        try
        {
            var outer = new AsnReader(blob, AsnEncodingRules.BER).ReadSequence();
            if (outer.ReadObjectIdentifier() != "1.2.840.113549.1.7.2") return null;   // signedData
            // The [0] EXPLICIT wrapper holds the SignedData SEQUENCE itself.
            var sd = outer.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
            sd.ReadInteger();                                                            // version
            sd.ReadSetOf();                                                              // digestAlgorithms
            sd.ReadSequence();                                                           // encapContentInfo (excluded by design)
            // The certificates field [0] and the crls field [1] are both optional, so each is read
            // only when its tag comes next; otherwise parsing goes straight to signerInfos.
            if (sd.HasData && sd.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
            {
                var certSet = sd.ReadSetOf(new Asn1Tag(TagClass.ContextSpecific, 0));
                // The 32-certificate cap leaves any extra entries unread inside certSet, but sd
                // has already moved past the whole set.
                while (certSet.HasData && certs.Count < 32)
                {
                    var raw = certSet.ReadEncodedValue();
                    // Only real X.509 Certificate SEQUENCEs ([0] IMPLICIT slot can be CMS
                    // ExtendedCertificate [1] / AttributeCertificateV2 [2]).
                    if (Asn1Tag.Decode(raw.Span, out _).HasSameClassAndValue(Asn1Tag.Sequence))
                        certs.Add(X509CertificateLoader.LoadCertificate(raw.Span));
                }
            }
            if (sd.HasData && sd.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 1)))
                sd.ReadEncodedValue();                                                   // crl

            X509Certificate2? signer = null;
            var signerInfos = sd.ReadSetOf();
            if (signerInfos.HasData)
            {
                // Only the first SignerInfo is examined.
                var si = signerInfos.ReadSequence();
                si.ReadInteger();                                                        // version
                // The sid field is either an IssuerAndSerialNumber SEQUENCE or a [0]
                // subjectKeyIdentifier.
                if (si.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
                {
                    var iasn = si.ReadSequence();
                    // The issuer is matched as raw DER bytes, so the encoding must be identical
                    // byte for byte.
                    var issuer = iasn.ReadEncodedValue().ToArray();
                    var serial = iasn.ReadIntegerBytes().ToArray();
                    signer = certs.FirstOrDefault(c =>
                        c.IssuerName.RawData.AsSpan().SequenceEqual(issuer) &&
                        Trim(c.SerialNumberBytes.Span).SequenceEqual(Trim(serial)));
                }
                else
                {
                    var keyId = si.ReadOctetString(new Asn1Tag(TagClass.ContextSpecific, 0));
                    signer = certs.FirstOrDefault(c => c.Extensions.OfType<X509SubjectKeyIdentifierExtension>()
                        .FirstOrDefault()?.SubjectKeyIdentifierBytes.Span.SequenceEqual(keyId) == true);
                }
            }

            var chain = certs.Select(c => new[]
            {
                c.GetNameInfo(X509NameType.SimpleName, false),
                c.GetNameInfo(X509NameType.SimpleName, true),
                c.NotBefore.ToUniversalTime().ToString("yyyy-MM-dd"),
                c.NotAfter.ToUniversalTime().ToString("yyyy-MM-dd"),
                c.Thumbprint,
            }).ToList();
            // Signer is null when there is no SignerInfo or when no certificate matches it.
            return (signer?.GetNameInfo(X509NameType.SimpleName, false), chain);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
        finally { foreach (var comp in certs) comp.Dispose(); }
    }

    /// <summary>
    /// Strips leading zero bytes but keeps the last byte: 00 00 7F becomes 7F and 00 stays 00. This
    /// lets serials that differ only in sign padding match.
    /// </summary>
    private static ReadOnlySpan<byte> Trim(ReadOnlySpan<byte> serial)
    {
        int i = 0;
        while (i < serial.Length - 1 && serial[i] == 0) i++;
        return serial[i..];
    }
}
