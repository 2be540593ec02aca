using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using LanteZo.App.ViewModels;

namespace LanteZo.App.Views;

internal sealed partial class MarkedItemsReview
{
    private readonly Button _previous;
    private readonly Button _next;

    /// <summary>
    /// Builds the review of a tab's marks: the summary, one page of marked items, the paging
    /// buttons and the details of the selected item. It follows the listing until disposed.
    /// </summary>
    internal MarkedItemsReview(TabViewModel tab)
    {
        _tab = tab;
        _listing = tab.Listing;
        _store = _listing.Store;
        // One more than a page, so a full page can tell whether another follows.
        _indices = new int[PageSize + 1];
        _cursors = [-1];
        _summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetLiveSetting(_summary, AutomationLiveSetting.Polite);
        _items = new ListBox
        {
            MinHeight = 120,
            MaxHeight = 320,
            ItemTemplate = new FuncDataTemplate<ReviewItem>((item, _) => new TextBlock
            {
                Text = item?.Label,
                TextWrapping = TextWrapping.Wrap,
                Opacity = item?.Hidden == true ? 0.75 : 1,
            }),
        };
        AutomationProperties.SetName(_items, "Marked items");
        _details = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, MinHeight = 64 };
        AutomationProperties.SetName(_details, "Details of the selected marked item");
        _previous = new Button { Content = "Previous page", IsEnabled = false };
        _next = new Button { Content = "Next page", IsEnabled = false };
        RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto");
        RowSpacing = 8;
        MinWidth = 420;
        Children.Add(_summary);
        Grid.SetRow(_items, 1);
        Children.Add(_items);
        var paging = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _previous, _next } };
        Grid.SetRow(paging, 2);
        Children.Add(paging);
        Grid.SetRow(_details, 3);
        Children.Add(_details);
        _items.SelectionChanged += OnItemSelectionChanged;
        _previous.Click += OnPreviousClick;
        _next.Click += OnNextClick;
        _listing.Changed += OnListingChanged;
        LoadPage();
    }
}
