/*
 * Immutable record holding a content's length, checksums, packed streams, and counts of markers,
 * calls and jumps.
 */
using System.Collections.Generic;

namespace LanteZo.Archives.Writing;

internal sealed record SevenZipBcj2Content(
    long Length,
    string Sha256,
    uint Crc32,
    IReadOnlyList<SevenZipPackedStream> Streams,
    long Markers,
    long Calls,
    long Jumps);
