/*
 * Builds a read-only inspection report for a Microsoft cabinet file: it checks the magic bytes,
 * parses the header through CabHeader, and returns sections for the cabinet header, its folders
 * and its signature. Windows trust verification is attempted only when Situation reports Asked;
 * the acquired lease is then held, through a using block, across parsing and signature reading,
 * and its Verify call is fed a SHA-256 of the signature blob. The Signature section combines the
 * locally parsed Authenticode facts, a local digest comparison and the Windows result. TrustStatus
 * then reduces that to one status sentence.
 */
using LanteZo.Core.Archives.Cab;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace LanteZo.Core.Inspect
{
    /// <summary>
    /// Read-only reader for the Microsoft cabinet format. Parsing belongs in the infrastructure
    /// reader (<see cref="CabHeader"/>); this class only turns it into the presentation model and
    /// fetches the Authenticode blob on demand.
    /// </summary>
    internal static class CabInspector
    {
        /// <summary>
        /// Caps both the folder lines listed and the reserve bytes shown, for the header reserve
        /// and for each folder reserve.
        /// </summary>
        internal const int MaxDetailsFolders = 64;
        private const string Format = "Microsoft cabinet (CAB), version 1.3";
        private const string SignatureWarning = "The signature could not be read: ";

        /// <summary>
        /// Result codes matched against SignatureTrustResult.Embedded and Catalog in TrustStatus
        /// and Signature; the two Helper codes mean the helper declined to check, not that the file
        /// failed.
        /// </summary>
        private const int TrustNoSignature = unchecked((int)0x800B0100);
        private const int BadDigest = unchecked((int)0x80096010);
        private const int SubjectNotTrusted = unchecked((int)0x800B0004);
        private const int CertExpired = unchecked((int)0x800B0101);
        private const int UntrustedRoot = unchecked((int)0x800B0109);
        private const int CertChaining = unchecked((int)0x800B010A);
        private const int ExplicitDistrust = unchecked((int)0x800B0111);
        private const int HelperSecuritySettings = unchecked((int)0xA0CA0001);
        private const int HelperDistrusted = unchecked((int)0xA0CA0002);

        /// <summary>
        /// Returns null when the magic bytes do not match, so callers can try other inspectors.
        /// Otherwise it returns a report, even for a damaged header, with the parse error given as
        /// a warning. Cancellation is checked up front and inside every range read.
        /// </summary>
        internal static InspectionReport Inspect(IContentSource source, CancellationToken ct,
            FileContentSource original = null, ISignatureTrustVerifier verifierOverride = null)
        {
            ct.ThrowIfCancellationRequested();
            if (!LooksLikeCabinet(source))
            {
                return null;
            }

            var outcome = SignatureTrustOutcome.Unavailable;
            ICabTrustLease lease = null;
            // Without an explicit original, the source itself serves for trust checking only if it
            // is a FileContentSource; otherwise the path is null and Situation yields
            // NotALocalFile.
            var original_ = original ?? source as FileContentSource;
            var verifier = verifierOverride ?? Inspectors.TrustVerifier;
            var situation = Situation(original_?.LocalPath, verifier);
            if (situation == CabTrustSituation.Asked)
            {
                // A lease is requested only in the Asked situation; in every other case outcome
                // stays Unavailable and lease stays null.
                lease = verifier.TryAcquire(original_, ct, out outcome);
                // A Verified outcome with no lease to verify against cannot be trusted, so it is
                // downgraded to Unavailable.
                if (lease == null && outcome == SignatureTrustOutcome.Verified)
                {
                    outcome = SignatureTrustOutcome.Unavailable;
                }
            }

            // A null lease is allowed here; the using block disposes a real lease only after the
            // signature has been verified.
            using (lease)
            {
                // The magic bytes are read again only when a lease was taken, since the file may
                // have been replaced while the lease was acquired.
                if (lease != null && !LooksLikeCabinet(source))
                {
                    return null; // raced out from under us; it is not a cabinet any more
                }
                var reader = new InfoSource(source, ct);
                CabHeader header;
                try
                {
                    // The header is parsed across the whole source, starting at offset zero.
                    header = CabHeader.Read(reader, 0, reader.Length, ct);
                }
                catch (InvalidDataException exception)
                {
                    // Format errors found by the parser become a report with no sections whose
                    // only warning is the parser's message.
                    return new InspectionReport(Format, System.Array.Empty<InspectionSection>(), new[] { exception.Message });
                }
                catch (EndOfStreamException)
                {
                    // A short read from InfoSource.ReadExactly while parsing means an offset or
                    // size ran past the end of the file.
                    return new InspectionReport(Format, System.Array.Empty<InspectionSection>(),
                        new[] { CabTexts.NotCabinet("its header points outside the file") });
                }

                var warnings = new List<string>();
                // area is null when the header names no signature; brokenReference marks a header
                // whose signature reference could not be resolved.
                var area = CabSignatureLocator.Find(header, reader.Length, out bool brokenReference);
                // Capacity three covers the Cabinet, optional CAB folders and Signature sections,
                // added in that order.
                var sections = new List<InspectionSection>(3) { Cabinet(header, reader.Length, area, brokenReference) };
                if (header.Folders.Count != 0)
                {
                    sections.Add(Folders(header));
                }
                sections.Add(Signature(reader, header, area, brokenReference, situation,
                    new SignatureTrustResult(outcome, 0, null), lease, warnings, ct));
                return new InspectionReport(Format, sections, warnings);
            }
        }

        /// <summary>
        /// The checks run in a fixed order. A non-Windows platform wins even for a local file, then
        /// a null or network path, and a missing verifier comes last.
        /// </summary>
        internal static CabTrustSituation Situation(string localPath, ISignatureTrustVerifier verifier)
        {
            if (!OperatingSystem.IsWindows())
            {
                return CabTrustSituation.NotWindows;
            }
            if (localPath == null || PathUtil.IsOnNetwork(localPath))
            {
                return CabTrustSituation.NotALocalFile;
            }
            return verifier == null ? CabTrustSituation.NoVerifier : CabTrustSituation.Asked;
        }

        private static bool LooksLikeCabinet(IContentSource source)
        {
            // Only the first 26 bytes are read; CabHeader.LooksLikeCabinet decides from those
            // alone.
            byte[] head = new ContentReader(source).Read(0, 26);
            return CabHeader.LooksLikeCabinet(head);
        }

        /// <summary>
        /// Produces the Cabinet section. Size, Contents, Header flags and Attributes used are
        /// always present; every other row is added only when its condition holds.
        /// </summary>
        private static InspectionSection Cabinet(CabHeader header, long length, CabSignatureArea area, bool brokenReference)
        {
            var fields = new List<(string, string)>
            {
                ("Size", CabTexts.Size(header.CbCabinet) + " stated in the header; the file has " + CabTexts.Size(length)),
                ("Contents", Count(header.DeclaredFileCount, "file") + " in " + Count(header.Folders.Count,
                    "CAB folder") + " (a CAB folder is a group of files compressed together)"),
            };
            // Bits 0x0001 and 0x0002 are the ones that lead to the previous and next cabinet names
            // being read; either one triggers the Set row.
            if ((header.Flags & 0x0003) != 0)
            {
                // ICabinet is zero-based, so a header value of 0 shows as "cabinet number 1".
                var set = FormattableString.Invariant($"cabinet number {header.ICabinet + 1:N0} of a set (set ID {header.SetId:N0})");
                if (header.CabinetPrev.HasValue)
                {
                    set += $"; previous: “{Name(header.CabinetPrev)}” on the disk “{Name(header.DiskPrev)}”";
                }
                if (header.CabinetNext.HasValue)
                {
                    set += $"; next: “{Name(header.CabinetNext)}” on the disk “{Name(header.DiskNext)}”";
                }
                fields.Add(("Set", set));
            }
            string flags = Hex(header.Flags);
            // Bits above the three known low flags are shown separately; for example, flags 0x000D
            // give 0x0008 as unknown.
            int unknown = header.Flags & ~0x0007;
            if (unknown != 0)
            {
                flags += "; unknown flags: " + Hex((ushort)unknown);
            }
            fields.Add(("Header flags", flags));
            if ((header.Reserved1 | header.Reserved2 | header.Reserved3) != 0)
            {
                fields.Add(("Reserved header fields in use", FormattableString.Invariant($"0x{header.Reserved1:X8}, 0x{header.Reserved2:X8}, 0x{header.Reserved3:X8}")));
            }
            // Flag 0x0004 is the one that brings in the reserve sizes for the header, folders and
            // data blocks.
            if ((header.Flags & 0x0004) != 0)
            {
                fields.Add(("Reserved space", $"header {Count(header.CbCFHeader, "byte")}, each CAB folder {Count(header.CbCFFolder, "byte")}, each data block {Count(header.CbCFData, "byte")}"));
            }
            // The raw header reserve is shown only when it was not resolved to a signature area
            // and no broken reference was found. The display is capped at MaxDetailsFolders bytes,
            // which is 64.
            if (header.CbCFHeader != 0 && area == null && !brokenReference)
            {
                fields.Add(("Header reserve (first 64 bytes)",
                    Bytes(header.HeaderReserve.Span.Slice(0, Math.Min(MaxDetailsFolders, (int)header.CbCFHeader)))));
            }
            int marked = 0;
            int unmarked = 0;
            ushort attribs = 0;
            // attribs collects the union of the attribute bits of every file, so one file with a
            // bit set is enough to list it.
            foreach (var file in header.Files)
            {
                attribs |= file.Attribs;
                // A name marked as UTF-8 counts only as marked, even if it contains high bytes.
                if ((file.Attribs & 0x0080) != 0)
                {
                    marked++;
                }
                else if (file.NameBytes.Span.ContainsAnyInRange((byte)0x80, (byte)0xff))
                {
                    unmarked++; // read as CP-1252, but no mark says which it is
                }
            }
            if (marked != 0 || unmarked != 0)
            {
                fields.Add(("Names", FormattableString.Invariant($"{marked:N0} marked as UTF-8, {unmarked:N0} with bytes outside ASCII and no mark (shown as Western European text)")));
            }
            string attributes = CabTexts.Attributes(attribs);
            if (attributes.Length == 0)
            {
                attributes = "none";
            }
            // 0x00E7 covers the attribute bits CabTexts names; any other bit set in any file is
            // reported as reserved.
            int unknownAttribs = attribs & ~0x00E7;
            if (unknownAttribs != 0)
            {
                attributes += "; reserved attribute bits: " + Hex((ushort)unknownAttribs);
            }
            fields.Add(("Attributes used", attributes));
            // Trailing data is reported only when there is no signature area. For example, a
            // 10,000-byte file whose header states 9,000 bytes shows 1,000 bytes.
            if (length > header.CbCabinet && area == null)
            {
                fields.Add(("Data after the cabinet", CabTexts.Size(length - header.CbCabinet)));
            }
            // FileTableDamage is set when the file table stopped early; Files then holds only the
            // entries read before that point.
            if (header.FileTableDamage != null)
            {
                fields.Add(("File list", $"damaged after {Count(header.Files.Count, "file")} ({header.FileTableDamage})"));
            }
            return new InspectionSection("Cabinet", fields);
        }

        /// <summary>
        /// Lists at most MaxDetailsFolders folders, numbered from 1. With 70 folders, 64 lines are
        /// followed by "… and 6 more CAB folders".
        /// </summary>
        private static InspectionSection Folders(CabHeader header)
        {
            var lines = new List<string>(Math.Min(header.Folders.Count, MaxDetailsFolders) + 1);
            for (int i = 0; i < Math.Min(header.Folders.Count, MaxDetailsFolders); i++)
            {
                var folder = header.Folders[i];
                string line = FormattableString.Invariant($"CAB folder {i + 1:N0}: {CabTexts.Method(folder.TypeCompress, true)}, {Count(folder.CCFData, "data block")}, data at offset {folder.CoffCabStart:N0}");
                if (header.CbCFFolder != 0)
                {
                    // Each folder's reserve is cut to at most 64 bytes for display.
                    line += "; reserve: " + Bytes(folder.Reserve.Span.Slice(0, Math.Min(MaxDetailsFolders, folder.Reserve.Length)));
                }
                lines.Add(line);
            }
            if (header.Folders.Count > MaxDetailsFolders)
            {
                lines.Add("… and " + Count(header.Folders.Count - MaxDetailsFolders, "more CAB folder"));
            }
            return new InspectionSection("CAB folders", System.Array.Empty<(string, string)>()) { Lines = lines };
        }

        /// <summary>
        /// Produces the Signature section. It reads the blob at area, parses it locally, compares
        /// the recorded digest when possible, and asks the lease to verify. The Status row is then
        /// placed first.
        /// </summary>
        private static InspectionSection Signature(InfoSource source, CabHeader header, CabSignatureArea area,
            bool brokenReference, CabTrustSituation situation, SignatureTrustResult result, ICabTrustLease lease,
            List<string> warnings, CancellationToken ct)
        {
            var parsed = new AuthenticodeSignatureFacts();
            var fields = new List<(string Field, string Value)>();
            var notes = new List<string>(2);

            ReadOnlyMemory<byte> messageDigest = default;
            // With no signature area this starts as true, so the lease is still asked to verify,
            // which covers the catalog case. With an area, it becomes true only once the blob has
            // been read in full.
            bool carriesSignature = area == null;
            if (area != null)
            {
                fields.Add(("Kind", "Authenticode (PKCS #7)"));
                fields.Add(("Size", Count(area.Length, "byte")));
                try
                {
                    var blob = new byte[area.Length];
                    source.ReadExactly(area.Offset, blob);
                    carriesSignature = true;
                    if (lease != null)
                    {
                        // The SHA-256 of the blob is computed only when a lease exists, because
                        // only lease.Verify uses it; otherwise messageDigest stays empty.
                        messageDigest = SHA256.HashData(blob);
                    }
                    AuthenticodeSignature.ReadCab(blob, parsed);
                }
                catch (Exception exception) when (exception is AsnContentException or CryptographicException or EndOfStreamException)
                {
                    warnings.Add(SignatureWarning + exception.Message);
                }
                if (parsed.Signatures > 1)
                {
                    parsed.Fields.Add(("Signatures", $"{parsed.Signatures} (the others nested in the first)"));
                }
                fields.AddRange(parsed.Fields);
                if (parsed.Fields.Count != 0)
                {
                    notes.Add("The signer, time stamp and certificate fields are LanteZo's own reading of the file. The Windows helper reports its verification result separately. The certificate and nested signature details come from the file.");
                }

                // Compare the digest recorded in the signature with the one computed over the cabinet.
                if (parsed.SignedHash is { } recorded)
                {
                    // A non-null reason means the digest cannot be compared for this header or
                    // algorithm, and the row states why.
                    var notComparedReason = CabAuthenticodeDigest.NotComparedReason(header, parsed.Algorithm);
                    if (notComparedReason != null)
                    {
                        fields.Add(("Signed hash matches the file", "not compared: " + notComparedReason));
                    }
                    else if (header.HeaderEnd <= header.CbCabinet)
                    {
                        // The digest is computed only when the header ends within the stated
                        // cabinet size. Otherwise no comparison row is added.
                        var computed = CabAuthenticodeDigest.Compute(source, header, parsed.Algorithm!.Value, ct);
                        fields.Add(("Signed hash matches the file",
                            computed.AsSpan().SequenceEqual(recorded)
                                ? "yes, the recorded digest matches the bytes LanteZo covers"
                                : "no, the recorded digest differs from the bytes LanteZo covers"));
                    }
                    // Either branch above adds a row with this name as the last field. Its
                    // presence there shows that a comparison row was just written. Kind was added
                    // earlier, so fields is never empty at this point.
                    if (fields[^1].Field == "Signed hash matches the file")
                    {
                        notes.Add("This compares only the recorded content digest. LanteZo does not verify its signature, the signer, or the separate cabinet-size hash.");
                    }
                }
            }

            if (lease != null)
            {
                // Verification is skipped with Unavailable when the reference is broken or the
                // signature blob could not be read.
                result = !brokenReference && carriesSignature
                    ? lease.Verify(messageDigest, ct)
                    : new SignatureTrustResult(SignatureTrustOutcome.Unavailable, 0, null);
            }
            // LanteZo's own comparison and Windows are independent signature paths. If they disagree,
            // rely on Windows' result rather than presenting two positive or negative answers.
            if (result.Outcome == SignatureTrustOutcome.Verified)
            {
                // The note appears when Windows accepted the embedded signature (Embedded 0) but
                // the local compare said no. It also appears when Windows reported BadDigest but
                // the local compare said yes.
                if (result.Embedded == 0 && fields.Any(field => field.Field == "Signed hash matches the file" && field.Value == "no, the recorded digest differs from the bytes LanteZo covers")
                    || result.Embedded == BadDigest && fields.Any(field => field.Field == "Signed hash matches the file" && field.Value == "yes, the recorded digest matches the bytes LanteZo covers"))
                {
                    notes.Add("LanteZo's own comparison disagrees with Windows' result; rely on Windows' result.");
                }
            }

            // Status is inserted at index 0 so that it comes before Kind, Size and the parsed
            // fields.
            fields.Insert(0, ("Status", TrustStatus(situation, result, area != null, brokenReference)));
            return new InspectionSection("Signature", fields)
            {
                Children = parsed.Certificates.Count == 0 ? System.Array.Empty<InspectionSection>() : new[]
                {
                    new InspectionSection($"Certificates ({parsed.Certificates.Count})", System.Array.Empty<(string, string)>())
                    {
                        Table = new InspectionTable(new[] { "Subject", "Issuer", "Valid from", "Valid to", "Thumbprint (SHA-1)" }, parsed.Certificates),
                    },
                },
                Lines = notes,
            };
        }

        /// <summary>
        /// Checks run in a fixed priority order. A broken reference overrides everything, then
        /// platform, locality and verifier. Next comes a Verified result, split by whether the file
        /// carries a signature. Every other outcome falls through to the reason switch at the end.
        /// </summary>
        internal static string TrustStatus(CabTrustSituation situation, SignatureTrustResult result,
            bool carriesSignature, bool brokenReference)
        {
            if (brokenReference)
            {
                return "The header refers to a signature that is not where it says. LanteZo reads no signature from this file.";
            }
            if (situation == CabTrustSituation.NotWindows)
            {
                return carriesSignature ? "Signature area present. Windows verification is unavailable on this platform." : "No signature in the file.";
            }
            if (situation == CabTrustSituation.NotALocalFile || situation == CabTrustSituation.Asked && result.Outcome == SignatureTrustOutcome.NotLocal)
            {
                return carriesSignature
                    ? "Signature area present. Windows verification requires the original cabinet as a file on a local NTFS or ReFS volume."
                    : "No signature in the file.";
            }
            if (situation == CabTrustSituation.NoVerifier)
            {
                return carriesSignature
                    ? "Present, not verified: LanteZo does not check signatures or trust here"
                    : "No signature in the file (a catalog on this computer may still list it).";
            }
            if (result.Outcome == SignatureTrustOutcome.Verified)
            {
                // Without its own signature, this file can still be accepted because Windows checked
                // a catalog elsewhere. Keep that distinct from LanteZo's signature parser reporting
                // that the file carried no signature.
                if (!carriesSignature)
                {
                    // For example, a Verified result with Embedded 0 on an unsigned file becomes
                    // Unavailable. It then falls through to "No signature in the file. Whether a
                    // catalog on this computer lists it was not checked: LanteZo's helper for this
                    // check is not available."
                    if (result.Embedded != TrustNoSignature)
                    {
                        // No Windows conclusion about a signature that is not in the file: do not
                        // turn that mismatch into a factual answer about the file.
                        result = new SignatureTrustResult(SignatureTrustOutcome.Unavailable, 0, null);
                    }
                    else if (result.Catalog == HelperSecuritySettings)
                    {
                        // Checking would have let Windows add a root certificate, so the catalog
                        // was not checked. Say so rather than calling the file unsigned.
                        return "No signature in the file. Whether a catalog on this computer lists it was not checked: Windows might add a root certificate to this computer to check it.";
                    }
                    else if (result.Catalog == HelperDistrusted)
                    {
                        return "No signature in the file. Whether a catalog on this computer lists it was not checked: a certificate of its signature is distrusted on this computer.";
                    }
                    else if (result.Catalog != 0)
                    {
                        return "There is no signature area in the file. LanteZo's Windows verification helper found no catalog that Windows accepted in this check.";
                    }
                    else
                    {
                        return "There is no signature area in the file. LanteZo's Windows verification helper reports an accepted catalog covering this file. Revocation was not checked. The catalog signer is not shown.";
                    }
                }
                else
                {
                    string code = FormattableString.Invariant($"0x{result.Embedded:X8}");
                    if (result.Embedded == HelperSecuritySettings)
                    {
                        // Checking would have let Windows add a root certificate. That is an answer
                        // about the computer, not about the file.
                        return "Present, not checked: Windows might add a root certificate to this computer to check it.";
                    }
                    if (result.Embedded == HelperDistrusted)
                    {
                        return "Present, not checked: a certificate of the signature is distrusted on this computer.";
                    }
                    // A zero Embedded code means Windows accepted the embedded signature; a
                    // nonzero Catalog then means that no catalog covered the file as well.
                    if (result.Embedded == 0 && result.Catalog != 0)
                    {
                        return "LanteZo's Windows verification helper reports that Windows accepted the embedded signature. Revocation was not checked.";
                    }
                    if (result.Embedded == 0)
                    {
                        return $"LanteZo's Windows verification helper reports that Windows accepted the embedded signature and a catalog covering this file. Revocation was not checked.";
                    }
                    if (result.Embedded == BadDigest)
                    {
                        return "LanteZo's Windows verification helper reports a digest mismatch.";
                    }
                    // At this point the embedded code is nonzero and not BadDigest, yet the
                    // catalog was accepted.
                    if (result.Catalog == 0)
                    {
                        return $"LanteZo's Windows verification helper did not accept the embedded signature (code {code}) and reports an accepted catalog covering this file. Revocation was not checked.";
                    }
                    // The TrustNoSignature case and the fallback case produce the same wording;
                    // only the code in the text differs.
                    return result.Embedded switch
                    {
                        TrustNoSignature => $"LanteZo's Windows verification helper did not accept the embedded signature (code {code}).",
                        UntrustedRoot => "LanteZo's Windows verification helper reports that the certificate chain ends in an untrusted root.",
                        CertChaining => "LanteZo's Windows verification helper could not build the certificate chain with the information available offline.",
                        CertExpired => "LanteZo's Windows verification helper reports a certificate was outside its validity period at the time Windows used.",
                        ExplicitDistrust => "LanteZo's Windows verification helper reports the signing certificate is explicitly distrusted on this computer.",
                        SubjectNotTrusted => "LanteZo's Windows verification helper reports Windows does not trust the signer for this purpose.",
                        _ => $"LanteZo's Windows verification helper did not accept the embedded signature (code {code}).",
                    };
                }
            }
            // This covers every outcome other than Verified, plus a Verified result that was
            // downgraded above; any unnamed outcome reads as helper unavailable.
            string reason = result.Outcome switch
            {
                SignatureTrustOutcome.TimedOut => "Windows did not answer in time.",
                SignatureTrustOutcome.FileChanged => "the file changed during the check, or another program was writing it.",
                SignatureTrustOutcome.NotACabinet => "Windows does not treat this file as a cabinet.",
                _ => "LanteZo's helper for this check is not available.",
            };
            return carriesSignature ? "Present, not checked: " + reason
                : "No signature in the file. Whether a catalog on this computer lists it was not checked: " + reason;
        }

        /// <summary>
        /// Uses invariant group separators and adds "s" unless the count is exactly 1. For example,
        /// 0 gives "0 files" and 1234 gives "1,234 files".
        /// </summary>
        private static string Count(int count, string singular)
            => count.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " " + singular + (count == 1 ? "" : "s");

        /// <summary>
        /// Always gives four uppercase hex digits, for example 0x0004.
        /// </summary>
        private static string Hex(ushort value) => FormattableString.Invariant($"0x{value:X4}");

        private static string Name(ReadOnlyMemory<byte>? value)
        {
            // A missing name is decoded from an empty span rather than throwing.
            return CabTexts.ShortName(CabNames.Decode(value.GetValueOrDefault().Span, 0, out _, out _));
        }

        /// <summary>
        /// BitConverter joins bytes with dashes; these become spaces, so { 0x01, 0xAB } shows as
        /// "01 AB".
        /// </summary>
        private static string Bytes(ReadOnlySpan<byte> value) => System.BitConverter.ToString(value.ToArray()).Replace('-', ' ');

        // Range reads with cancellation; the cabinet may be enormous
        private sealed class InfoSource : ICabSource
        {
            private readonly IContentSource source;
            private readonly CancellationToken ct;

            public InfoSource(IContentSource source, CancellationToken ct)
            {
                this.source = source;
                this.ct = ct;
                Length = source.Length;
            }

            public long Length { get; }

            public void ReadExactly(long offset, Span<byte> buffer)
            {
                // Reads in chunks of at most 64 KiB and checks cancellation before each chunk, so
                // a huge cabinet can be cancelled mid-read.
                while (!buffer.IsEmpty)
                {
                    ct.ThrowIfCancellationRequested();
                    int read = source.Read(offset, buffer.Slice(0, Math.Min(buffer.Length, 64 * 1024)));
                    // A zero-byte read means the range runs past the end of the source. The
                    // EndOfStreamException is turned into a report by Inspect, or into a warning
                    // by Signature.
                    if (read == 0)
                    {
                        throw new EndOfStreamException();
                    }
                    buffer = buffer.Slice(read);
                    offset += read;
                }
            }
        }
    }
}
