using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Archives;

/// <summary>
/// A file system that can publish a rebuilt legacy ZIP over the original while both stay pinned,
/// instead of replacing it by name.
/// </summary>
internal interface ILegacyZipInPlacePublisher
{
    /// <summary>Pins the open object so it cannot be renamed or replaced until the pin is disposed; null when it cannot.</summary>
    SafeFileHandle? PinLegacyZipForPublication(SafeFileHandle opened);

    /// <summary>Publishes the pinned rebuild over the pinned original; null means this route does not apply.</summary>
    LegacyZipInPlaceResult? TryPublishLegacyZipInPlace(string archive, string stage, string backup,
        LegacyZipRollbackFile original, SafeFileHandle originalPin, LegacyZipRollbackFile rebuilt,
        SafeFileHandle stagePin, Action checkpoint);
}
