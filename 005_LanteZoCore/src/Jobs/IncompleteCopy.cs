/*
 * A record for a copy at Path made from Source, holding its length, UTC timestamps and an optional
 * content hash text.
 */
using System;

namespace LanteZo.Core.Jobs;

public sealed record IncompleteCopy(
    string Path, string Source, long Length, DateTime ModifiedUtc, DateTime CreatedUtc, string? ContentSHA256)
{
    /// <summary>
    /// Leaves ContentSHA256 null.
    /// </summary>
    public IncompleteCopy(string Path, string Source, long Length, DateTime ModifiedUtc, DateTime CreatedUtc)
        : this(Path, Source, Length, ModifiedUtc, CreatedUtc, ContentSHA256: null) { }

    /// <summary>
    /// The five-part deconstruction drops ContentSHA256, so the record can be matched with either
    /// five or six positional elements.
    /// </summary>
    public void Deconstruct(out string Path, out string Source, out long Length, out DateTime ModifiedUtc, out DateTime CreatedUtc)
        => (Path, Source, Length, ModifiedUtc, CreatedUtc) = (this.Path, this.Source, this.Length, this.ModifiedUtc, this.CreatedUtc);
}
