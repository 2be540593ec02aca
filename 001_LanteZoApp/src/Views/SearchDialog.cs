/*
 * Builds the Find files form and runs each search on the thread pool into a new result set, with a
 * timer showing progress while it runs. Each Find cancels the search before it and replaces
 * results. A search that finishes after being replaced leaves the form alone, so only the latest
 * set is completed and listed. The buttons' availability reads results and the found list and is
 * re-evaluated through the closer. The dialog's answer becomes a result that carries the set and,
 * for Go to item, the selected entry's first element.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Search;
using LanteZo.Core.Selection;
using LanteZo.Core.Threading;

namespace LanteZo.App.Views;

/// <summary>
/// The search dialog (Find files): names and text to look for under a folder, the search run as a
/// <see cref="SearchSession"/> into a result set while the dialog lists what it found, and the
/// way out the user picks: the results in a panel, one found item, or nothing.
/// </summary>
internal static class SearchDialog
{
    internal static async Task<SearchDialogResult> ShowAsync(IDialogService dialogs, string folder, DeviceIoScheduler io)
    {
        var names = new TextBox { Text = "*", MinWidth = 360 };
        var text = new TextBox { MinWidth = 360, Watermark = "Text the files contain (optional)" };
        var subfolders = new CheckBox { Content = "Subfolders", IsChecked = true };
        var hidden = new CheckBox { Content = "Hidden items" };
        var matchCase = new CheckBox { Content = "Match case" };
        var regex = new CheckBox { Content = "Regular expression" };
        var state = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 560, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        var found = new ListBox { MinHeight = 120, MaxHeight = 300, MinWidth = 520 };
        Avalonia.Automation.AutomationProperties.SetName(found, "Found items");
        var closer = new DialogCloser();
        ResultSet? results = null;
        CancellationTokenSource? running = null;

        async Task FindAsync()
        {
            // Any search still running is cancelled before the form is read again.
            running?.Cancel();
            // A blank names box searches every name with *.
            if (!Mask.TryParse(string.IsNullOrWhiteSpace(names.Text) ? "*" : names.Text, out var mask, out var problem))
            {
                state.Text = "Names: " + problem;
                return;
            }
            string? typed = string.IsNullOrEmpty(text.Text) ? null : text.Text;
            var query = new SearchQuery
            {
                Roots = [folder], Names = mask, Text = typed, MatchCase = matchCase.IsChecked == true, Regex = regex.IsChecked == true,
                Recursive = subfolders.IsChecked == true, IncludeHidden = hidden.IsChecked == true, IncludeDirectories = typed is null,
            };
            string? invalid = null;
            if (!SearchSession.TryValidate(query, ref invalid))
            {
                state.Text = invalid;
                return;
            }
            // results points at the newest set at once, so a search replaced later can tell it was
            // replaced.
            var set = results = new ResultSet("desktop-find-" + Guid.NewGuid().ToString("N"), "Find", query.Describe());
            var stop = running = new CancellationTokenSource();
            var session = new SearchSession(query, set, io);
            found.ItemsSource = null;
            state.Text = "Searching " + Formatters.SafeName(folder) + "…";
            // The new set is not complete yet, so the requery makes both result buttons
            // unavailable.
            closer.Requery();
            // Every 200 ms on the UI thread, the counts read from the running session replace the
            // status.
            var shown = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Background, (_, _) =>
                state.Text = $"Searching… {session.Matches:N0} found, {session.FoldersVisited:N0} folder(s) read.");
            shown.Start();
            // Cancellation ends the run without an error, and the timer stops either way.
            try { await Task.Run(() => session.Start(stop.Token)); }
            catch (OperationCanceledException) { }
            finally { shown.Stop(); }
            // A newer Find has replaced this set, so this run ends without touching the form.
            if (!ReferenceEquals(results, set)) return;
            set.Complete();
            // The list follows the snapshot's order, so SelectedIndex later indexes a snapshot for
            // Go to item.
            var items = set.Snapshot();
            found.ItemsSource = items.Select(entry => entry.Item2).ToList();
            if (items.Count > 0) found.SelectedIndex = 0;
            // The search counts as stopped early when it was cancelled or the session stopped by
            // itself.
            state.Text = $"{items.Count:N0} found" + (stop.IsCancellationRequested || session.StoppedEarly ? " (the search stopped early)." : ".")
                + (session.Inaccessible > 0 ? $" {session.Inaccessible:N0} folder(s) could not be read." : "");
            closer.Requery();
        }

        var form = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Look in " + Formatters.SafeName(folder), TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = "Names (masks such as *.txt;*.md)" }, names,
                new TextBlock { Text = "Containing text" }, text,
                new WrapPanel { ItemSpacing = 8, LineSpacing = 8, Children = { subfolders, hidden, matchCase, regex } },
                state, found,
            },
        };
        var buttons = new DialogButtonList(
            new DialogButton("Find", null, IsDefault: true) { InvokeAsync = FindAsync },
            new DialogButton("Show in panel", SearchDialogOutcome.ShowResults) { IsAvailable = () => results is { IsComplete: true, Count: > 0 } },
            new DialogButton("Go to item", SearchDialogOutcome.GoToItem) { IsAvailable = () => results is { IsComplete: true } && found.SelectedIndex >= 0 },
            new DialogButton("Close", SearchDialogOutcome.Cancelled, IsCancel: true));
        // A selection change re-evaluates Go to item, which needs a selected row.
        found.SelectionChanged += (_, _) => closer.Requery();
        // Return on a found row goes to it, as Go to item does (once the search is complete), rather than finding again.
        found.KeyDown += (_, e) =>
        {
            if (e.Key != Avalonia.Input.Key.Enter || results is not { IsComplete: true } || found.SelectedIndex < 0) return;
            e.Handled = true;
            closer.Close(SearchDialogOutcome.GoToItem);
        };
        object? answer;
        // However the dialog ends, any search still running is cancelled.
        try { answer = await dialogs.ShowCustomAsync("Find files", form, buttons, initialFocus: names, closer: closer, resizable: true); }
        finally { running?.Cancel(); }
        // An outcome whose condition fails, such as Go to item without a selection, falls through
        // to Cancelled.
        return answer switch
        {
            SearchDialogOutcome.ShowResults when results is not null => new SearchDialogResult(SearchDialogOutcome.ShowResults, results, null, null),
            SearchDialogOutcome.GoToItem when results is not null && found.SelectedIndex >= 0
                => new SearchDialogResult(SearchDialogOutcome.GoToItem, results, results.Snapshot()[found.SelectedIndex].Item1, null),
            _ => new SearchDialogResult(SearchDialogOutcome.Cancelled, null, null, null),
        };
    }
}
