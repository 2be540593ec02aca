using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Content;

/// <summary>
/// A provider whose content reads can share state across one operation (an archive's decoded
/// folders, for one): it opens an item within <paramref name="operation"/>'s budget.
/// </summary>
internal interface IArchiveOperationContent
{
    IContentSource OpenForOperation(ItemRef item, ArchiveReadOperation? operation, ContentOutputKind? output,
        out OutputEfsObservation? provenance);
}
