/*
 * Holds the string ids that code uses to name shared commands, so each id is written once. The
 * values are dotted keys grouped by prefix, and they do not always repeat the constant's name:
 * FileNewDirectory is "file.mkdir", PanelToggleDetails is "panel.quickView", and ContextMenu sits
 * under "file.".
 */
namespace LanteZo.Core.Commands;

/// <summary>The ids of the shared commands that code names directly.</summary>
public static class CommandIds
{
    /// <summary>
    /// These are const, so their values are compiled into every assembly that uses them, and
    /// changing a value requires rebuilding those callers.
    /// </summary>
    public const string FileCopy = "file.copy";
    public const string FileMove = "file.move";
    public const string FileRename = "file.rename";
    public const string FileDelete = "file.delete";
    public const string FileDeletePermanent = "file.deletePermanent";
    public const string FileNewDirectory = "file.mkdir";
    public const string FileNewEvidenceTextFile = "file.editNew";
    public const string FileEdit = "file.edit";
    public const string FileView = "file.view";
    public const string FileUndo = "file.undo";
    public const string PanelMark = "mark.toggleDown";
    public const string PanelMarkAll = "mark.all";
    public const string PanelMarkNone = "mark.none";
    public const string PanelEqualize = "panel.equalize";
    public const string PanelSwap = "panel.swap";
    public const string PanelToggleDetails = "panel.quickView";
    public const string PanelSortName = "sort.name";
    public const string PanelSortSize = "sort.size";
    public const string PanelSortTime = "sort.time";
    public const string PanelSortExtension = "sort.ext";
    public const string PanelSortUnsorted = "sort.none";
    public const string PanelBack = "nav.back";
    public const string PanelForward = "nav.forward";
    public const string PanelParent = "nav.parent";
    public const string TabNew = "tab.new";
    public const string TabClose = "tab.close";
    public const string TabNext = "tab.next";
    public const string TabPrevious = "tab.prev";
    public const string TabOpenFolderInNewTab = "tab.openFolderInNewTab";
    public const string CommandPalette = "app.palette";
    public const string ContextMenu = "file.contextMenu";
    public const string Help = "app.help";
}
