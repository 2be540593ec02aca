/*
 * Holds two 16-bit values, Bits and TouchedBits, as a Mode-section change.
 */
namespace LanteZo.Core.Permissions;

public sealed record ChangePermissionMode(ushort Bits, ushort TouchedBits) : PermissionDelta(PermissionSections.Mode);
