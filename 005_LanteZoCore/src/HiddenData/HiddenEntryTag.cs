/*
 * Pairs a hidden item with a summary and detail lines for display; its kind text adds the item's
 * namespace in parentheses when one is set.
 */
using System.Collections.Generic;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;

namespace LanteZo.Core.HiddenData;

public sealed record HiddenEntryTag(
    HiddenItem Item,
    string Summary,
    IReadOnlyList<string> Details,
    FileIdentity? SourceIdentity = null)
    : IDisplayDetails
{
    public string KindText => this.Item.KindText + (this.Item.Namespace == null ? "" : $" ({this.Item.Namespace})");
    public string DetailsText => this.Summary;
}
