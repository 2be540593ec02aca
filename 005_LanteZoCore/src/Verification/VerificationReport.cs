using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Verification;

// One verified file as Catalog described it - plain data like ScanFile.
public sealed record VerifiedFile(string Path, string Name, VerifiedOutcome Outcome, string Text)
{
    public bool Authentic { get; init; }
    public IReadOnlyList<ChecksumComparison> Checksums { get; init; } = Array.Empty<ChecksumComparison>();
    public IReadOnlyList<SignatureCheck> Signatures { get; init; } = Array.Empty<SignatureCheck>();
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
    public bool IsLine { get; init; }
}

// What one verification concluded. Filled from several scan threads at once.
public sealed class VerificationReport
{
    private readonly object _lock = new();
    private readonly List<VerifiedFile>[] _listed;
    private int _listedCount;
    private readonly List<string> _notes = new();
    private readonly int[] _counts;
    private int _authentic, _lines;
    private bool _complete;
    private ComparedLines _compared;

    // Rows kept by outcome, not just the first rows found: collect order is
    // directory order, so unchecked rows would otherwise hide the failures.
    public const int MaxListed = 10_000;
    private const int MaxNotes = 64;
    private const int MaxName = 260;
    private const int MaxNote = 512;

    // The outcomes in the order they show, most serious first.
    internal static readonly VerifiedOutcome[] Shown =
        { VerifiedOutcome.Failed, VerifiedOutcome.Unreadable, VerifiedOutcome.Unsure,
          VerifiedOutcome.Missing, VerifiedOutcome.Good, VerifiedOutcome.NotChecked };

    public VerificationReport(string folder)
    {
        Folder = folder;
        // One list per outcome, indexed by (int)outcome, so the enum's values must run 0 to
        // Length-1 with no gaps.
        _listed = Enum.GetValues<VerifiedOutcome>().Select(_ => new List<VerifiedFile>()).ToArray();
        _counts = new int[Enum.GetValues<VerifiedOutcome>().Length];
    }

    public string Folder { get; }
    // False when the walk stopped - for then the totals are only what was read.
    public bool IsComplete { get { lock (_lock) return _complete; } internal set { lock (_lock) _complete = value; } }

    internal void Add(VerifiedFile file)
    {
        // Names and notes come off the disk, so they are capped before anything keeps them.
        file = Bounded(file);
        // Bounded runs before the lock, so copying does not hold up other threads.
        lock (_lock)
        {
            // Counted here even when Place ends up not listing the row.
            _counts[(int)file.Outcome]++;
            if (file.Outcome == VerifiedOutcome.Good && file.Authentic) _authentic++;
            if (file.Outcome == VerifiedOutcome.NotChecked && file.IsLine) _lines++;
            Place(file);
        }
    }

    private void Place(VerifiedFile file)
    {
        // Under the cap everything is kept.
        if (_listedCount < MaxListed)
        {
            _listed[(int)file.Outcome].Add(file);
            _listedCount++;
            return;
        }
        // Once full, a row only goes in by pushing out the last row of a lower-ranked outcome.
        for (int rank = Array.IndexOf(Shown, file.Outcome), at = Shown.Length - 1; at > rank; at--)
        {
            // Walks up from the lowest rank. The first lower list that has rows loses its last
            // one; if none has rows, the new row is dropped but stays counted. _listedCount stays
            // at the cap, since one row replaces another.
            var list = _listed[(int)Shown[at]];
            if (list.Count == 0) continue;
            list.RemoveAt(list.Count - 1);
            _listed[(int)file.Outcome].Add(file);
            return;
        }
    }

    // Reports merged into one, read under each report's own lock as the scan threads write them.
    // A file that shows up in more than one report becomes one row and is counted once.
    public static VerificationReport Combine(IReadOnlyList<VerificationReport> reports)
    {
        // With no reports the result is empty, has no folder and is not complete.
        var merged = new VerificationReport(reports.Count > 0 ? reports[0].Folder : "") { _complete = reports.Count > 0 };
        var rows = new List<VerifiedFile>();
        foreach (var report in reports)
        {
            lock (report._lock)
            {
                // Counts sum every file read, including rows a report could not list.
                for (int at = 0; at < merged._counts.Length; at++) merged._counts[at] += report._counts[at];
                merged._authentic += report._authentic;
                merged._lines += report._lines;
                merged._complete &= report._complete;
                foreach (var outcome in Shown) rows.AddRange(report._listed[(int)outcome]);
                foreach (var note in report._notes) merged.Note(note);
            }
        }
        var unique = new List<VerifiedFile>(rows.Count);
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        var keys = new SameFileKeys();
        foreach (var row in rows)
        {
            // Rows without a key cannot be matched, so each is kept as its own row.
            if (row.Path is null || keys.Of(row.Path) is not { } key)
            {
                unique.Add(row);
                continue;
            }
            if (!seen.TryGetValue(key, out int at))
            {
                seen[key] = unique.Count;
                unique.Add(row);
                continue;
            }
            var kept = unique[at];
            var both = Merge(kept, row);
            foreach (var gone in new[] { kept, row })
            {
                // Both rows were counted once already, so both come off and the merged outcome
                // goes on. Failed plus Good for one file leaves Failed as it was and takes one off
                // Good.
                merged._counts[(int)gone.Outcome]--;
                if (gone.Outcome == VerifiedOutcome.Good && gone.Authentic) merged._authentic--;
                if (gone.Outcome == VerifiedOutcome.NotChecked && gone.IsLine) merged._lines--;
            }
            merged._counts[(int)both.Outcome]++;
            if (both.Outcome == VerifiedOutcome.Good && both.Authentic) merged._authentic++;
            if (both.Outcome == VerifiedOutcome.NotChecked && both.IsLine) merged._lines++;
            unique[at] = both;
        }
        // Placed most serious first, so the cap fills with failures before unchecked rows, and
        // nothing gets pushed out.
        foreach (var outcome in Shown)
            foreach (var row in unique.Where(f => f.Outcome == outcome)) merged.Place(row);
        return merged;
    }

    // Two rows for the same file: the more serious outcome wins, the results are pooled.
    private static VerifiedFile Merge(VerifiedFile first, VerifiedFile second)
    {
        // On a tie the first row counts as the worse one.
        var (worse, other) = Array.IndexOf(Shown, second.Outcome) >= Array.IndexOf(Shown, first.Outcome)
            ? (first, second) : (second, first);
        // An unchecked row's notes say nothing about a file the other row did check.
        bool dropNotes = other.Outcome == VerifiedOutcome.NotChecked && worse.Outcome != VerifiedOutcome.NotChecked;
        return worse with
        {
            Path = first.Path,
            Name = first.Name,
            Authentic = worse.Outcome == VerifiedOutcome.Good && (first.Authentic || second.Authentic),
            Checksums = new ListOf<ChecksumComparison>(worse.Checksums.Concat(other.Checksums).Distinct().ToList()),
            Signatures = new ListOf<SignatureCheck>(worse.Signatures.Concat(other.Signatures).Distinct().ToList()),
            Notes = new ListOf<string>(worse.Notes.Concat(dropNotes ? Array.Empty<string>() : other.Notes).Distinct().ToList()),
        };
    }

    // Records which sum file each compared claim came from.
    internal void Compared(string file, IEnumerable<ChecksumComparison> comparisons)
    {
        // Resolved outside the lock. A bad path throws here, before anything is recorded.
        string here = Path.GetFullPath(file);
        lock (_lock)
        {
            _compared ??= new ComparedLines();
            foreach (var comparison in comparisons)
                _compared.Add(comparison.Claim, here);
        }
    }

    // Hands over what was compared and clears it; null when nothing was.
    public ComparedLines TakeCompared()
    {
        lock (_lock) { var taken = _compared; _compared = null; return taken; }
    }

    // A note about the pass, capped in length and number, each kept once.
    internal void Note(string note)
    {
        // Cut before the duplicate check, so notes that differ only past the cut are kept once.
        // Past 64 notes, new ones are dropped.
        note = Cut(note, MaxNote);
        lock (_lock)
            if (_notes.Count < MaxNotes && !_notes.Contains(note)) _notes.Add(note);
    }

    // The listed rows grouped by outcome, in the order they show.
    public IReadOnlyList<VerifiedFile> Files
    {
        get
        {
            // A copy, so callers can go through it while scan threads keep adding.
            lock (_lock)
                return new ListOf<VerifiedFile>(Shown.SelectMany(outcome => _listed[(int)outcome]).ToList());
        }
    }
    public IReadOnlyList<string> Notes { get { lock (_lock) return new Arrayed<string>(_notes.ToArray()); } }
    public int Count(VerifiedOutcome outcome) { lock (_lock) return _counts[(int)outcome]; }
    // Of the good files, how many had a good signature.
    public int Authentic { get { lock (_lock) return _authentic; } }
    // Unchecked files that were lines.
    public int Lines { get { lock (_lock) return _lines; } }
    // The sum of the real outcome counts, not the listed rows length -
    // the 10k cap only changes what lists, never what we tell about.
    public int Total { get { lock (_lock) return _counts.Sum(); } }
    // Checked but not listed - past the 10k cap of what the view can hold.
    public int Unlisted { get { lock (_lock) return _counts.Sum() - _listedCount; } }

    /// <summary>
    /// Any state not listed here counts as NotChecked.
    /// </summary>
    internal static VerifiedOutcome OutcomeOf(VerificationResult result) => result.State switch
    {
        VerificationState.Differs or VerificationState.SignatureBad => VerifiedOutcome.Failed,
        VerificationState.Unreadable => VerifiedOutcome.Unreadable,
        VerificationState.SignatureUnknownKey or VerificationState.SignatureUnchecked => VerifiedOutcome.Unsure,
        VerificationState.SignatureGood or VerificationState.Matches => VerifiedOutcome.Good,
        _ => VerifiedOutcome.NotChecked,
    };

    internal static VerifiedFile Entry(string path, string name, VerificationResult result) => new(path, name, OutcomeOf(result), result.Text)
    {
        Authentic = result.State == VerificationState.SignatureGood,
        Checksums = result.Checksums,
        Signatures = result.Signatures,
        // Without any checksum or signature results the details are the note;
        // otherwise the result's own notes are.
        Notes = result.Checksums.Count + result.Signatures.Count == 0 ? result.Details : result.Notes,
    };

    // Cut a copy, never the result itself - only this listing is bounded.
    private static VerifiedFile Bounded(VerifiedFile file)
    {
        bool cutName = file.Name.Length > MaxName, cutText = file.Text.Length > MaxNote;
        bool cutNotes = file.Notes.Any(n => n.Length > MaxNote);
        // Returns the same instance when nothing needs cutting.
        if (!cutName && !cutText && !cutNotes) return file;
        return file with
        {
            Name = cutName ? CutStart(file.Name, MaxName) : file.Name,
            Text = Cut(file.Text, MaxNote),
            Notes = cutNotes ? new ListOf<string>(file.Notes.Select(n => Cut(n, MaxNote)).ToList()) : file.Notes,
        };
    }

    // Cut on char boundaries, never inside a surrogate pair.
    internal static string Cut(string text, int max)
    {
        if (text.Length <= max) return text;
        int at = max - 1;
        // Keeps max-1 chars plus "…". A 600-char text with max 512 gives 511 + "…" = 512 chars, or
        // 510 if char 511 is a high surrogate. Needs max of at least 2.
        if (char.IsHighSurrogate(text[at - 1])) at--;
        return text[..at] + "…";
    }
    // Cutting from the start: a name's tail is what tells it apart.
    private static string CutStart(string text, int max)
    {
        int at = text.Length - (max - 1);
        // A low surrogate at the start would lose its high half, so it is skipped. A 300-char name
        // with max 260 starts at 41: 259 chars plus "…" make 260, or 258 if one was skipped.
        if (char.IsLowSurrogate(text[at])) at++;
        return "…" + text[at..];
    }
}
