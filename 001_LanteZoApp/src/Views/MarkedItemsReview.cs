/*
 * Shows the listing's marked entries in a dialog, one page of up to PageSize at a time, each with
 * a label, a details text and whether the file list currently hides it. Pages are walked with
 * cursors: _cursors holds, for each page, the store index after which that page's marks are
 * copied. Previous reuses a saved cursor, and Next appends the last index shown. LoadPage builds a
 * page from the shared EntryStore and listing. OnListingChanged restarts paging when mark
 * membership changes, refreshes on reload, and retires the view for good once the listing is
 * disposed or its store is replaced.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;

namespace LanteZo.App.Views;

/// <summary>
/// Paged view of the <i>marks</i> (store indices, never the focus or the row range).
/// </summary>
internal sealed partial class MarkedItemsReview : Grid, IDisposable
{
    internal const int PageSize = 64;

    private readonly TabViewModel _tab;
    private readonly ListingModel _listing;
    private readonly EntryStore _store;
    private readonly TextBlock _summary;
    private readonly ListBox _items;
    private readonly TextBox _details;
    /// <summary>
    /// Entry p is the cursor passed to CopyMarkedStoreIndices for page p; OnListingChanged resets
    /// it to a single -1 so page 0 starts before every store index.
    /// </summary>
    private readonly List<int> _cursors;
    private readonly int[] _indices;
    private int _page;
    /// <summary>
    /// Last store index shown on the current page, or the page's own cursor when the page is empty;
    /// OnNextClick saves it as the next page's cursor.
    /// </summary>
    private int _lastIndex;
    /// <summary>
    /// Once set it is never cleared, so LoadPage, OnListingChanged and Next return early and only
    /// the retirement message remains.
    /// </summary>
    private bool _retired;

    internal Control InitialFocus => _items;
    internal IReadOnlyList<ReviewItem> CurrentItems { get; private set; } = Array.Empty<ReviewItem>();
    internal string Summary => _summary.Text ?? string.Empty;

    internal static async Task ShowAsync(TabViewModel tab, IDialogService dialogs)
    {
        if (tab.Listing.IsDisposed)
        {
            return;
        }

        // The using declaration runs Dispose after the awaited dialog closes, detaching
        // OnListingChanged from the listing.
        using var review = new MarkedItemsReview(tab);
        var dialog = dialogs.ShowCustomAsync(
            "Review marked items",
            review,
            new DialogButton("Close", true, IsDefault: true),
            review.InitialFocus);
        // Queued at Background priority so it runs after the dialog is shown; the top-level check
        // skips the announcement if the review never got attached.
        Dispatcher.UIThread.Post(() =>
        {
            if (TopLevel.GetTopLevel(review) is not null)
            {
                LiveRegions.Repeat(review._summary);
            }
        }, DispatcherPriority.Background);
        await dialog;
    }

    private void OnListingChanged(object? sender, ListingChange change)
    {
        if (_retired)
        {
            return;
        }

        // Once the store is replaced, the saved store indices and cursors no longer refer to the
        // same entries, so paging cannot continue.
        if (_listing.IsDisposed || !ReferenceEquals(_listing.Store, _store))
        {
            _retired = true;
            CurrentItems = Array.Empty<ReviewItem>();
            _items.ItemsSource = null;
            _details.Text = string.Empty;
            _previous.IsEnabled = _next.IsEnabled = false;
            _summary.Text = "The listing changed. Close and reopen Review marked items to review its current selection.";
            return;
        }

        if ((change & ListingChange.SelectionMembership) != 0)
        {
            _page = 0;
            _cursors.Clear();
            _cursors.Add(-1);
            LoadPage("Selection changed; review restarted at the first page. ");
        }
        else if ((change & ListingChange.Reloaded) != 0)
        {
            // A reload keeps the current page and cursor and only re-reads the entries.
            LoadPage(string.Empty);
        }
    }

    private void LoadPage(string prefix = "")
    {
        if (_retired || _listing.IsDisposed)
        {
            return;
        }

        // Copies the marks that follow this page's cursor; available may exceed PageSize, and that
        // is how Next learns a further page exists.
        int available = _listing.CopyMarkedStoreIndices(_cursors[_page], _indices);
        int count = Math.Min(PageSize, available);
        var items = new ReviewItem[count];
        bool protectedRoot = FileListControl.IsInCloudRoot(_tab);
        for (int i = 0; i < count; i++)
        {
            int index = _indices[i];
            EntryData data = _store[index];
            // A negative visible index means the file list does not currently show this entry.
            bool hidden = _listing.GetVisibleIndex(index) < 0;
            string name = FileListControl.ItemName(data);
            string kind = FileListControl.ItemKind(data);
            string label = name + ", " + kind + (hidden ? ", hidden in file list" : "");
            string location = FileListControl.ItemLocation(_tab, data);
            // Only entries tagged as ResultTag carry their location in the label as well as in the
            // details.
            if (data.Tag is ResultTag)
            {
                label += ", location: " + location;
            }
            string details = label + FileListControl.ItemWarnings(data, _tab.Location, protectedRoot)
                + Environment.NewLine + "Location: " + location;
            if (data.Size >= 0 && !data.IsContainer)
            {
                details += Environment.NewLine + "Size: " + Formatters.SizeWithUnit(data.Size);
            }
            if (data.Modified > 0)
            {
                details += Environment.NewLine + "Modified: " + Formatters.Date(data, false);
            }
            items[i] = new ReviewItem(index, name, label, details, hidden);
        }

        // Keeps the previous selection position within the new page: index 10 on a 5-item page
        // becomes 4, and -1 becomes 0.
        int selected = Math.Clamp(_items.SelectedIndex, 0, Math.Max(0, count - 1));
        CurrentItems = items;
        _items.ItemsSource = items;
        _items.SelectedIndex = count > 0 ? selected : -1;
        _lastIndex = count > 0 ? _indices[count - 1] : _cursors[_page];
        _previous.IsEnabled = _page > 0;
        _next.IsEnabled = available > PageSize;

        var stats = _listing.GetMarkStats();
        // The range is computed from the page number, so page index 1 with 64 items reads 65–128.
        _summary.Text = prefix + (count == 0
            ? "No marked items. Commands use the focused item; it is not marked."
            : $"Marked items {_page * PageSize + 1:N0}–{_page * PageSize + count:N0} of {stats.Count:N0}. "
            + $"{stats.HiddenByFilter:N0} marks are hidden in the file list.");
    }

    public void Dispose() => _listing.Changed -= OnListingChanged;
    private void OnItemSelectionChanged(object? sender, SelectionChangedEventArgs e) => _details.Text = (_items.SelectedItem as ReviewItem)?.Details ?? string.Empty;
    private void OnPreviousClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { if (_page > 0) { _page--; LoadPage(); } }

    private void OnNextClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_retired || !_next.IsEnabled)
        {
            return;
        }

        // A cursor is appended only when moving past the furthest page visited so far; revisited
        // pages reuse their stored cursor.
        if (_cursors.Count == _page + 1)
        {
            _cursors.Add(_lastIndex);
        }

        _page++;
        LoadPage();
    }

    internal sealed record ReviewItem(int StoreIndex, string Name, string Label, string Details, bool Hidden);
}
