using LanteZo.Core.Operations;

namespace LanteZo.Core.Verification;

/// <summary>One line of a checksum file: the file it names, the kind and value it expects, and where it stood.</summary>
public sealed record ChecksumClaim(ChecksumKind Kind, string Expected, string Target, string Source, int Line);

/// <summary>A claim compared with the file it names.</summary>
public sealed record ChecksumComparison(ChecksumClaim Claim, string? Actual, bool Matches);

/// <summary>A detached signature and the file it signs.</summary>
public sealed record SignatureClaim(string Signature, string Target);

/// <summary>What checking a signature said; <paramref name="Manifest"/> names the checksum file it covers, if it
/// signs one rather than the file itself.</summary>
public sealed record SignatureCheck(SignatureClaim Claim, string? Manifest, SignatureResult Result);
