namespace LanteZo.Archives;

/// <summary>Lists an archive's members and opens one member's content by its listed index.</summary>
internal interface IMemberReader : IDisposable
{
    /// <summary>The format name shown for the archive.</summary>
    string Format { get; }

    /// <summary>True when members share one read cursor, so only one may be open at a time.</summary>
    bool SharesCursor { get; }

    IEnumerable<MemberInfo> List(Action<string> warn, CancellationToken ct);

    Stream Open(int index, CancellationToken ct);
}

/// <summary>A reader that holds the archive's volume files open.</summary>
internal interface IVolumeStreams
{
    IReadOnlyList<FileStream> VolumeStreams { get; }
    IReadOnlyList<string> VolumePaths { get; }
}

/// <summary>A reader that checks its held volumes again and returns their paths.</summary>
internal interface IVolumeRediscovery
{
    IReadOnlyList<string> Rediscover();
}

/// <summary>A reader that knows the byte length of the archive it read.</summary>
internal interface IArchiveLength
{
    long ArchiveLength { get; }
}

/// <summary>A reader that has notes for the listing, filled in while it lists.</summary>
internal interface IListingNotes
{
    IReadOnlyList<string> Notes { get; }
}

/// <summary>A reader that can say why the archive cannot be rewritten (null when it can).</summary>
internal interface IWriteRefusalSource
{
    string? WriteRefusal { get; }
}

/// <summary>A reader that estimates the memory it keeps while open.</summary>
internal interface IRetainedMemory
{
    long RetainedBytes { get; }
}
