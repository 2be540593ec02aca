/*
 * Builds the two dialogs for metadata recipes over a recorded analysis: one where the user picks a
 * recipe, locations and thresholds, and one that shows the resulting candidates. ChooseAsync
 * revalidates the form on every edit and keeps at most one ready request, which the preview button
 * returns as a Choice. ShowAsync renders an AnalysisRecipePreview as a summary and a list,
 * resolves recorded paths on demand through RecordedPathAsync, and can return the path ids the
 * user includes for the review basket. Both dialogs register on the caller's lifetime token so
 * that cancellation closes them on the UI thread with a null result.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using LanteZo.App.Controls;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace LanteZo.App.Views;

/// <summary>
/// Static helpers only, so no state outlives one dialog call; each dialog's state lives in locals
/// captured by its event handlers.
/// </summary>
internal static class AnalysisRecipeDialog
{
    /// <summary>
    /// Result of the chooser: BuiltIn carries a validated request to preview, Saved signals that
    /// the user asked for saved recipes instead.
    /// </summary>
    internal abstract record Choice
    {
        internal sealed record BuiltIn(AnalysisRecipeRequest Request) : Choice;

        /// <summary>
        /// Carries no data; it only exists to be returned by the extra "Saved recipes…" dialog
        /// button.
        /// </summary>
        internal sealed record Saved : Choice;
    }

    /// <summary>
    /// Returns null when no observed location exists, when the dialog is closed or cancelled, or
    /// when the Close button's false result fails the final cast to Choice.
    /// </summary>
    internal static async Task<Choice?> ChooseAsync(
        IDialogService dialogs,
        ImmutableArray<RootBinding> roots,
        AnalysisMetric metric,
        bool hasPrivateStore,
        CancellationToken lifetime)
    {
        // Only roots with Observed disposition are offered, because a preview runs over recorded
        // data.
        var locations = roots.Where(static root => root.Disposition == AnalysisRootDisposition.Observed)
            .Select(static root => new Location(root.Id, LocationLabel(root))).ToArray();
        if (locations.Length == 0)
        {
            await dialogs.AlertAsync("Candidate recipes", "This analysis has no recorded locations available for a preview.");
            return null;
        }

        // The combo lists titles in the same order as AnalysisRecipes.Definitions, so
        // SelectedIndex indexes that list directly in Update.
        var recipe = new ComboBox
        {
            ItemsSource = AnalysisRecipes.Definitions.Select(static definition => definition.Title).ToArray(),
            SelectedIndex = 0,
        };
        var scope = new ListBox
        {
            ItemsSource = locations,
            SelectionMode = SelectionMode.Multiple,
            MaxHeight = 150,
            ItemTemplate = new FuncDataTemplate<Location>((location, _) => Text(location?.Label ?? ""), false),
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(scope, ScrollBarVisibility.Disabled);
        AutomationProperties.SetName(recipe, "Candidate recipe");
        AutomationProperties.SetName(scope, "Locations for candidate preview");
        // Starts at 1GiB and 180 days; these texts are parsed only while the LargeFiles recipe
        // makes the thresholds visible.
        var bytes = new TextBox { Text = "1GiB", MaxLength = 48 };
        // MaxLength 5 is enough for the largest accepted value, 36500.
        var days = new TextBox { Text = "180", MaxLength = 5 };
        AutomationProperties.SetName(bytes, "Minimum file size");
        AutomationProperties.SetName(days, "Minimum modification age in days");
        var thresholds = new StackPanel { Spacing = 4 };
        thresholds.Children.Add(Text("Minimum file size"));
        thresholds.Children.Add(bytes);
        thresholds.Children.Add(Text("Minimum modification age in days"));
        thresholds.Children.Add(days);
        var rule = Text("");
        var validation = Text("");
        // Polite live setting makes screen readers announce validation changes without
        // interrupting.
        AutomationProperties.SetLiveSetting(validation, AutomationLiveSetting.Polite);
        var form = new StackPanel { Spacing = 8 };
        form.Children.Add(recipe);
        form.Children.Add(rule);
        form.Children.Add(Text("Choose captured locations"));
        form.Children.Add(scope);
        form.Children.Add(thresholds);
        form.Children.Add(validation);

        // Shared between Update and the preview click handler; it is non-null only while the
        // current form state is fully valid.
        AnalysisRecipeRequest? request = null;
        var preview = new Button { Content = "View candidates" };
        form.Children.Add(preview);
        // Recomputes the request from scratch on every change, so a stale request never survives
        // an edit that makes the form invalid.
        void Update()
        {
            request = null;
            var validationMessage = "";
            // No recipe is selected, so preview stays disabled and the earlier request stays
            // cleared.
            if (recipe.SelectedIndex < 0) { preview.IsEnabled = false; return; }
            var definition = AnalysisRecipes.Definitions[recipe.SelectedIndex];
            rule.Text = $"{definition.Rule} {definition.Limitations}";
            // Only LargeFiles uses the size and age thresholds; for other recipes requestedBytes
            // and observedDays stay null.
            thresholds.IsVisible = definition.Recipe == AnalysisMetadataRecipe.LargeFiles;
            var selected = scope.SelectedItems!.Cast<Location>().ToArray();
            UInt128? requestedBytes = null;
            int? observedDays = null;
            // Checks run in priority order and only the first failing rule sets the message,
            // except that inside the threshold block a bad day count overwrites a bad size
            // message.
            if (definition.Recipe == AnalysisMetadataRecipe.LargestDirectories && metric == AnalysisMetric.Files)
                validationMessage = "Choose a byte measure in the analysis to rank the largest files.";
            else if (selected.Length == 0) validationMessage = "Choose at least one captured location.";
            else if (definition.Recipe == AnalysisMetadataRecipe.NodeModules
                && (selected.Length != 1 || !roots.Any(root => root.Id == selected[0].Id && root.Kind == AnalysisKind.Directory)))
                validationMessage = "Choose one captured folder to use as Downloads.";
            else if (thresholds.IsVisible)
            {
                // A FormatException or OverflowException from ParseBytes sets the message; the day
                // check below still runs.
                try { requestedBytes = AnalysisFilter.ParseBytes(bytes.Text?.Trim() ?? ""); }
                catch (Exception error) when (error is FormatException or OverflowException) { validationMessage = "Enter a size such as 1GiB or 500MiB."; }
                // NumberStyles.None rejects signs, spaces and separators, so "+30" or " 30" fail;
                // the value must then be from 1 to 36,500.
                if (!int.TryParse(days.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedDays)
                    || parsedDays is < 1 or > 36500)
                    validationMessage = "Enter a whole number of days from 1 to 36,500.";
                else observedDays = parsedDays;
            }
            // The id array is freshly built by ToArray, so wrapping it as an ImmutableArray
            // without copying leaves no other reference that could change it.
            if (validationMessage.Length == 0)
                request = new AnalysisRecipeRequest(definition.Recipe, ImmutableCollectionsMarshal.AsImmutableArray(selected.Select(static location => location.Id).ToArray()), requestedBytes, observedDays);
            validation.Text = validationMessage;
            validation.IsVisible = validationMessage.Length != 0;
            preview.IsEnabled = request is not null;
        }
        // Every input change reruns the same validation, so the button state always matches what
        // is shown.
        recipe.SelectionChanged += (_, _) => Update();
        scope.SelectionChanged += (_, _) => Update();
        bytes.TextChanged += (_, _) => Update();
        days.TextChanged += (_, _) => Update();
        var closer = new DialogCloser();
        // Rechecks request because the click can arrive after an edit has cleared it.
        preview.Click += (_, _) => { if (request is not null) closer.Close(new Choice.BuiltIn(request)); };
        // Initial run fills the rule text and disables preview, since no location is selected at
        // start.
        Update();
        // Cancellation can fire on any thread, so closing is posted to the UI thread; the
        // registration is disposed when the method returns.
        using var registration = lifetime.Register(() => Avalonia.Threading.Dispatcher.UIThread.Post(() => closer.Close(null)));
        // If the token was already cancelled, Register has run the callback at once; throwing here
        // stops the dialog from being shown at all.
        lifetime.ThrowIfCancellationRequested();
        // Close returns false, not a Choice, so the cast at the end turns it into null.
        var buttons = new List<DialogButton> { new("Close", false, IsCancel: true) };
        if (hasPrivateStore) buttons.Add(new DialogButton("Saved recipes…", new Choice.Saved(), IsDefault: false));
        return await dialogs.ShowCustomAsync("Candidate recipes", form, buttons, recipe, closer: closer,
            behavior: new DialogBehavior { SizeKey = "analysis.recipes" }) as Choice;
    }

    /// <summary>
    /// Returns the PathIds that were included and staged, in preview row order, or an empty array
    /// for every other way the dialog ends.
    /// </summary>
    internal static async Task<ImmutableArray<ulong>> ShowAsync(
        IDialogService dialogs,
        AnalysisRecipePreview preview,
        ImmutableArray<RootBinding> roots,
        Func<ulong, CancellationToken, Task<AnalysisPathMetadata>> readPath,
        bool canStage,
        CancellationToken lifetime)
    {
        // Linked source lets the dialog stop an in-flight inspection on close even when lifetime
        // itself is not cancelled.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        // Looks up labels for every root, not just the previewed ones, by ordinal id; an id
        // missing here would throw from the indexer.
        var locations = roots.ToDictionary(static root => root.Id, AnalysisRecipeDialog.LocationLabel, StringComparer.Ordinal);
        // Numbers previewed roots from 1 in RootIds order; for example ids [a, b] map to "Location
        // 1" and "Location 2".
        var shortLocations = preview.RootIds.Select((id, index) => (id, label: $"Location {index + 1:N0}"))
            .ToDictionary(static location => location.id, static location => location.label, StringComparer.Ordinal);
        var multipleLocations = preview.RootIds.Length > 1;
        // With one root the numbered prefix is omitted, since it would add nothing.
        string LocationText(string id) => multipleLocations ? $"{shortLocations[id]} — {locations[id]}" : locations[id];
        string Summary(AnalysisRecipeCandidate row) => $"{row.DisplayName}\n{Details(row)}";
        // Chooses the amount text per recipe; Differences and ExtraAllocation read RecordedBytes
        // with a null-forgiving access, so they rely on those rows having a measured value.
        string? MetricLabel(AnalysisRecipeCandidate row)
        {
            switch (preview.Definition.Recipe)
            {
                case AnalysisMetadataRecipe.CapturedIssues:
                    return null;
                case AnalysisMetadataRecipe.SmallFileFolders:
                    // Returning null drops the amount field from Details entirely rather than
                    // showing "unavailable".
                    return row.RecordedBytes.Value is { } allocation ? $"known single-link allocation {DiskSpaceViewModel.Bytes(allocation)}" : null;
                case AnalysisMetadataRecipe.Differences:
                    return $"difference {DiskSpaceViewModel.Bytes(row.RecordedBytes.Value!.Value)}";
                case AnalysisMetadataRecipe.ExtraAllocation:
                    return $"extra allocation {DiskSpaceViewModel.Bytes(row.RecordedBytes.Value!.Value)}";
                // Only LargeFolders rows with a file path count take this branch; others fall
                // through to the byte size below.
                case AnalysisMetadataRecipe.LargeFolders when row.RecordedFilePaths is { } paths:
                    return $"{paths:N0} {(paths == 1 ? "file path" : "file paths")}";
            }
            return row.RecordedBytes.Value is { } size ? DiskSpaceViewModel.Bytes(size) : "Size unavailable";
        }
        // Builds at most four fields joined by " · "; an entry id of 0 marks a record without a
        // captured path, so no entry number is shown.
        string Details(AnalysisRecipeCandidate row)
        {
            var fields = new List<string>(4);
            if (multipleLocations)
                fields.Add(shortLocations[row.RootId]);
            if (row.PathId != 0)
                fields.Add($"Captured entry {row.PathId:N0}");
            var amount = MetricLabel(row);
            if (amount is not null)
                fields.Add(amount);
            if (row.Finding.Evidence is { } evidence)
                fields.Add(evidence);
            return string.Join(" · ", fields);
        }
        var content = new StackPanel { Spacing = 8 };
        // Lists at most eight locations; with ten roots it shows eight and appends " and 2 more".
        content.Children.Add(Text($"Captured locations — {string.Join(", ", preview.RootIds.Take(8).Select(LocationText))}" +
            (preview.RootIds.Length <= 8 ? "" : $" and {preview.RootIds.Length - 8:N0} more")));
        content.Children.Add(Text($"Observation {preview.Identity.ObservedUtc.ToLocalTime():g} · revision {preview.Identity.Revision:N0} · rule version {preview.Definition.Version:N0}."));
        content.Children.Add(Text($"{preview.Definition.Rule} {preview.Definition.Limitations}"));
        // Both thresholds must be present, matching how ChooseAsync sends them together for
        // LargeFiles.
        if (preview.MinimumBytes is { } selectedBytes && preview.MinimumAgeDays is { } selectedDays)
            content.Children.Add(Text($"File size at least {DiskSpaceViewModel.Bytes(selectedBytes)} and modified more than {selectedDays:N0} days before observation."));
        if (preview.Coverage != NamespaceCoverage.Complete)
            content.Children.Add(Text("Partial observations. Unobserved entries may change this preview."));
        if (preview.CoverageNote is { } coverageRule)
            content.Children.Add(Text(coverageRule));
        var metric = preview.Metric switch { AnalysisMetric.OnDisk => "recorded allocation", AnalysisMetric.UniqueFileSize => "recorded size with verified identity", AnalysisMetric.Files => "recorded file count", _ => "recorded file size" };
        // Picks a recipe-specific summary of candidate, unknown and excluded counts, adding the
        // ranking rule only when rows exist.
        var visibleRules = preview.Definition.Recipe switch
        {
            AnalysisMetadataRecipe.LargeFolders =>
                $"{preview.Candidates:N0} {(preview.Candidates == 1 ? "ranked folder" : "ranked folders")} · {preview.Unknown:N0} unmeasured · {preview.Excluded:N0} excluded." +
                (preview.Rows.IsEmpty ? "" : $" Showing {preview.Rows.Length:N0} by {metric}."),
            AnalysisMetadataRecipe.Differences =>
                $"{preview.Candidates:N0} file paths with measured differences · {preview.Unknown:N0} uncertain · {preview.Excluded:N0} excluded." +
                (preview.Rows.IsEmpty ? "" : $" Showing {preview.Rows.Length:N0} ranked by absolute difference."),
            AnalysisMetadataRecipe.SmallFileFolders =>
                $"{preview.Candidates:N0} {(preview.Candidates == 1 ? "folder meets" : "folders meet")} the count threshold · {preview.Unknown:N0} {(preview.Unknown == 1 ? "folder has" : "folders have")} uncertain counts near the threshold." +
                (preview.Rows.IsEmpty ? "" : $" Showing {preview.Rows.Length:N0} ranked by observed small-file count."),
            AnalysisMetadataRecipe.CapturedIssues =>
                $"{preview.Candidates:N0} captured issue records in scope." +
                (preview.Rows.IsEmpty ? "" : $" Showing {preview.Rows.Length:N0} ordered by recorded state."),
            AnalysisMetadataRecipe.ExtraAllocation =>
                preview.Rows.IsEmpty && preview.Unknown == 0 ? "" :
                $"{preview.Candidates:N0} with reported extra allocation · {preview.Unknown:N0} unmeasured · {preview.Excluded:N0} excluded." +
                (preview.Rows.IsEmpty ? "" : $" Showing {preview.Rows.Length:N0} ranked by reported extra allocation. Shared files can appear under more than one name."),
            _ =>
                $"{preview.Candidates:N0} {(preview.Candidates == 1 ? "candidate" : "candidates")} · {preview.Unknown:N0} uncertain · {preview.Excluded:N0} excluded. " +
                (preview.Rows.IsEmpty ? "No definite candidates to show." : $"Showing {preview.Rows.Length:N0} ranked by {metric}. Shared files can appear under more than one name."),
        };
        // ExtraAllocation yields an empty summary when there is nothing to report, and this check
        // then skips adding an empty text block.
        if (visibleRules.Length != 0)
            content.Children.Add(Text(visibleRules));

        var closer = new DialogCloser();
        // PathIds chosen for staging; being a set, including the same row twice has no effect.
        var included = new HashSet<ulong>();
        bool Include(AnalysisRecipeCandidate row) => included.Contains(row.PathId);
        // Row text used after the first include or exclude; until then the list shows Summary text
        // without the inclusion marker.
        string Row(AnalysisRecipeCandidate row) =>
            $"{row.DisplayName}\n{(included.Contains(row.PathId) ? "Included for review · " : "")}{Details(row)}";
        // Staging controls appear only when staging is allowed and at least one row passes
        // preview.CanInclude.
        var hasStageableRows = canStage && preview.Rows.Any(preview.CanInclude);
        // Explains why staging controls are missing when the recipe supports them but canStage is
        // false.
        if (preview.SupportsStaging && preview.Rows.Length != 0 && !canStage)
            content.Children.Add(Text("Adding recipe candidates to the review basket requires a finished live analysis."));

        // Holds the one inspection allowed at a time; the finally block at the end awaits it so it
        // does not outlive the dialog.
        Task? inspection = null;
        if (preview.Rows.Length > 0)
        {
            var rows = new ListBox
            {
                ItemsSource = preview.Rows.Select(Summary).ToArray(),
                MaxHeight = 270,
                MinHeight = 90,
                ItemTemplate = DialogLayout.WrappingListText,
            };
            AutomationProperties.SetName(rows, "Captured recipe candidates");
            ScrollViewer.SetHorizontalScrollBarVisibility(rows, ScrollBarVisibility.Disabled);
            content.Children.Add(rows);
            var details = Text("");
            AutomationProperties.SetAutomationId(details, "Recorded candidate evidence");
            AutomationProperties.SetLiveSetting(details, AutomationLiveSetting.Polite);
            var inspect = new Button { Content = "Inspect recorded candidate", IsEnabled = false };
            // A new selection clears old evidence, and inspect is re-enabled only when no
            // inspection is still running.
            rows.SelectionChanged += (_, _) => { details.Text = ""; inspect.IsEnabled = rows.SelectedIndex >= 0 && (inspection is null || inspection.IsCompleted); };
            // Reads the row by index at start, then writes the result only if the same row is
            // still selected and the dialog is still open, so a late answer never labels another
            // row.
            async Task InspectAsync(int index)
            {
                var row = preview.Rows[index];
                var token = cancellation.Token;
                try
                {
                    // A PathId of 0 has no recorded path to resolve, so only the root label is
                    // shown.
                    var text = row.PathId == 0 ? $"Issue recorded for {locations[row.RootId]}" : $"Recorded path — {await RecordedPathAsync(row.PathId, row.RootId, readPath, token)}";
                    if (row.PathId != 0 && multipleLocations) text += $"\nCaptured location — {locations[row.RootId]}";
                    var finding = row.Finding;
                    if (finding.ContextPath is { } contextPath)
                        text += $"\nContext folder — {await RecordedPathAsync(contextPath, row.RootId, readPath, token)}";
                    if (finding.MarkerPath is { } marker)
                        text += $"\nContext record — {await RecordedPathAsync(marker, row.RootId, readPath, token)}";
                    if (finding.AdditionalMarkerPath is { } additional)
                        text += $"\nContext record — {await RecordedPathAsync(additional, row.RootId, readPath, token)}";
                    if (!token.IsCancellationRequested && rows.SelectedIndex == index)
                        details.Text = text;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { }
                catch (Exception error) when (error is IOException or InvalidOperationException or ArgumentException)
                {
                    // Failures are shown inline with the error message shortened by
                    // AnalysisNames.Display, under the same selection check as a success.
                    if (!token.IsCancellationRequested && rows.SelectedIndex == index)
                        details.Text = $"Recorded evidence unavailable. {AnalysisNames.Display(error.Message, 240)}";
                }
                finally { if (!token.IsCancellationRequested) inspect.IsEnabled = rows.SelectedIndex >= 0; }
            }
            // Captures the index before starting so InspectAsync works on the row that was clicked
            // even if the selection moves.
            inspect.Click += (_, _) => { if (rows.SelectedIndex < 0 || inspection is not null && !inspection.IsCompleted) return; var row = rows.SelectedIndex; inspect.IsEnabled = false; inspection = InspectAsync(row); };
            content.Children.Add(inspect);
            content.Children.Add(details);

            if (hasStageableRows)
            {
                var include = new Button { Content = "Include selected candidate" };
                var exclude = new Button { Content = "Exclude selected candidate" };
                var stage = new Button { Content = "Add included to review basket" };
                var count = Text("");
                AutomationProperties.SetLiveSetting(count, AutomationLiveSetting.Polite);
                content.Children.Add(count);
                // Rebuilding ItemsSource clears the selection, so the index is restored right
                // after to keep the user on the same row.
                void Refresh(int? selectedIndex)
                {
                    rows.ItemsSource = preview.Rows.Select(Row).ToArray();
                    rows.SelectedIndex = selectedIndex ?? -1;
                }
                // Include is enabled only for an addable row not yet included, exclude only for an
                // included one, and staging once anything is included.
                void UpdateControls()
                {
                    var selected = rows.SelectedIndex >= 0 ? preview.Rows[rows.SelectedIndex] : null;
                    var selectedIsAddable = selected is not null && preview.CanInclude(selected);
                    var selectedIsIncluded = selectedIsAddable && Include(selected!);
                    include.IsEnabled = selectedIsAddable && !selectedIsIncluded;
                    exclude.IsEnabled = selectedIsIncluded;
                    stage.IsEnabled = included.Count != 0;
                    count.Text = $"{included.Count:N0} included. LanteZo checks live identity and protection before adding references.";
                }
                // Ignores rows CanInclude rejects, so the set only ever holds stageable PathIds.
                void SetIncluded(bool add)
                {
                    var index = rows.SelectedIndex;
                    if (index < 0 || !preview.CanInclude(preview.Rows[index])) return;
                    var pathId = preview.Rows[index].PathId;
                    if (add) included.Add(pathId); else included.Remove(pathId);
                    // Saved before Refresh because resetting the list fires SelectionChanged,
                    // which clears the details text.
                    var selectedText = details.Text ?? "";
                    Refresh(index);
                    details.Text = selectedText;
                    UpdateControls();
                }
                rows.SelectionChanged += (_, _) => UpdateControls();
                include.Click += (_, _) => SetIncluded(true);
                exclude.Click += (_, _) => SetIncluded(false);
                // The count guard repeats the disabled-button rule in case the click arrives
                // anyway.
                stage.Click += (_, _) =>
                {
                    if (included.Count == 0) return;
                    // Returns ids in preview row order rather than set order, so the result is
                    // deterministic.
                    closer.Close(preview.Rows.Where(Include).Select(static row => row.PathId).ToImmutableArray());
                };
                UpdateControls();
                content.Children.Add(new WrapPanel
                {
                    ItemSpacing = 8,
                    LineSpacing = 8,
                    Children = { include, exclude, stage },
                });
            }
        }

        // Same cancel-to-close pattern as in ChooseAsync: posted to the UI thread and undone when
        // the method returns.
        using var registration = lifetime.Register(() => Avalonia.Threading.Dispatcher.UIThread.Post(() => closer.Close(null)));
        lifetime.ThrowIfCancellationRequested();
        try
        {
            var result = await dialogs.ShowCustomAsync(preview.Definition.Title, content,
                [new DialogButton("Close preview", false, IsCancel: true)], closer: closer,
                behavior: new DialogBehavior { SizeKey = "analysis.recipe-preview" });
            // Close preview returns false and cancellation returns null; neither is an
            // ImmutableArray, so both become an empty array.
            return result as ImmutableArray<ulong>? ?? [];
        }
        finally
        {
            // Cancels before awaiting so a running path lookup stops promptly instead of holding
            // the dialog open.
            cancellation.Cancel();
            if (inspection is not null) await inspection;
        }
    }

    /// <summary>
    /// Walks from the entry up its parent chain with one readPath call per level and joins the
    /// names root first with '/'.
    /// </summary>
    internal static async Task<string> RecordedPathAsync(ulong id, string root,
        Func<ulong, CancellationToken, Task<AnalysisPathMetadata>> readPath, CancellationToken cancellation)
    {
        // Names are pushed leaf first; a Stack enumerates in reverse push order, so the join puts
        // the root first.
        var segments = new Stack<string>();
        var characters = 0; string? known = null;
        // Allows up to 257 reads; a chain that has not reached a parent of 0 by then falls through
        // to the depth-limit exception.
        for (var depth = 0; depth <= 256; depth++)
        {
            cancellation.ThrowIfCancellationRequested();
            var metadata = await readPath(id, cancellation);
            // Each record must echo the requested id and belong to the candidate's root, so a
            // wrong answer from readPath stops the walk.
            if (metadata.Id != id || metadata.RootId != root) throw new InvalidDataException("The candidate's recorded location is inconsistent.");
            var name = AnalysisNames.DisplayName(metadata, 256);
            // Keeps the path within about 800 characters, counting one separator per name; with
            // names of 300 each, the third one overflows and the result is "…/b/a".
            if (characters + name.Length > 800) { segments.Push("…"); known = string.Join('/', segments); break; }
            segments.Push(name); characters += name.Length + 1;
            // A ParentId of 0 marks the top of the chain, which ends the walk with a complete
            // path.
            if (metadata.ParentId == 0) { known = string.Join('/', segments); break; }
            id = metadata.ParentId;
        }
        return known ?? throw new InvalidDataException("The candidate's recorded path exceeds the depth limit.");
    }

    /// <summary>
    /// Pairs a root id with its display label for the location list in ChooseAsync.
    /// </summary>
    private sealed record Location(string Id, string Label)
    {
        /// <summary>
        /// Returns the label, so any default text rendering of an item shows the label rather than
        /// the record's generated member listing.
        /// </summary>
        public override string ToString() => Label;
    }

    private static TextBlock Text(string value) => new() { Text = value, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Shows a single value when the label and locator are equal; otherwise it shows both, with the
    /// label capped at 120 and the locator at 240 characters.
    /// </summary>
    internal static string LocationLabel(RootBinding root) =>
        root.Label == root.DisplayLocator ? AnalysisNames.Display(root.Label, 240) :
        $"{AnalysisNames.Display(root.Label, 120)} · {AnalysisNames.Display(root.DisplayLocator, 240, ends: true)}";
}
