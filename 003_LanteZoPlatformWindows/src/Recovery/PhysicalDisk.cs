using System.Collections.Generic;
using System.Globalization;

namespace LanteZo.Platform.Windows.Recovery;

/// <summary>A whole physical disk, with its capacity, bus and drive letters.</summary>
public sealed record PhysicalDisk(
    int Number,
    long Length,
    string Model,
    string Bus,
    bool Removable,
    IReadOnlyList<string> Drives,
    string? Identity = null,
    string? InterfacePath = null)
{
    /// <summary>The <c>DOS</c> device path, e.g. <c>\\.\PhysicalDrive1</c>.</summary>
    public string Device => @"\\.\PhysicalDrive" + Number.ToString(CultureInfo.InvariantCulture);
}
