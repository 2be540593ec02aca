using LanteZo.Core.Jobs;
using LanteZo.Core.Selection;

namespace LanteZo.Transfers;

/// <summary>
/// The job options a local copy review is prepared with, in the order of <see cref="TransferOptions"/>:
/// how conflicts are met, how the copy is verified, which names pass, the rate limit in bytes a
/// second (0 for none) and whether relative folders are flattened.
/// </summary>
public sealed record LocalCopyOptions(
    ConflictPolicy Conflicts,
    VerifyMode Verify,
    Mask? Filter,
    long RateLimit,
    bool Flatten);
