namespace LanteZo.Core.Verification;

/// <summary>Everything checking one file found: the overall state and text, each checksum and signature
/// compared, and notes.</summary>
public sealed record VerificationResult(VerificationState State, string Text)
{
    public IReadOnlyList<ChecksumComparison> Checksums { get; init; } = [];
    public IReadOnlyList<SignatureCheck> Signatures { get; init; } = [];
    /// <summary>What was found when nothing could be compared: why not.</summary>
    public IReadOnlyList<string> Details { get; init; } = [];
    public IReadOnlyList<string> Notes { get; init; } = [];
}
