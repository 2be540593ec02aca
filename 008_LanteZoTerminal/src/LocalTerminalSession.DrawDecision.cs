/*
 * Renders the pending job decision into a terminal frame: a title line, message and evidence rows
 * in a scrollable details area, and a key bar on the bottom rows that depends on the request kind.
 * For conflicts, the explanatory rows and the offered keys are gated by the same conditions, so
 * the text never describes a key that is not offered. CanRenameReviewedExisting decides whether
 * the move-aside option appears, and both its row and its key depend on it. Drawing reads session
 * state (_decision, _applyToAll, _decisionAsking, _decisionProblem, _decisionViNote, _width,
 * _height) and changes none of it.
 */
using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.Terminal;

/// <summary>
/// The Operations view, the job dialogs, and every decision prompt in the terminal.
/// </summary>
internal sealed partial class LocalTerminalSession : IDisposable
{
    void DrawDecision(TerminalFrame frame)
    {
        // The field is read once into a local so the whole draw uses one snapshot; with no pending
        // decision nothing is drawn.
        PendingDecision? pending = _decision;
        if (pending is null)
        {
            return;
        }
        frame.Put(0, 0, pending.Job.ShortId + "  " + TerminalText.Evidence(pending.Request.Title), emphasis: true, tone: FrameTone.Warning);
        List<(string, FrameTone)> rows = [.. DecisionMessageLines(pending.Request).Select(line => (line, FrameTone.Default))];
        if (pending.Request is ConflictRequest conflict)
        {
            rows.Add(("", FrameTone.Default));
            // The first source's parent, or null when the job has no sources, is passed along with
            // the conflicting path to build the incoming evidence text.
            rows.Add(("Incoming " + IncomingEvidence(pending.Job.Request.Sources.FirstOrDefault()?.Parent, conflict.SourcePath), FrameTone.Target));
            rows.Add(("  " + Many(conflict.Incoming.Size, "byte") + "  " + LocalTime(conflict.Incoming.ModifiedUtc), FrameTone.Muted));
            rows.Add(("Existing " + TerminalText.PathEvidence(conflict.DestinationPath), FrameTone.Mark));
            rows.Add(("  " + Many(conflict.Existing.Size, "byte") + "  " + LocalTime(conflict.Existing.ModifiedUtc), FrameTone.Muted));
            if (conflict.SuggestedIncomingName is not null)
            {
                rows.Add(("Keep both uses " + TerminalText.Evidence(conflict.SuggestedIncomingName), FrameTone.Default));
            }
            if (CanRenameReviewedExisting(pending, conflict))
            {
                // The null-forgiving operator holds because CanRenameReviewedExisting returns true
                // only when SuggestedExistingName is not null.
                rows.Add(("E moves the old file to " + TerminalText.Evidence(conflict.SuggestedExistingName!)
                    + "; incoming takes its name.", FrameTone.Mark));
                rows.Add(("If the incoming move fails, the old file stays at that sibling name.", FrameTone.Muted));
            }
            // This is the same test that adds the R key below, so replace is explained only when
            // it is offered.
            if (conflict.CanReplace && !conflict.TypeMismatch && !conflict.SameItem)
            {
                if (ReplaceDeletesOld(conflict))
                {
                    rows.Add(("Replace deletes the old file after the incoming file is published; no copy is kept.", FrameTone.Warning));
                    rows.Add(("Undo cannot restore the old bytes. Operations shows any recovery file.", FrameTone.Warning));
                    if (_applyToAll)
                    {
                        rows.Add(("With A on, every later conflict of this kind in this job is replaced the same way, each old file deleted. R then asks for replace typed.", FrameTone.Warning));
                    }
                }
                else
                {
                    rows.Add(("Replace keeps the existing file: it moves to " + RecycleText.Destination
                        + " (restorable), or stays beside it as a hidden .lantezo-replaced-….bak where none can take it. Operations says where.", FrameTone.Muted));
                }
            }
            // Bottom layout: _height-4 is the default line, _height-3 the keys, _height-2 the
            // apply-to-all toggle and _height-1 the footer; details fill rows 2 up to _height-5.
            frame.Put(_height - 4, 0, "Default: Skip", emphasis: true, tone: FrameTone.Target);
            List<(string ShortText, string LongKey)> keys = [("Enter Skip", "Enter Skip")];
            if (conflict.CanReplace && !conflict.TypeMismatch && !conflict.SameItem)
            {
                keys.Add(("R Replace", "R Replace"));
            }
            if (conflict.SuggestedIncomingName is not null)
            {
                keys.Add(("K Keep both", "K Both"));
            }
            if (CanRenameReviewedExisting(pending, conflict))
            {
                keys.Add(("E Move old aside", "E Aside"));
            }
            keys.Add(("C Cancel job", "C Cancel job"));
            // Three renderings of the same keys go to FitKeys, from most spaced to most compact,
            // for it to choose one against _width.
            frame.Put(_height - 3, 0, FitKeys(_width,
                string.Join("   ", keys.Select(key => key.ShortText)),
                string.Join("  ", keys.Select(key => key.ShortText)),
                string.Join("  ", keys.Select(key => key.LongKey))));
            frame.Put(_height - 2, 0, "A Apply to this conflict type in this job " + (_applyToAll ? "yes" : "no"));
            // While the typed confirmation is being asked, the three rows drawn above are
            // overwritten and padded to full width, so no shorter text leaves the earlier choices
            // visible.
            if (_decisionAsking)
            {
                frame.Put(_height - 4, 0, TerminalText.PadCell(TerminalText.Cell(_decisionProblem ?? TypeWordRule("replace"), _width), _width), tone: FrameTone.Warning);
                PutField(frame, _height - 3, TypeWordLabel("replace"), FrameTone.Warning);
                frame.Put(_height - 2, 0, TerminalText.PadCell("Type replace, then Enter   Esc Back to the choices", _width), tone: FrameTone.Warning);
            }
        }
        else if (pending.Request is ErrorRequest error)
        {
            frame.Put(_height - 4, 0, "Default: Skip", emphasis: true, tone: FrameTone.Target);
            // Retry is listed only when the error allows it; Skip and Cancel job are always
            // offered.
            frame.Put(_height - 3, 0, "Enter Skip" + (error.CanRetry ? "   R Retry" : "") + "   C Cancel job");
            frame.Put(_height - 2, 0, "A Skip later " + TerminalText.Evidence(error.ErrorClass) + " errors in this job " + (_applyToAll ? "yes" : "no"));
        }
        else if (pending.Request is ConfirmRequest confirm)
        {
            (DecisionAction Action, string Key)[] choices =
            [
                (DecisionAction.Retry, "R Retry"),
                (DecisionAction.Skip, "S Skip"),
                (DecisionAction.Proceed, "P " + (confirm.ProceedLabel ?? "Proceed")),
                (DecisionAction.FollowLink, "F Follow link"),
                (DecisionAction.KeepLink, "K Keep source"),
                (DecisionAction.CreateJunction, "J Create junction"),
                (DecisionAction.Cancel, "C Cancel job")
            ];
            // The Enter label is the initial action's key with its two-character prefix dropped,
            // e.g. "R Retry" gives label[^5..] = "Retry". If the initial action is not allowed, or
            // no choice matches and the default tuple's null Key fails the pattern, it falls back
            // to "Cancel job".
            string initialLabel = confirm.Actions.Contains(confirm.InitialAction)
                ? choices.FirstOrDefault(choice => choice.Action == confirm.InitialAction).Key is { Length: > 2 } label ? label[^(label.Length - 2)..] : "Cancel job"
                : "Cancel job";
            frame.Put(_height - 4, 0, "Enter " + initialLabel, emphasis: true, tone: FrameTone.Target);
            // Only allowed actions are listed, in the fixed order of choices, and the line is cut
            // to the terminal width.
            frame.Put(_height - 3, 0, TerminalText.Cell(string.Join("   ",
                choices.Where(c => confirm.Actions.Contains(c.Action)).Select(c => c.Key)), _width));
            if (confirm.OffersApplyToAll)
            {
                frame.Put(_height - 2, 0, "A Apply to this question type in this job " + (_applyToAll ? "yes" : "no"));
            }
        }
        else
        {
            // Any other request kind offers only cancel, and rows holds just its message lines.
            frame.Put(_height - 3, 0, "C Cancel job");
        }
        DrawDetails(frame, rows, 2, _height - 5);
        // A pending vi note replaces the normal footer and is drawn as a warning.
        frame.Put(_height - 1, 0, _decisionViNote ?? "PgUp/PgDn Details   Esc Back to Operations", limit: _width, tone: _decisionViNote is null ? FrameTone.Default : FrameTone.Warning);
    }

    /// <summary>
    /// True only on Windows for a copy job with an expected destination, where the conflict's
    /// source matches an expected source that has a known identity, replace is allowed, and the
    /// existing item is a plain, non-link, non-encrypted file, neither a type mismatch nor the same
    /// item, with a suggested name to move it to. A null ExpectedSources makes the comparison with
    /// true fail, so the answer is false.
    /// </summary>
    static bool CanRenameReviewedExisting(PendingDecision pending, ConflictRequest conflict)
    {
        if (!OperatingSystem.IsWindows()
            || pending.Job.Request.Kind != JobKind.Copy
            || pending.Job.Request.ExpectedDestinationPath is null
            || pending.Job.Request.ExpectedSources?.Any(pair => pair.Value.Identity is not null
                && pair.Key.FileSystemPath is { } key
                && PathUtil.SafetyComparer.Equals(key, conflict.SourcePath)) != true
            || !conflict.CanReplace
            || conflict.TypeMismatch
            || conflict.SameItem
            || conflict.Existing.IsDirectory
            || conflict.Existing.IsLink
            || conflict.Existing.Attributes.HasFlag(FileAttributes.Encrypted))
        {
            return false;
        }
        return conflict.SuggestedExistingName is not null;
    }
}
