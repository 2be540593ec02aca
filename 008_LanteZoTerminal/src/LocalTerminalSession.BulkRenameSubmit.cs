
namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// Enter on the bulk rename form: only a finished preview for the current fields, with no
    /// blocked name and at least one change, is submitted. The plan is made again off the
    /// terminal thread and each changing source is captured (RenamePrepare); RenameSubmit then
    /// queues the job only when the fresh plan matches the preview row by row.
    /// </summary>
    private void SubmitBulkRename(RenameForm form)
    {
        if (ExitPending()) return;
        if (form.Computing || form.Rows is not { } rows)
        {
            form.Problem ??= "Wait for the preview to finish.";
            return;
        }
        var rules = RenameRulesOf(form, out var problem);
        if (rules is null || rules != form.RowsFor)
        {
            form.Problem = problem ?? "The preview is older than the fields; wait for it to finish.";
            return;
        }
        if (rows.Any(row => row.Problem is not null)) return;
        var changes = rows.Count(row => row.Changes);
        if (changes == 0)
        {
            form.Problem = "These rules change no name.";
            return;
        }
        if (SessionStateRefusal() is { } refusal)
        {
            form.Problem = refusal;
            return;
        }
        form.Problem = null;
        form.Submitting = true;
        var prepare = new RenamePrepare
        {
            form = form,
            rules = rules,
            files = _jobs.FileOperations,
            session = this,
            rows = rows,
            changes = changes,
        };
        prepare.nameChanged = prepare.NameChanged;
        prepare.recordOrigin = prepare.RecordOrigin;
        // LongRunning: the existence probes and identity captures may wait on a slow disk.
        Task.Factory.StartNew(prepare.Prepare, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }
}
