using System.Buffers.Binary;
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

/// <summary>
/// One directory-index record a fast NTFS discovery returned: the file reference of the object and
/// of its parent folder, its attribute bits, and its raw UTF-16LE name.
/// </summary>
public sealed record AnalysisNtfsObservation(UInt128 ObjectId, UInt128 ParentId, uint Attributes, ImmutableArray<byte> RawName)
{
    /// <summary>
    /// The entry the discovery record alone supports, for an object that could not be measured:
    /// its name and kind come from the directory index; no size, allocation, identity or time is
    /// claimed. A reparse point is recorded as a link, a recall-on-access object as cloud.
    /// </summary>
    public AnalysisEntry ToEntry(DateTimeOffset observedUtc)
    {
        var kind = (Attributes & 0x400) != 0 ? AnalysisKind.Link : (Attributes & 0x10) != 0 ? AnalysisKind.Directory : AnalysisKind.File;
        var missing = AnalysisMeasurement.Missing(MeasurementState.Unsupported);
        return new(RawName, AnalysisRawNames.Decode("utf16le", RawName.AsSpan()), RawName, kind, null, missing, missing, missing,
            null, $"ntfs:{ObjectId:X}:{ParentId:X}:{Attributes:X}", (Attributes & (0x40000 | 0x400000 | 0x1000)) != 0,
            (Attributes & 0x800) != 0, "utf16le", observedUtc, null, 1)
        {
            Sparse = (Attributes & 0x200) != 0
        };
    }

    /// <summary>
    /// An NTFS name is 1 to 255 UTF-16 code units (2 to 510 bytes), holds no NUL, '/' or '\', and is
    /// neither "." nor "..".
    /// </summary>
    public static bool ValidName(ReadOnlySpan<byte> raw)
    {
        if (raw.Length < 2 || raw.Length > 510 || (raw.Length & 1) != 0) return false;
        int units = raw.Length / 2;
        bool dots = true;
        for (int i = 0; i < units; i++)
        {
            char c = (char)BinaryPrimitives.ReadUInt16LittleEndian(raw[(i * 2)..]);
            if (c is '\0' or '/' or '\\') return false;
            dots &= c == '.';
        }
        return !(dots && units <= 2);
    }
}

/// <summary>
/// A held NTFS volume that can be walked from its master file table instead of folder by folder.
/// Discovery fills an index of directory records; Measure then observes one page of them.
/// </summary>
internal interface IAnalysisNtfsScan
{
    /// <summary>The ordinary backend of the held volume root.</summary>
    IAnalysisBackend Source { get; }
    /// <summary>The file reference of the volume root; zero when unknown.</summary>
    UInt128 RootId { get; }
    /// <summary>The file reference of a private-state boundary on this volume, or null when it lies elsewhere.</summary>
    UInt128? GetPrivateBoundaryId(IAnalysisBackend protection);
    /// <summary>Throws when the held volume no longer is the one approved.</summary>
    void ValidateVolume(CancellationToken cancellation);
    /// <summary>Runs discovery into <paramref name="discovery"/>, honouring pause requests through <paramref name="control"/>.</summary>
    Task<AnalysisNtfsOutcome> CaptureAsync(AnalysisNtfsDiscovery discovery, AnalysisNtfsControl control, CancellationToken cancellation);
    /// <summary>Observes one page of children below <paramref name="ancestry"/>; an entry is null when the object is gone.</summary>
    AnalysisEntry?[] Measure(IReadOnlyList<AnalysisNtfsObservation> ancestry, IReadOnlyList<AnalysisNtfsObservation> children, bool detailed, CancellationToken cancellation);
}
