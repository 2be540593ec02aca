namespace LanteZo.Core.Analysis;

/// <summary>What a disk-usage analysis counts. The first four are the choices the front ends offer, in their order.</summary>
public enum AnalysisMetric
{
    FileSize,
    UniqueFileSize,
    OnDisk,
    Files,
    ReferencedFileSet,
    AllocatedLowerBound,
    Logical = FileSize,
    LogicalSize = FileSize,
    LogicalBytes = FileSize,
    LogicalSizes = FileSize,
    Unique = UniqueFileSize,
    PhysicalSize = UniqueFileSize,
    UniqueFileArea = UniqueFileSize,
    Allocated = OnDisk,
    AllocatedBytes = OnDisk,
    Allocation = OnDisk,
    AllocatedSize = OnDisk,
    DiskSizeReported = OnDisk,
    FileCount = Files,
    PathCount = Files
}
