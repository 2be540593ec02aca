/*
 * Tells where a result came from. Offline, Recorded and Saved follow Inventory, which equals
 * ImportedInventory (1), so they take 2, 3 and 4.
 */
namespace LanteZo.Core.Analysis;

/// <summary>Where a result came from.</summary>
public enum AnalysisOrigin
{
    LiveSession,
    ImportedInventory,
    Live = LiveSession,
    Scan = LiveSession,
    LiveNtfs = LiveSession,
    Imported = ImportedInventory,
    Inventory = ImportedInventory,
    Offline,
    Recorded,
    Saved
}
