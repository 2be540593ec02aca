/*
 * Pairs an access decision, null when undecidable, with the ACL class that decided it.
 */
namespace LanteZo.Core.Permissions;

internal readonly record struct PosixAccessEstimate(
    bool? Granted,
    PosixAccessClass AccessClass);
