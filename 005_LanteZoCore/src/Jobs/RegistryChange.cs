using LanteZo.Core.Resources;

namespace LanteZo.Core.Jobs;

/// <summary>Raw REG_* value and bytes at capture time; null means no value.</summary>
public sealed record RegistryValueSnapshot(uint Type, byte[] Data);

/// <summary>One committed registry mutation or an in-doubt mutation pending reconciliation. Expected/Desired let recovery compare independent reads against the exact captured transformation.</summary>
public sealed record RegistryChange(
    RegistryAction Action,
    Location Key,
    string Name,
    RegistryValueSnapshot? Expected = null,
    RegistryValueSnapshot? Desired = null,
    Location? TargetKey = null,
    string? TargetName = null,
    string? TreeDigest = null);
