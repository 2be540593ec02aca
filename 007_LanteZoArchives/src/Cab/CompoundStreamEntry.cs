/*
 * Records a compound-file stream's raw name, starting sector and byte size.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using LanteZo.Core.Archives;
using LanteZo.Core.Archives.Cab;

namespace LanteZo.Archives.Cab;

internal sealed record CompoundStreamEntry(string RawName, uint StartSector, long Size);
