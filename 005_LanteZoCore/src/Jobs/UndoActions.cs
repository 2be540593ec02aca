namespace LanteZo.Core.Jobs;

/// <summary>How one recorded Undo step reads in an Undo review, with the full paths it affects.</summary>
public static class UndoActions
{
    /// <summary>What the step does, and where: a move or rename names both ends, a restore the path it goes back to.</summary>
    public static string Describe(UndoStep step) => step.Kind switch
    {
        UndoKind.MoveBack => "Move back: " + step.From + " → " + step.To,
        UndoKind.RenameBack or UndoKind.RenameBatchBack => "Rename back: " + step.From + " → " + step.To,
        UndoKind.RestoreRecycled => "Restore from " + RecycleText.FromDestination + ": " + step.To,
        UndoKind.RemoveFile => "Remove the created file: " + step.From,
        UndoKind.RemoveEmptyDirectory => "Remove the created folder while it is empty: " + step.From,
        UndoKind.RemoveCreatedLink => "Remove the created link: " + step.From,
        UndoKind.RemoveCreatedHardLink => "Remove the created hard link: " + step.From,
        UndoKind.KeepCreated => "Keep as created: " + step.From,
        UndoKind.UndoRegistry when step.Registry is { } change =>
            "Undo the Registry change " + change.Action + " of " + (change.Name.Length == 0 ? "the default value" : change.Name) + " in " + change.Key.Path,
        _ => "Undo a Registry change",
    };
}
