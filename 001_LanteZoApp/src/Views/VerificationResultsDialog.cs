/*
 * Builds and shows the modal dialog that reports a checksum and signature verification run.
 * ShowAsync composes the parts in order: a spoken verdict line, counts, a note on how much was
 * read, general notes, then, if the report has files, a list whose selection fills a details pane,
 * and finally a copy button. Verdict, Counts and HowRead turn the jobs and report into sentences.
 * Row, Spoken, Describe and Word render single files. The same wording helpers feed ReportText, so
 * the copied text says what the dialog shows.
 */
using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Jobs;
using LanteZo.Core.Operations;
using LanteZo.Core.Verification;

namespace LanteZo.App.Views;

internal static class VerificationResultsDialog
{
    /// <summary>
    /// Monospace font fallback list, used only for the expected and computed checksum values so
    /// their characters line up.
    /// </summary>
    private static readonly FontFamily Mono = new("Cascadia Mono,Consolas,Menlo,monospace");

    /// <summary>
    /// Tag passed with the button that offers to show the failing files in a panel.
    /// </summary>
    public const string ShowFailed = "show";

    /// <summary>
    /// How long Enter and Escape are swallowed when ShowAsync is called with guardKeys; it has an
    /// internal setter so the delay can be changed.
    /// </summary>
    internal static TimeSpan KeyGuard { get; set; } = TimeSpan.FromMilliseconds(700);

    /// <summary>
    /// Maximum height of the general notes scroller, also subtracted from the space left for the
    /// file list when notes are shown.
    /// </summary>
    private const double NotesHeight = 84;

    /// <summary>
    /// Nothing here waits on the user; the returned task is the one from the dialog service.
    /// </summary>
    public static Task<object?> ShowAsync(
        MainViewModel vm, IReadOnlyList<Job> jobs, VerificationReport report, IReadOnlyList<VerifiedFile> failing,
        string? title = null, IReadOnlyList<string>? notes = null, bool guardKeys = false)
    {
        IReadOnlyList<VerifiedFile> files = report.Files;
        IconProvider icons = vm.Services.Icons;
        // A null notes list becomes empty so GeneralNotes can enumerate it without checks.
        notes ??= [];
        title = Formatters.SafeName(title ?? Title(jobs));

        // Without a top level the layout assumes a 1000 by 800 client area. Width example: a 1000
        // wide client gives 860, clamped to 700; a 400 wide client gives 260, raised to 300.
        Size client = vm.View.TopLevel?.ClientSize ?? new Size(1000, 800);
        var body = new StackPanel { Spacing = 6, Width = Math.Clamp(client.Width - 140, 300, 700) };

        (string headline, VerificationState? verdict) = Verdict(jobs, report);
        // Counts are shown only when the report has more than one entry; with one entry the
        // headline already says everything.
        var counts = report.Total > 1 ? Counts(report) : "";
        // The spoken form joins headline and counts with a period, for example "2 of 5 files
        // failed. 3 authentic · 2 failed".
        string spoken = headline + (counts.Length > 0 ? ". " + counts : "");

        // The markers are drawn, and the words are said: a screen reader names a grid child that
        // has no name of its own, so the glyph alone would go unsaid.
        var verdictRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        // The image is added only when there is a verdict kind and the icon provider has a mark
        // for it, so a null verdict leaves column 0 empty and the text still sits in column 1.
        if (verdict is { } kind && icons.VerificationMark(kind) is { } verdictMark)
            verdictRow.Children.Add(new Image
            {
                Source = verdictMark, Width = 22, Height = 22, Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
        var verdictText = new TextBlock
            { Text = headline, FontWeight = FontWeight.SemiBold, FontSize = 15, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(verdictText, 1);
        verdictRow.Children.Add(verdictText);
        // A focusable border with a transparent background gives keyboard focus a place to land on
        // the verdict; the guarded path below starts focus here.
        var verdictBox = new Border { Child = verdictRow, Focusable = true, Background = Brushes.Transparent };
        AutomationProperties.SetName(verdictBox, spoken);
        body.Children.Add(verdictBox);
        if (counts.Length > 0) body.Children.Add(Muted(counts));
        var howRead = HowRead(jobs);
        body.Children.Add(Muted(howRead));

        // Materialised once, because the list is counted here, its size affects the list height,
        // and it is passed again to the copied report.
        var general = GeneralNotes(jobs, report, notes).ToList();
        if (general.Count > 0)
        {
            var noteList = new StackPanel { Spacing = 2 };
            foreach (var n in general) noteList.Children.Add(Muted(Formatters.SafeName(n)));
            body.Children.Add(new ScrollViewer { Content = noteList, MaxHeight = NotesHeight, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        }

        // Example: a client 800 high with no notes gives (800 - 330) / 2 = 235, clamped to 200;
        // with notes it gives (800 - 330 - 84) / 2 = 193; a client 450 high gives 60, raised to
        // 70.
        var listHeight = Math.Clamp((client.Height - 330 - (general.Count > 0 ? NotesHeight : 0)) / 2, 70, 200);
        ListBox? list = null;
        // With no files there is no list and no details pane, and the focus logic below falls back
        // to the verdict or the default button.
        if (files.Count > 0)
        {

        list = new ListBox { ItemsSource = files, Classes = { "choices" }, MaxHeight = listHeight };
        // A null item gets an empty text block instead of a row, so the template never calls Row
        // with null.
        list.ItemTemplate = new FuncDataTemplate<VerifiedFile>((f, _) => f is null ? new TextBlock() : Row(f, icons));
        // Each row is named with its file and verdict, since its status glyph is not something a
        // screen reader finds on its own.
        AutomationProperties.SetName(list, "Files checked");
        // The help text repeats the overall verdict, so a screen reader on the list can reach it
        // without leaving.
        AutomationProperties.SetHelpText(list, spoken);
        // In a selected item, every text block with the status class, both the verdict word and
        // the "against" text, takes the focus text colour, overriding its success, error or
        // warning colour.
        list.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Descendant().OfType<TextBlock>().Class("status"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty,
                new DynamicResourceExtension("FcFocusText")) }
        });
        list.ContainerPrepared += (_, e) =>
        {
            // The index is bounds-checked before use, because containers can be prepared with an
            // index outside the files list.
            if (e.Index >= 0 && e.Index < files.Count)
                AutomationProperties.SetName(e.Container, Spoken(files[e.Index]));
        };

        // Details for the selected file: expected and computed checksums, and any notes. The
        // selectable text runs cover paths and hashes, so they can be copied.
        var details = new StackPanel { Spacing = 2 };
        // The details pane is 10 less than the list's maximum height and focusable, so long
        // details can be scrolled from the keyboard.
        var pane = new ScrollViewer { Content = details, Height = listHeight - 10, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Focusable = true };
        AutomationProperties.SetName(pane, "Details of the selected file");

        var details_border = new Border
        {
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(10, 8),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("FcTipBackground"),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("FcBorder"),
            Child = pane
        };
        // Non-null copy of the list for the handler to capture, since the outer variable is
        // nullable.
        var shown = list;
        list.SelectionChanged += (_, _) => ShowDetails(details, shown.SelectedItem as VerifiedFile);
        // Set after the handler is attached, so selecting the first row also fills the details
        // pane at once.
        list.SelectedIndex = 0;
        body.Children.Add(list);
        body.Children.Add(details_border);

        }

        // Puts every listed file with its checksums, signatures and notes on the clipboard as text.
        var copy = new Button { Content = "Copy report", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        ToolTip.SetTip(copy, "Every file listed here with its checksums (expected and computed), signatures, and notes, as text");
        copy.Click += (_, _) =>
        {
            // When counts were left out of the dialog because the report has one entry, the copied
            // text still gets them from Counts.
            vm.CopyTextToClipboard(ReportText(report, title, headline, counts.Length > 0 ? counts : Counts(report), howRead, general));
            // The button's text and accessible name both change, so the confirmation is seen and
            // also announced.
            copy.Content = "Report copied";
            AutomationProperties.SetName(copy, "Report copied");
        };
        body.Children.Add(copy);

        var buttons = new List<DialogButton>();
        // Only when something failed.
        if (failing.Count > 0)
        {
            // All failed picks "failed file(s)"; any other mix of outcomes picks "file(s) with
            // problems".
            var allFailed = failing.All(f => f.Outcome == VerifiedOutcome.Failed);
            buttons.Add(new DialogButton(
                $"Show {Formatters.Plural(failing.Count, allFailed ? "failed file" : "file with problems", allFailed ? "failed files" : "files with problems")} in a panel",
                ShowFailed));
        }
        // Close is both the default and the cancel button, so Enter and Escape both close when not
        // guarded.
        buttons.Add(new DialogButton("Close", "close", IsDefault: true, IsCancel: true));

        // With the keys guarded, Enter and Escape are swallowed for a moment, so a key still held
        // from the action that opened the dialog does not close it.
        Control? first = list;
        // Unguarded, focus starts on the list, which is null when no files are listed.
        if (guardKeys)
        {
            first = verdictBox;
            var guarding = true;
            // Tunnel routing lets the body see the key before any child or button does, so Enter
            // and Escape are marked handled before they can act.
            body.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (guarding && e.Key is Key.Return or Key.Escape) e.Handled = true;
            }, RoutingStrategies.Tunnel);
            // After the guard delay the keys work again. Focus moves only if it is still on the
            // verdict, so a user who has already tabbed elsewhere is not pulled back.
            DispatcherTimer.RunOnce(() =>
            {
                guarding = false;
                if (!verdictBox.IsFocused) return;
                // With a list focus goes to it as if tabbed into; without one it goes to the
                // default button, if one is found.
                if (list is not null) ListKeys.Focus(list, NavigationMethod.Tab);
                else DefaultButton(body)?.Focus();
            }, KeyGuard);
        }
        return vm.Dialogs.ShowCustomAsync(title, body, buttons, first);
    }

    /// <summary>
    /// A single job names the dialog after itself; none or several use the generic title.
    /// </summary>
    private static string Title(IReadOnlyList<Job> jobs) => jobs is [{ } one] ? one.Title : "Verify checksums and signatures";

    /// <summary>The default button of the dialog this body is in, to leave the list for.</summary>
    private static Button? DefaultButton(Control body) => body.GetVisualAncestors().OfType<Border>()
        .FirstOrDefault(b => b.Classes.Contains("card"))?.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.IsDefault);

    // --- rows and details ---

    /// <summary>
    /// One file per line: its mark, its name, its verdict, and what it was checked against.
    /// </summary>
    private static Control Row(VerifiedFile f, IconProvider icons)
    {
        // Columns: a fixed 22 wide mark, the name taking the remaining width, then the verdict
        // word and the "against" text sized to content.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("22,*,Auto,Auto"), Margin = new Thickness(0, 1) };
        if (MarkOf(f) is { } state && icons.VerificationMark(state) is { } mark)
            row.Children.Add(new Image { Source = mark, Width = 16, Height = 16, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center });
        // Trimming from the start keeps the end of a long name, where the file name and extension
        // are.
        var name = new TextBlock { Text = Formatters.SafeName(f.Name), TextTrimming = TextTrimming.PrefixCharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(name, 1);
        row.Children.Add(name);
        var status = new TextBlock { Text = Word(f), Classes = { "status" }, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // Authentic outcomes are green, Failed red, Missing, Unreadable and Unverified amber, and
        // any other outcome, such as NotChecked, muted.
        status.Classes.Add(f.Outcome switch
        {
            VerifiedOutcome.Authentic => "success",
            VerifiedOutcome.Failed => "error",
            VerifiedOutcome.Missing or VerifiedOutcome.Unreadable or VerifiedOutcome.Unverified => "warning",
            _ => "muted"
        });
        Grid.SetColumn(status, 2);
        row.Children.Add(status);
        // Capped at 260 wide and trimmed at the end, so a long source path cannot push the verdict
        // word off the row.
        var sub = new TextBlock { Text = Formatters.SafeName(Against(f)), Classes = { "muted", "small", "status" }, Margin = new Thickness(12, 0, 0, 0), MaxWidth = 260, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(sub, 3);
        row.Children.Add(sub);
        return row;
    }

    /// <summary>What a screen reader says a row is: its name and verdict, then what it is against.</summary>
    private static string Spoken(VerifiedFile f)
    {
        // Starts from the name and verdict word, for example "setup.exe: differs".
        var spoken = Formatters.SafeName(f.Name) + ": " + Word(f);
        if (f.Checksums.Count > 0)
        {
            // The first checksum that differs is named, so the reason for a failure is heard
            // first; with all matching, the first one is named. Three checksums with one differing
            // read as that one, then ", and 2 more".
            var shown = f.Checksums.FirstOrDefault(c => !c.Matches) ?? f.Checksums[0];
            spoken += $", {Checksums.Name(shown.Claim.Kind)} from {Formatters.SafeName(Path.GetFileName(shown.Claim.Source))}, line {shown.Claim.Line}"
                + (f.Checksums.Count > 1 ? $", and {f.Checksums.Count - 1} more" : "");
        }
        else if (f.Signatures.Count > 0) spoken += ", signature " + Formatters.SafeName(Path.GetFileName(f.Signatures[0].Claim.Signature));
        return spoken;
    }

    private static void ShowDetails(StackPanel pane, VerifiedFile? f)
    {
        // The pane is rebuilt on every selection; a null selection leaves it empty.
        pane.Children.Clear();
        if (f is null) return;
        pane.Children.Add(new TextBlock { Text = Describe(f), FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        // The full path is shown only when it differs from the displayed name, compared ordinally,
        // so a file listed by its path is not shown twice.
        if (f.Path is { } path && !string.Equals(path, f.Name, StringComparison.Ordinal))
            pane.Children.Add(new SelectableTextBlock { Text = Formatters.SafeName(path), [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("FcTextMuted"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap, IsTabStop = false });

        foreach (var c in f.Checksums)
        {
            // One heading per checksum: its kind, source file and line, and whether it matches,
            // coloured to match.
            pane.Children.Add(new TextBlock
            {
                Text = $"{Checksums.Name(c.Claim.Kind)} · {Formatters.SafeName(Path.GetFileName(c.Claim.Source))}, line {c.Claim.Line}: " + (c.Matches ? "matches" : "differs"),
                Classes = { c.Matches ? "success" : "error" }, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0)
            });
            Value(pane, "expected", c.Claim.Expected);
            Value(pane, "computed", c.Actual);
        }
        foreach (var s in f.Signatures)
            pane.Children.Add(new TextBlock
            {
                Text = Formatters.SafeName(SignatureLine(s)),
                Classes = { s.Result.State == VerificationState.Invalid ? "error" : s.Result.State == VerificationState.Authentic ? "success" : "warning" },
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0)
            });
        // A 4 high spacer sets the file's notes apart from the checksum and signature lines above.
        if (f.Notes.Count > 0) pane.Children.Add(new Border { Height = 4 });
        foreach (var note in f.Notes) pane.Children.Add(Muted(Formatters.SafeName(note)));
    }

    private static void Value(StackPanel pane, string label, string value)
    {
        // Label in a fixed 72 wide column, value wrapping in the rest, so long hashes stay aligned
        // under each other.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("72,*") };
        grid.Children.Add(new TextBlock { Text = label, Classes = { "muted" }, FontFamily = Mono, FontSize = 12 });
        var text = new SelectableTextBlock { Text = value, FontFamily = Mono, FontSize = 12, TextWrapping = TextWrapping.Wrap, IsTabStop = false };
        // The accessible name carries both label and value, so a screen reader says which hash is
        // which.
        AutomationProperties.SetName(text, $"{label}: {value}");
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        pane.Children.Add(grid);
    }

    // --- wording ---

    /// <summary>
    /// The verdict has to be about the whole check, or a share of it: "no file failed, but five
    /// are missing" is not the same sentence as "nothing was verified". Lines that name no file
    /// are not counted as files.
    /// </summary>
    private static (string Text, VerificationState? Kind) Verdict(IReadOnlyList<Job> jobs, VerificationReport report)
    {
        // Counts of each outcome, read once and shared by the checks below and by Also.
        var failed = report.Count(VerifiedOutcome.Failed);
        var unreadable = report.Count(VerifiedOutcome.Unreadable);
        var missing = report.Count(VerifiedOutcome.Missing);
        // What a file-level verdict can add when other files had to be left out.
        string Also(bool withFailed)
        {
            // Also lists only the outcomes that are present, for example "; 2 could not be read; 1
            // missing", or "" when none are.
            var parts = new List<string>();
            if (withFailed && failed > 0) parts.Add($"{failed:N0} failed");
            if (unreadable > 0) parts.Add($"{unreadable:N0} could not be read");
            if (missing > 0) parts.Add($"{missing:N0} missing");
            return parts.Count > 0 ? "; " + string.Join("; ", parts) : "";
        }
        var unsure = report.Count(VerifiedOutcome.Unverified);
        var authentic = report.Count(VerifiedOutcome.Authentic);
        var lines = report.Lines;
        // Entries that are lines naming no file are left out of the file count. Example: a total
        // of 12 with 2 such lines gives 10 checked files.
        var checked_ = report.Total - lines;
        // Lines count among the not-checked entries, so they are subtracted to leave files with
        // nothing to check them against.
        var notChecked = report.Count(VerifiedOutcome.NotChecked) - lines;

        // A check that did not finish says so before anything about the files.
        VerificationState? kind = failed > 0 ? VerificationState.Failed
            : unreadable + missing > 0 ? VerificationState.Unverified : null;
        // A job left Unverified whose report is missing or incomplete stopped on an error; this
        // verdict comes first and is marked at least as unverified.
        if (jobs.Any(j => j.State == JobState.Unverified && j.VerificationReport is not { IsComplete: true }))
            return ("The check stopped on an error before it reached every file" + Also(true), kind ?? VerificationState.Unverified);
        if (jobs.Any(j => j.State == JobState.Canceled))
        {
            // The total counts items across all jobs, less lines, so it can be compared with
            // checked_.
            var total = jobs.Sum(j => j.ItemsTotal) - lines;
            // The "of N" form needs every canceled job to know its total; one canceled job with
            // zero items uses the plain form. Example: 3 checked of 10 gives "Canceled after 3 of"
            // with the pluralised 10.
            var settled = jobs.All(j => j.ItemsTotal > 0 || j.State != JobState.Canceled);
            return ((checked_ == 0 ? "Canceled before any file was read"
                : settled && total > checked_ ? $"Canceled after {checked_:N0} of {Formatters.Plural((int)Math.Min(int.MaxValue, total), "file", "files")}"
                : "Canceled after " + Formatters.Plural(checked_, "file", "files")) + Also(true), kind);
        }
        // An empty report is told apart from a report of lines only, handled next.
        if (report.Total == 0) return ("Nothing was verified", null);
        if (checked_ == 0)
            return ((lines == 1 ? "Nothing was checked: the one line read names no file" : $"Nothing was checked: none of the {lines:N0} lines read names a file") + " to check", null);
        // A single real file gets the same sentence and mark as its own row, via Describe and
        // MarkOf.
        if (checked_ == 1 && report.Files.Where(f => !f.IsLine).ToList() is [{ } one])
            return (Describe(one), MarkOf(one));

        var noun = Formatters.Plural(checked_, "file", "files");
        // From here the first outcome present decides the verdict, in the order failed,
        // unreadable, missing, unsure, then nothing to check against.
        if (failed > 0) return ($"{failed:N0} of {noun} failed" + Also(false), VerificationState.Failed);
        if (unreadable > 0) return ($"{unreadable:N0} of {noun} could not be read" + (missing > 0 ? $"; {missing:N0} missing" : ""), VerificationState.Unverified);
        if (missing > 0) return ($"No file failed, but {missing:N0} of {noun} {(missing == 1 ? "is" : "are")} missing", VerificationState.Unverified);
        if (unsure > 0) return ($"No file failed, but no signature could vouch for {unsure:N0} of {noun}", VerificationState.Unsure);
        if (authentic == 0) return ("Nothing to check these files against", null);
        // "authentic" only when every file with the Authentic outcome is also signed authentic; if
        // any is only intact, all of them are called intact.
        var ok = report.Authentic == authentic ? "authentic" : "intact";
        // Some files with nothing to check against give a partial sentence, for example "8 of 10
        // files intact; 2 with nothing to check against".
        return notChecked > 0
            ? ($"{authentic:N0} of {noun} {ok}; {notChecked:N0} with nothing to check against", MarkOfGood(report.Authentic == authentic))
            : report.Authentic == authentic
                ? ("All " + Formatters.Plural(authentic, "file", "files") + " are authentic: a key you trust vouches for each", VerificationState.Authentic)
                : ("All " + Formatters.Plural(authentic, "file", "files") + " are intact", VerificationState.Intact);
    }

    /// <summary>
    /// Maps whether a good file is signed to the authentic or the intact mark.
    /// </summary>
    private static VerificationState MarkOfGood(bool authentic) => authentic ? VerificationState.Authentic : VerificationState.Intact;

    /// <summary>What one file was, in words about that file: its checksum and whether someone vouches for it.</summary>
    private static string Describe(VerifiedFile f)
    {
        var name = Formatters.SafeName(f.Name);
        // Singular or plural wording, picked by how many checksums the file has.
        var things = f.Checksums.Count > 1 ? "its checksums" : "its checksum";
        var mismatches = f.Checksums.Count(c => !c.Matches);
        return f.Outcome switch
        {
            VerifiedOutcome.Authentic => f.Authentic
                ? f.Signatures.Any(s => s.Manifest is null && s.Result.State == VerificationState.Authentic)
                    ? name + " is authentic: a key you trust signed it"
                    : name + " is authentic: a key you trust signed its checksum file"
                : f.Checksums.Count > 0 ? name + " is intact: it matches " + things : name + " is intact",
            VerifiedOutcome.Failed => mismatches > 0
                ? f.Checksums.Count == 1 ? name + " does not match its checksum"
                  : mismatches == f.Checksums.Count ? name + " matches none of its checksums"
                  : $"{name} does not match {mismatches:N0} of its {f.Checksums.Count:N0} checksums"
                : f.Signatures.Any(s => s.Manifest is null && s.Result.State == VerificationState.Invalid)
                    ? name + " has a bad signature"
                    : name + " matches " + things + ", but the signature over its checksum file is bad",
            VerifiedOutcome.Missing => f.Text switch { "a folder, not a file" => name + " is a folder, not a file", "not there any more" => name + " is not there any more", _ => name + " is missing" },
            VerifiedOutcome.Unreadable => name + " could not be read",
            VerifiedOutcome.Unverified => f.Checksums.Count > 0
                ? $"{name} matches {things}, but no signature could vouch for it: {Reason(f)}"
                : name + " was not verified: " + Reason(f),
            _ => name + ": " + Formatters.SafeName(f.Text)
        };
    }

    /// <summary>
    /// Why nothing vouches for the file, in a way that fits "but no signature could vouch for it:":
    /// the first signature that is not authentic, or that none is known.
    /// </summary>
    private static string Reason(VerifiedFile f)
    {
        // The first signature that is not authentic is the reason given; with none, the sentence
        // says it is not known.
        var bad = f.Signatures.FirstOrDefault(s => s.Result.State != VerificationState.Authentic);
        return bad is null ? "whether a signature vouches for its checksum file is not known"
                           : Formatters.SafeName(Short(bad.Result).TrimStart('?', ' '));
    }

    /// <summary>
    /// The result's own short text is used when present; otherwise a phrase is picked by state,
    /// with any state not listed read as not checked.
    /// </summary>
    private static string Short(SignatureResult r) => r.Short ?? (r.State switch
    {
        VerificationState.Invalid => "bad signature",
        VerificationState.Unsure => "signed by an unknown key",
        _ => "signature not checked"
    });

    /// <summary>
    /// The counts of every outcome in <paramref name="report"/>, including files that are not listed.
    /// </summary>
    private static string Counts(VerificationReport report)
    {
        var parts = new List<string>();
        var authentic = report.Authentic;
        // Intact here means the Authentic outcome without a trusted signature: the outcome count
        // less report.Authentic.
        var intact = report.Count(VerifiedOutcome.Authentic) - authentic;
        var lines = report.Lines;
        if (authentic > 0) parts.Add($"{authentic:N0} authentic");
        if (intact > 0) parts.Add($"{intact:N0} intact");
        if (report.Count(VerifiedOutcome.Failed) is > 0 and var f) parts.Add($"{f:N0} failed");
        if (report.Count(VerifiedOutcome.Unreadable) is > 0 and var u) parts.Add($"{u:N0} could not be read");
        if (report.Count(VerifiedOutcome.Unverified) is > 0 and var nu) parts.Add($"{nu:N0} unsure");
        if (report.Count(VerifiedOutcome.Missing) is > 0 and var m) parts.Add($"{m:N0} missing");
        // Not checked excludes lines, which are counted in their own part after it.
        if (report.Count(VerifiedOutcome.NotChecked) - lines is > 0 and var nc) parts.Add($"{nc:N0} not checked");
        if (lines > 0) parts.Add(Formatters.Plural(lines, "line", "lines") + " not checked");
        // Unlisted entries are counted but not in the list, so the counts can add up to more than
        // the rows shown.
        if (report.Unlisted > 0) parts.Add($"{report.Unlisted:N0} more not listed (problems are listed first)");
        // Example: "3 authentic · 1 failed · 2 lines not checked".
        return string.Join(" · ", parts);
    }

    private static string HowRead(IReadOnlyList<Job> jobs)
    {
        var started = jobs.Select(j => j.StartedUtc).OfType<DateTime>().ToList();
        var finished = jobs.Select(j => j.FinishedUtc).OfType<DateTime>().ToList();
        // The finish shown is the latest across all jobs, in local time.
        var when = finished.Count > 0 ? ", finished " + Formatters.Date(finished.Max().ToLocalTime()) : "";
        var read = jobs.Sum(j => j.DataBytesProcessed);
        // Jobs that read no data skip the duration, so "finished" can appear without "in".
        if (read == 0) return "Nothing had to be read" + when + ".";
        // The duration runs from the earliest start to the latest finish, so jobs that overlapped
        // are not added together.
        var took = started.Count > 0 && finished.Count > 0 ? " in " + Took(finished.Max() - started.Min()) : "";
        return $"Read {Formatters.SizeWithUnit(read)} from disk{took}{when}. Results kept from earlier checks were not used.";
    }

    /// <summary>
    /// Examples: 0.4 s gives "under a second"; 12.34 s gives "12.3 s" in the current culture; 125 s
    /// gives "2 min 5 s"; 3700 s gives "1 h 1 min".
    /// </summary>
    private static string Took(TimeSpan t) => t.TotalSeconds < 1 ? "under a second"
        : t.TotalMinutes < 1 ? t.TotalSeconds.ToString("0.#", CultureInfo.CurrentCulture) + " s"
        : t.TotalHours < 1 ? $"{(int)t.TotalMinutes} min {t.Seconds} s"
        : $"{(int)t.TotalHours} h {t.Minutes} min";

    /// <summary>
    /// The report's own notes, the caller's notes, and for every job that stopped on an error
    /// before its report was complete, up to eight of its general error messages.
    /// </summary>
    private static IEnumerable<string> GeneralNotes(IReadOnlyList<Job> jobs, VerificationReport report, IReadOnlyList<string> notes)
    {
        // Yielded lazily in this order: report notes, caller notes, then error messages from jobs
        // that stopped.
        foreach (var n in report.Notes) yield return n;
        foreach (var n in notes) yield return n;
        foreach (var j in jobs.Where(j => j.State == JobState.Unverified && j.VerificationReport is not { IsComplete: true }))
            foreach (var m in j.Issues.Where(i => i.Severity >= IssueSeverity.Error && i.Path.Length == 0).Take(8))
                yield return "It stopped on: " + m.Message;
    }

    // --- small shells ---

    /// <summary>What the state is drawn with, where one is drawn.</summary>
    private static VerificationState? MarkOf(VerifiedFile f) => f.Outcome switch
    {
        VerifiedOutcome.Authentic => MarkOfGood(f.Authentic),
        VerifiedOutcome.Failed => VerificationState.Failed,
        VerifiedOutcome.Missing or VerifiedOutcome.Unreadable => VerificationState.Unverified,
        VerifiedOutcome.Unverified => VerificationState.Unsure,
        _ => null
    };

    /// <summary>
    /// Short verdict word used in rows, spoken names and the copied report.
    /// </summary>
    private static string Word(VerifiedFile f) => f.Outcome switch
    {
        VerifiedOutcome.Authentic => f.Authentic ? "authentic" : "intact",
        VerifiedOutcome.Failed => f.Checksums.Any(c => !c.Matches) ? "differs" : "bad signature",
        VerifiedOutcome.Missing => f.Text == "a folder, not a file" ? f.Text : "missing",
        VerifiedOutcome.Unreadable => "could not be read",
        VerifiedOutcome.Unverified => "unsure",
        _ => "not checked"
    };

    private static string Against(VerifiedFile f)
    {
        if (f.Checksums.Count > 0)
        {
            // Same choice as in Spoken, the first differing checksum or else the first, in compact
            // form such as "kind · source:line +2".
            var shown = f.Checksums.FirstOrDefault(c => !c.Matches) ?? f.Checksums[0];
            return $"{Checksums.Name(shown.Claim.Kind)} · {Path.GetFileName(shown.Claim.Source)}:{shown.Claim.Line}" + (f.Checksums.Count > 1 ? $" +{f.Checksums.Count - 1}" : "");
        }
        // With no checksums the first signature file is named with a count of any others; with
        // neither, the text is empty.
        return f.Signatures.Count > 0 ? Path.GetFileName(f.Signatures[0].Claim.Signature) + (f.Signatures.Count > 1 ? $" +{f.Signatures.Count - 1}" : "") : "";
    }

    /// <summary>
    /// One signature's result about a file: the signature file, the manifest it covers if any,
    /// and what the check said.
    /// </summary>
    private static string SignatureLine(SignatureCheck s)
    {
        // Only the file name of the signature is shown; the manifest, when there is one, is added
        // in parentheses as it stands.
        var file = Path.GetFileName(s.Claim.Signature);
        var over = s.Manifest;
        return file + (over is not null ? " (over " + over + ")" : "") + ": " + s.Result.Text;
    }

    /// <summary>
    /// Everything the results panel says, as text a person can read: the verdict, counts and notes,
    /// then every listed file with its checksums, signatures and notes.
    /// </summary>
    private static string ReportText(VerificationReport report, string title, string verdict, string counts,
        string howRead, IReadOnlyList<string> notes)
    {
        var text = new StringBuilder();
        // The copy opens with title and verdict on one line, then counts, the reading note and the
        // general notes.
        text.AppendLine($"{title}: {verdict}");
        if (counts.Length > 0) text.AppendLine(counts);
        text.AppendLine(howRead);
        foreach (var note in notes) text.AppendLine(Formatters.SafeName(note));
        foreach (var f in report.Files)
        {
            // A blank line before each file keeps files apart in the copied text.
            text.AppendLine();
            var word = Word(f);
            // The file's own text is added in parentheses only when it is not empty and says
            // something beyond the verdict word, compared ignoring case.
            var extra = f.Text.Length > 0 && !string.Equals(f.Text, word, StringComparison.OrdinalIgnoreCase)
                ? " (" + Formatters.SafeName(f.Text) + ")" : "";
            text.AppendLine($"{Formatters.SafeName(f.Name)}: {word}{extra}");
            // The path line is indented under the file and, as in the details pane, only written
            // when it differs from the name.
            if (f.Path is { } path && !string.Equals(path, f.Name, StringComparison.Ordinal))
                text.AppendLine("  " + Formatters.SafeName(path));
            foreach (var c in f.Checksums)
            {
                // Each checksum gets a heading, then its expected and computed values on
                // deeper-indented lines.
                text.AppendLine($"  {Checksums.Name(c.Claim.Kind)}, {Formatters.SafeName(Path.GetFileName(c.Claim.Source))} line {c.Claim.Line}: {(c.Matches ? "matches" : "differs")}");
                text.AppendLine($"    expected {c.Claim.Expected}");
                text.AppendLine($"    computed {c.Actual}");
            }
            foreach (var s in f.Signatures) text.AppendLine("  " + Formatters.SafeName(SignatureLine(s)));
            foreach (var note in f.Notes) text.AppendLine("  " + Formatters.SafeName(note));
        }
        return text.ToString();
    }

    /// <summary>
    /// Small muted wrapping text used for counts, notes and the reading note.
    /// </summary>
    private static TextBlock Muted(string text) => new() { Text = text, Classes = { "muted", "small" }, TextWrapping = TextWrapping.Wrap };
}
