/*
 * Lets the user review a bulk rename preview before it is applied. SetRows wraps each
 * RenamePreview in a Row that carries its position, old path and derived new path, then counts
 * problems and changes and refreshes the labels. UpdateView rebuilds ShownRows from the filter and
 * search text, keeps the previous selection when it is still shown, and hands off to
 * UpdateSelectionPresentation. That method refreshes the details box, the position text, the
 * Previous and Next buttons and their help text. On macOS the position text is announced once
 * through a live region after a short delay.
 */
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.Core.Operations;

namespace LanteZo.App.Views;

internal sealed partial class BulkRenameReview : StackPanel
{
    private readonly ComboBox _filter;
    private readonly TextBox _search;
    private readonly ListBox _list;
    private readonly TextBox _details;
    private readonly TextBlock _position;
    private readonly WrapPanel _tools;
    private readonly StackPanel _mappingNavigation;
    /// <summary>
    /// Assigned only by SetRows; every filter, count and problem lookup reads from it.
    /// </summary>
    private IReadOnlyList<Row> _all;
    /// <summary>
    /// Bumped by each scheduling and on detach, so a pending announcement whose captured revision
    /// no longer matches does nothing.
    /// </summary>
    private int _initialSpeechRevision;
    /// <summary>
    /// Once set, no further announcement is scheduled for the lifetime of this control.
    /// </summary>
    private bool _initialMappingSpoken;

    internal BulkRenameReview()
    {
        Spacing = 5;
        // The three entries line up with the filter indexes used in UpdateView: 0 all, 1 problems,
        // 2 changed; SetRows replaces the zero counts.
        _filter = new() { MinWidth = 145, ItemsSource = new[] { "All (0)", "Problems (0)", "Changed (0)" }, SelectedIndex = 0 };
        AutomationProperties.SetName(_filter, "Preview filter");
        _search = new() { Width = 190, Watermark = "Search names or paths" };
        AutomationProperties.SetName(_search, "Search rename preview");
        _problems = new() { Content = "Problems (0)", IsEnabled = false }; AutomationProperties.SetName(_problems, "Show blocking rename problems");
        _nextProblem = new() { Content = "Next problem", IsEnabled = false };
        _tools = new() { Orientation = Orientation.Horizontal, ItemWidth = double.NaN };
        _tools.Children.Add(_filter); _tools.Children.Add(_search); _tools.Children.Add(_problems); _tools.Children.Add(_nextProblem);
        // A virtualizing panel realizes only visible rows, and each realized row is built by
        // Render.
        _list = new() { Height = 280, ItemsPanel = new FuncTemplate<Panel?>(() => new VirtualizingStackPanel()), ItemTemplate=new FuncDataTemplate<Row>((row,_)=>row==null?new TextBlock():Render(row)) };
        AutomationProperties.SetName(_list, "Preview of new names");
        AutomationProperties.SetHelpText(_list, "Every selected item is available here. Filter to problems or changed names, search paths, or use Previous and Next mapping to inspect every full path above.");
        _previousMapping = new() { Content = "Previous", IsEnabled = false };
        _nextMapping = new() { Content = "Next", IsEnabled = false };
        _position = new() { Text = "No mappings shown", VerticalAlignment = VerticalAlignment.Center, Margin = new(4,0,0,0), MaxWidth = 160, TextWrapping = Avalonia.Media.TextWrapping.NoWrap, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        AutomationProperties.SetName(_previousMapping, "Previous rename mapping");
        AutomationProperties.SetName(_nextMapping, "Next rename mapping");
        // Polite live setting lets screen readers announce position changes without interrupting;
        // attaching tries the first announcement, and detaching bumps the revision to cancel a
        // pending one.
        AutomationProperties.SetLiveSetting(_position, AutomationLiveSetting.Polite);
        _position.AttachedToVisualTree+=(_,_)=>ScheduleInitialMappingSpeech();
        _position.DetachedFromVisualTree+=(_,_)=>_initialSpeechRevision++;
        _mappingNavigation=new(){Orientation=Orientation.Horizontal,Spacing=6};
        _mappingNavigation.Children.Add(new StackPanel{Orientation=Orientation.Horizontal,Spacing=6,Children={_previousMapping,_nextMapping}});_mappingNavigation.Children.Add(_position);
        _details = new() { MinHeight=75, MaxHeight=160, IsReadOnly=true, AcceptsReturn=true, TextWrapping=Avalonia.Media.TextWrapping.Wrap };
        AutomationProperties.SetName(_details, "Full old and new paths of selected rename");
        Children.Add(_tools); Children.Add(_mappingNavigation); Children.Add(_details); Children.Add(_list);
        _filter.SelectionChanged += (_,_) => UpdateView();
        _search.TextChanged += (_,_) => UpdateView();
        _list.SelectionChanged += (_,_) => UpdateSelectionPresentation();
        _problems.Click += (_,_) => ShowProblems(); _nextProblem.Click += (_,_) => NextProblem();
        _previousMapping.Click += (_,_)=>StepMapping(-1); _nextMapping.Click += (_,_)=>StepMapping(1);
    }
    /// <summary>
    /// Moves the same navigation and details instances into a new panel, so their handlers keep
    /// working; the details box shrinks to 96 high there.
    /// </summary>
    internal StackPanel DetachNavigationForDialog(){Children.Remove(_mappingNavigation); Children.Remove(_details); _details.MaxHeight=96; var dialog=new StackPanel{Spacing=5}; dialog.Children.Add(_mappingNavigation); dialog.Children.Add(_details); return dialog;}
    internal IReadOnlyList<Row> AllRows => _all;
    internal IReadOnlyList<Row> ShownRows { get; private set; } = Array.Empty<Row>();
    internal int ProblemCount { get; private set; }
    internal int ChangedCount { get; private set; }
    internal void SetRows(IReadOnlyList<RenamePreview> rows)
    {
        // Selection and filter are saved first so the new rows can reopen on the same row and
        // filter.
        int selected = (_list.SelectedItem as Row)?.Index ?? -1;
        int filter = _filter.SelectedIndex;
        _all = rows.Select((row,index) => new Row(index,row)).ToArray();
        ProblemCount = _all.Count(r => r.Plan.Problem != null);
        ChangedCount = _all.Count(r => r.ProposedChange);
        // Replacing the item source can drop the selection, so the saved filter index is written
        // back on the next line.
        _filter.ItemsSource = new[]{$"All ({_all.Count:N0})",$"Problems ({ProblemCount:N0})",$"Changed ({ChangedCount:N0})"};
        _filter.SelectedIndex=filter;
        _problems.Content = $"Problems ({ProblemCount:N0})";
        // Both problem buttons are enabled only when at least one row has a problem.
        _problems.IsEnabled = _nextProblem.IsEnabled = ProblemCount > 0;
        UpdateView(selected);
    }
    private void ShowProblems()
    {
        // Clearing the search first keeps the query from hiding the problem row; each assignment
        // can rerun UpdateView through the handlers.
        _search.Text = string.Empty; _filter.SelectedIndex=1;
        Select(_all.FirstOrDefault(r=>r.Plan.Problem!=null));
    }
    private void NextProblem()
    {
        if(ProblemCount==0)return; int selected=(_list.SelectedItem as Row)?.Index??-1;
        // Wraps to the first problem when none follows the selection, e.g. problems at 2 and 7
        // with 7 selected gives 2; First cannot throw because ProblemCount was checked above.
        var next=_all.FirstOrDefault(r=>r.Index>selected&&r.Plan.Problem!=null)??_all.First(r=>r.Plan.Problem!=null);
        _search.Text=string.Empty;_filter.SelectedIndex=1;Select(next);
    }
    private void Select(Row? row)
    {
        // A null row, meaning no problem was found, leaves selection and focus unchanged.
        if(row==null)return; _list.SelectedItem=row;_list.ScrollIntoView(row);_list.Focus();
    }
    private void StepMapping(int direction)
    {
        // Steps within the shown rows only; with nothing selected the index is -1, so Next picks
        // row 0 and Previous does nothing.
        int destination=SelectedShownIndex()+direction;
        if(destination<0||destination>=ShownRows.Count)return;
        _list.SelectedItem=ShownRows[destination];_list.ScrollIntoView(ShownRows[destination]);
    }
    private int SelectedShownIndex()
    {
        // Compares by reference, so only Row instances from the current ShownRows match.
        for(int index=0;index<ShownRows.Count;index++)if(ReferenceEquals(ShownRows[index],_list.SelectedItem))return index;
        return -1;
    }
    private void UpdateSelectionPresentation()
    {
        int index=SelectedShownIndex();
        Row? row=index>=0?ShownRows[index]:null;
        _details.Text=row?.Detail??string.Empty;
        // For the 3rd of 12 shown rows this reads "3 of 12 shown · From: … · To: …", with newlines
        // flattened to fit one line.
        _position.Text=row==null?"No rename mappings match the current preview filter.":$"{index+1:N0} of {ShownRows.Count:N0} shown · "+row.Detail.Replace("\n"," · ",StringComparison.Ordinal);
        // Name and tooltip repeat the text, because the visible text is trimmed at 160 wide.
        AutomationProperties.SetName(_position,_position.Text);
        ToolTip.SetTip(_position,_position.Text);
        _previousMapping.IsEnabled=index>0;_nextMapping.IsEnabled=index>=0&&index<ShownRows.Count-1;
        AutomationProperties.SetHelpText(_previousMapping,index>0?"Previous mapping: "+ShownRows[index-1].Detail:"No previous mapping.");
        AutomationProperties.SetHelpText(_nextMapping,index>=0&&index<ShownRows.Count-1?"Next mapping: "+ShownRows[index+1].Detail:"No next mapping.");
        // An announcement is attempted only when a row is actually selected.
        if(row!=null)ScheduleInitialMappingSpeech();
    }
    private void ScheduleInitialMappingSpeech()
    {
        // Gives up unless on macOS inside a Window whose automation peer is a root provider with a
        // platform implementation that is not the headless one.
        if(_initialMappingSpoken||ShownRows.Count==0||!OperatingSystem.IsMacOS()
            || TopLevel.GetTopLevel(_position) is not Window window
            || ControlAutomationPeer.CreatePeerForElement(window) is not Avalonia.Automation.Provider.IRootProvider root
            || root.PlatformImpl is not { } platform
            || platform.GetType().Assembly.GetName().Name=="Avalonia.Headless")return;
        // Captures this revision, so a later scheduling or a detach makes this callback a no-op.
        int revision = ++_initialSpeechRevision;
        Avalonia.Threading.DispatcherTimer.RunOnce(()=>{
            // Rechecked after the 350 ms delay because the control may have been hidden, disabled
            // or moved out of its window meanwhile.
            if(revision!=_initialSpeechRevision||_initialMappingSpoken||!_position.IsEffectivelyVisible||!_position.IsEffectivelyEnabled||TopLevel.GetTopLevel(_position) is not Window)return;
            LiveRegions.Repeat(_position);_initialMappingSpoken=true;
        },TimeSpan.FromMilliseconds(350));
    }
    private void UpdateView(int selected = -1)
    {
        string query = (_search.Text ?? string.Empty).Trim();
        // The trimmed query is capped at 256 characters before matching.
        if (query.Length > 256) query = query[..256];
        int filter = _filter.SelectedIndex;
        // A row must pass the filter, and a non-empty query must occur case-insensitively in the
        // old path, the new path or the problem text.
        ShownRows = _all.Where(row => (filter switch { 1 => row.Plan.Problem != null, 2 => row.ProposedChange, _ => true })
            && (query.Length==0 || row.OldPath.Contains(query, StringComparison.OrdinalIgnoreCase) || row.NewPath.Contains(query, StringComparison.OrdinalIgnoreCase) || (row.Plan.Problem?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))).ToArray();
        _list.ItemsSource = ShownRows;
        // The previously selected Index is kept if still shown, otherwise the first shown row is
        // used; with no rows the selection is null.
        _list.SelectedItem = ShownRows.FirstOrDefault(row => row.Index == selected) ?? ShownRows.FirstOrDefault();
        UpdateSelectionPresentation();
    }
    private static Control Render(Row row)
    {
        var panel=new StackPanel{Spacing=2};
        panel.Children.Add(new TextBlock{Text=row.Label,TextTrimming=Avalonia.Media.TextTrimming.CharacterEllipsis});
        // A problem adds a second line styled with the error class.
        if(row.Plan.Problem is {} problem)panel.Children.Add(new TextBlock{Text="⚠ "+Formatters.SafeName(problem),Classes={"error"},TextTrimming=Avalonia.Media.TextTrimming.CharacterEllipsis});
        AutomationProperties.SetName(panel,row.Detail);ToolTip.SetTip(panel,row.Detail);return panel;
    }
    internal sealed class Row
    {
        /// <summary>
        /// NewPath puts the new name in the old path's directory, e.g. "/a/b.txt" renamed to
        /// "c.txt" gives "/a/c.txt"; a null directory leaves the bare new name.
        /// </summary>
        public Row(int index,RenamePreview plan){Index=index;Plan=plan;OldPath=plan.Item.FileSystemPath??plan.OldName;var parent=Path.GetDirectoryName(OldPath);NewPath=parent==null?plan.NewName:parent+Path.DirectorySeparatorChar+plan.NewName;}
        /// <summary>
        /// Ordinal comparison counts a case-only rename as a change.
        /// </summary>
        public int Index{get;} public RenamePreview Plan{get;} public bool ProposedChange=>!string.Equals(Plan.OldName,Plan.NewName,StringComparison.Ordinal);
        public string OldPath{get;} public string NewPath{get;}
        /// <summary>
        /// One-based number with culture group separators, e.g. Index 1204 shows as "1,205." in
        /// English cultures.
        /// </summary>
        public string Label=>$"{Index+1:N0}. {Formatters.SafeName(Plan.OldName)}  →  {Formatters.SafeName(Plan.NewName)}";
        /// <summary>
        /// Multi-line text shared by the details box, tooltips and accessible names; the Problem
        /// line appears only when there is a problem.
        /// </summary>
        public string Detail=>"From: "+Formatters.SafeName(OldPath)+"\nTo: "+Formatters.SafeName(NewPath)+(Plan.Problem is {} problem ? "\nProblem: "+Formatters.SafeName(problem) : "");
    }
}
