/*
 * Immutable record of one registry action with its key, view and name, plus optional expected,
 * desired and target details.
 */
namespace LanteZo.Core.Jobs;

public sealed record ElevatedRegistryChange(RegistryAction Action, string KeyPath, string View, string Name, uint? ExpectedType = null, string? ExpectedData = null, uint? DesiredType = null, string? DesiredData = null, string? TargetKeyPath = null, string? TargetName = null, string? TreeDigest = null);
