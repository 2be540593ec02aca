using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Analysis;

/// <summary>
/// One selected root's read-only metadata source. A scan reads the root entry, then each folder's
/// children; every folder is re-validated against the identity this backend bound to it.
/// </summary>
public interface IAnalysisBackend : IDisposable
{
    RootBinding Root { get; }
    AnalysisEntry RootEntry { get; }
    /// <summary>The allocation basis recorded with every measurement of this source.</summary>
    string Basis { get; }
    /// <summary>The key of the device that serves this root, for per-device I/O turns.</summary>
    string IoDeviceKey => PathUtil.GetDeviceKey(Root.CanonicalLocator);
    IEnumerable<AnalysisEntry> Children(AnalysisEntry directory, CancellationToken cancellation);
    void ValidateReadScope(AnalysisEntry directory);
    AnalysisRootContainment ContainsRoot(IAnalysisBackend other);
}

/// <summary>A source that can add a per-file extra allocation (such as a resource fork) to its entries.</summary>
internal interface IAnalysisDetailedBackend
{
    string? ExtraAllocationBasis { get; }
    AnalysisEntry ReadDetailedRoot(CancellationToken cancellation);
    IEnumerable<AnalysisEntry> ReadDetailedChildren(AnalysisEntry directory, Func<AnalysisEntry, bool> mayMeasure, CancellationToken cancellation);
}

/// <summary>A source that can report the capacity of the volume holding its root.</summary>
internal interface IAnalysisVolumeBackend
{
    AnalysisVolumeCapacity? ReadVolumeCapacity(CancellationToken cancellation);
}
