namespace LanteZo.Core.Compare;

/// <summary>One line of a sync plan: what should happen to the entry on the
/// destination side, and why that is the default.</summary>
public sealed class SyncItem
{
    public SyncItem(TreeDiffEntry entry, SyncAction action, bool include, string reason)
    {
        Entry = entry;
        Action = action;
        Reason = reason;
        // Nothing to do means nothing to include
        Include = include && action != SyncAction.Leave;
    }

    public TreeDiffEntry Entry { get; }

    public SyncAction Action { get; }

    public string Reason { get; }

    /// <summary>False means skipped; the user's answer lands here.</summary>
    public bool Include { get; set; }

    /// <summary>
    /// Leave is the only action that cannot be included; only the constructor acts on it, the
    /// Include setter does not look at it.
    /// </summary>
    public bool CanInclude => Action != SyncAction.Leave;

    public override string ToString()
    {
        // Undefined action values also read as "leave". A folder copied with reason "new" prints
        // "copy photos/, included, new".
        var verb = Action switch
        {
            SyncAction.Copy => "copy",
            SyncAction.ReplaceOlder => "replace older",
            SyncAction.Replace => "replace",
            SyncAction.Remove => "remove",
            _ => "leave",
        };
        return $"{verb} {Entry.RelativePath}{(Entry.IsFolder ? "/" : "")}, "
             + $"{(Include ? "included" : "excluded")}, {Reason}";
    }
}
