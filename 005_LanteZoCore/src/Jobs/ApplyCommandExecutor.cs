/*
 * Runs each reviewed command invocation of a job in order as a child process, writing a journal
 * intent before the start and an outcome after it. An invocation with a preset problem is skipped
 * as a failed root without running. A start failure is Failed, and a nonzero or missing exit code
 * is Uncertain. Output is kept as bounded tails, and canceling the job kills the running process
 * tree.
 */
using System.Diagnostics;
using System.Text;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

/// <summary>Runs the reviewed command once per invocation, each to its end, and keeps the end of what each
/// wrote. A command's changes have no inverse, so this job leaves no Undo.</summary>
internal sealed class ApplyCommandExecutor(Job job, IFileSystemOperations fs, JobJournal journal) : ExecutorBase(job, fs, journal)
{
    public override void Execute()
    {
        var invocations = Job.Request.Invocations!;
        // Each invocation is one item, so the totals are known and final up front.
        Job.AddTotals(invocations.Count);
        Job.TotalsFinal = true;
        for (int index = 0; index < invocations.Count; index++)
        {
            Job.Checkpoint();
            var invocation = invocations[index];
            // The path used in issues and the journal is the item's file-system path, then the
            // item's text, then the working directory.
            var path = invocation.Item?.FileSystemPath ?? invocation.Item?.ToString() ?? invocation.WorkingDirectory;
            Job.SetCurrent(invocation.Display);
            if (!string.IsNullOrEmpty(invocation.Problem))
            {
                Issue(IssueSeverity.Error, path, invocation.Problem, StepOutcome.CanceledBeforeChange);
                Job.ItemSkipped();
                Job.RootFailed(index);
                continue;
            }
            // The intent step is opened before starting, so a failed start closes it too.
            int step = Journal.Intent("command", path, invocation.Display);
            JobCommandResult result;
            try { result = Run(invocation.StartInfo(), path); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
            {
                Journal.Done(step, StepOutcome.Failed, ex.Message);
                Issue(IssueSeverity.Error, path, "The command could not start: " + ErrorText.Describe(ex), StepOutcome.Failed);
                Job.ItemFailed();
                Job.RootFailed(index);
                continue;
            }
            // The command has run, so its result and an undo remainder are recorded whatever the
            // exit code.
            Job.AddCommandResult(result);
            Job.RecordUndoRemainder(path, "A command's changes have no automatic inverse.");
            if (result.ExitCode == 0)
            {
                Journal.Done(step, StepOutcome.Committed);
                Job.ItemDone();
                Job.RootCompleted(index);
            }
            else
            {
                // A nonzero code, or none after a stop, is Uncertain rather than Failed because
                // the command did run.
                Journal.Done(step, StepOutcome.Uncertain, result.ExitCode is { } code ? "exit code " + code : "no exit code");
                Issue(IssueSeverity.Error, path, result.ExitCode is { } code2
                    ? $"The command ended with exit code {code2}."
                    : "The command was stopped before it ended.", StepOutcome.Uncertain);
                Job.ItemFailed();
                Job.RootFailed(index);
            }
        }
        Job.SetCurrent(null);
    }

    /// <summary>Runs one process to its end; canceling the job ends the process and its children.</summary>
    private JobCommandResult Run(ProcessStartInfo start, string path)
    {
        // Input is redirected only to be closed at once, so a command that reads input gets end of
        // file instead of waiting.
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.RedirectStandardInput = true;
        using var process = Process.Start(start) ?? throw new InvalidOperationException("The command did not start.");
        process.StandardInput.Close();
        var output = new Tail();
        var error = new Tail();
        // Lines arrive on other threads; a null Data marks the end of a stream and is skipped.
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) output.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) error.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Cancellation kills the whole tree while WaitForExit blocks. If the process has already
        // exited, Kill throws InvalidOperationException, which is ignored. WaitForExit without a
        // timeout also waits for the redirected output to drain.
        using (Job.Token.Register(() => { try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } }))
            process.WaitForExit();
        // A stopped run records no exit code.
        bool stopped = Job.IsCancellationRequested;
        return new JobCommandResult(path, stopped ? null : process.ExitCode, output.Text, error.Text,
            output.Truncated, error.Truncated, stopped);
    }

    /// <summary>The last characters of a stream, up to the limit a result keeps.</summary>
    private sealed class Tail
    {
        /// <summary>
        /// One lock guards appends from both reader threads and the final Text read.
        /// </summary>
        private readonly StringBuilder _text = new();
        internal bool Truncated { get; private set; }
        /// <summary>
        /// An empty tail reads as null.
        /// </summary>
        internal string? Text { get { lock (_text) return _text.Length == 0 ? null : _text.ToString(); } }

        internal void Add(string line)
        {
            lock (_text)
            {
                if (_text.Length > 0) _text.Append('\n');
                _text.Append(line);
                // The oldest characters are dropped past StreamTailCharacterLimit. With a limit of
                // 10, "abcdefgh" plus "ijkl" makes "abcdefgh\nijkl" (13), which loses 3 and
                // becomes "defgh\nijkl".
                int over = _text.Length - JobCommandResult.StreamTailCharacterLimit;
                if (over > 0)
                {
                    _text.Remove(0, over);
                    Truncated = true;
                }
            }
        }
    }
}
