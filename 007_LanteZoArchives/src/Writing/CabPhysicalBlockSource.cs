/*
 * Holds the cursor for reading one folder's data blocks from a cabinet source: the physical
 * offset, which starts at the folder's first data block, the count of blocks taken and the plain
 * bytes produced.
 */
namespace LanteZo.Archives.Writing;

using System.Buffers.Binary;
using LanteZo.Core.Archives.Cab;

/// <summary>Pulls data blocks in order from one folder's compressed stream.</summary>
internal sealed partial class CabPhysicalBlockSource : ICabBlockSource
{
    private ICabSource source;
    private CabFolderEntry folder;
    private int dataReserve;
    private long end;
    private Action<long, int, long, int>? beforeRecord;
    private Func<InvalidDataException>? sizeOverflow;
    private long at;
    private int blocks;
    private long plainAt;

    public CabPhysicalBlockSource(ICabSource source, CabFolderEntry folder, int dataReserve, long end,
        Action<long, int, long, int>? beforeRecord = null, Func<InvalidDataException>? sizeOverflow = null)
    {
        this.source = source;
        this.folder = folder;
        this.dataReserve = dataReserve;
        this.end = end;
        this.beforeRecord = beforeRecord;
        this.sizeOverflow = sizeOverflow;
        at = folder.CoffCabStart;
    }

    /// <summary>
    /// The folder's CCFData gives its block count; the folder is exhausted once that many blocks
    /// are taken.
    /// </summary>
    internal bool AtEnd => blocks == folder.CCFData;
    internal long PhysicalBytes => at - folder.CoffCabStart;
    internal long PlainBytes => plainAt;
}
