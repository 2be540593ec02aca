/*
 * Shows a cancel-only review dialog when any item in a captured selection cannot use NTFS
 * compression or EFS protection, and reports whether it did. ShowIfRejectedAsync checks every
 * source with StoragePaths.SourceProblem, builds one Row per item along with its container chain,
 * and measures the rows' serialized JSON through MetadataBound to enforce a 2 MiB cap before any
 * control is created. A search box refilters the captured rows into a read-only text box on each
 * change. StorageChangeChoice bundles reviewed roots, an approval and a queue mode, and disposing
 * it disposes the roots.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using LanteZo.App.ViewModels;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;

namespace LanteZo.App.Views;

internal static class StorageRejectedSelectionDialog
{
    /// <summary>
    /// One item's captured review data; Paths holds the container paths walked outward from the
    /// parent and is used only for searching.
    /// </summary>
    private sealed record Row(
        string Name,
        string DisplayLocation,
        string Locator,
        string[] Paths,
        string Provider,
        bool Hidden,
        string Reason);

    /// <summary>
    /// Discards every byte and only counts it, throwing once the total would pass 2097152 bytes (2
    /// MiB), so serializing into it measures JSON size without buffering the output.
    /// </summary>
    private sealed class MetadataBound : System.IO.Stream
    {
        private long _bytes;

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // Comparing against the remaining headroom instead of adding first keeps the sum from
            // overflowing; with 2097000 counted, a 200-byte write throws because 200 > 152.
            if (buffer.Length > 2097152L - _bytes)
                throw TooLarge();
            _bytes += buffer.Length;
        }

        /// <summary>
        /// Array writes go through the span overload, so both write paths share one bound.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
            => Write(buffer.AsSpan(offset, count));
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _bytes;
        public override long Position { get => _bytes; set => throw new NotSupportedException(); }
        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, System.IO.SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    internal static async Task<bool> ShowIfRejectedAsync(
        IDialogService dialogs,
        IReadOnlyList<Core.Resources.ItemRef> sources,
        IReadOnlyList<bool> hidden,
        bool efs = false)
    {
        // Requires 1 to 64 items and exactly one hidden flag per item.
        if (sources.Count is < 1 or > 64 || sources.Count != hidden.Count)
            throw new ArgumentException("The captured selection is invalid.");
        var feature = efs ? "EFS protection" : "NTFS compression";
        var problems = sources.Select(item => StoragePaths.SourceProblem(item, feature)).ToArray();
        // No dialog is shown when every item is eligible; false tells the caller nothing was
        // rejected.
        if (problems.All(problem => problem is null))
            return false;
        var rows = ImmutableArray.CreateBuilder<Row>(sources.Count);
        long bytes = 0;
        for (var index = 0; index < sources.Count; index++)
        {
            var item = sources[index];
            // A rough running count of characters across all items, so a huge selection fails
            // before the JSON pass.
            bytes += item.Name.Length;
            int depth = 0;
            var ancestors = new List<string>();
            for (var node = item.Parent; node is not null; node = node.Container)
            {
                bytes += (long)node.Path.Length + node.Scheme.Length + (node.Session?.Length ?? 0);
                // Caps each item's container chain at 32 levels and the running total at the same
                // 2 MiB figure.
                if (++depth > 32 || bytes > 2097152L)
                    throw TooLarge();
                ancestors.Add(node.Path);
            }
            // Filesystem parents join with a single backslash after trimming trailing ones, so
            // "C:\Data\" plus "a.txt" gives "C:\Data\a.txt"; other parents use their string form
            // and a slash.
            var location = item.Parent.IsFileSystem
                ? item.Parent.Path.TrimEnd('\\') + "\\" + item.Name
                : item.Parent + "/" + item.Name;
            // An item without a problem of its own gets a fixed reason, since one ineligible item
            // rejects the whole selection.
            rows.Add(new Row(
                item.Name,
                location,
                item.Parent.Serialize(),
                ancestors.ToArray(),
                item.Parent.IsFileSystem ? "Local filesystem" : item.Parent.Scheme,
                hidden[index],
                problems[index]?.Message ?? "Not inspected because another selected item is ineligible. Nothing in this selection can be submitted."));
        }
        var captured = rows.MoveToImmutable();
        // Serializing the finished rows enforces the bound on the real JSON size; TooLarge
        // surfaces as ArgumentException before any UI is built.
        using (var estimator = new MetadataBound())
            JsonSerializer.Serialize(estimator, captured);

        var search = new TextBox { Watermark = "Find a selected name or original location" };
        var items = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxHeight = 180
        };
        Avalonia.Automation.AutomationProperties.SetName(search, "Search selected items by name or original location");
        Avalonia.Automation.AutomationProperties.SetName(items, "Selected items and original locations, select text to copy");
        void filterRows()
        {
            var filter = search.Text ?? string.Empty;
            // An empty filter matches every row because Contains with an empty string is true.
            var matching = captured.Where(row => row.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                || row.DisplayLocation.Contains(filter, StringComparison.OrdinalIgnoreCase)
                || row.Paths.Any(path => path.Contains(filter, StringComparison.OrdinalIgnoreCase)));
            // Name, location, provider and reason are JSON-encoded, so quotes, newlines and
            // control characters appear escaped; the locator is shown as serialized.
            items.Text = string.Join("\n\n", matching.Select(row =>
                $"Name: {JsonSerializer.Serialize(row.Name)}\nOriginal location: {JsonSerializer.Serialize(row.DisplayLocation)}\nCaptured locator: {row.Locator}\nProvider: {JsonSerializer.Serialize(row.Provider)}\nHidden mark: {(row.Hidden ? "Yes" : "No")}\n{(efs ? "EFS" : "Compression")}: Not inspected\nEligibility: {JsonSerializer.Serialize(row.Reason)}"));
            if (items.Text.Length == 0)
                items.Text = "No selected items match this search.";
        }
        search.TextChanged += (_, _) => filterRows();
        // Fills the list once before the dialog opens.
        filterRows();
        var details = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                search,
                items
            }
        };
        var disclosure = new Expander
        {
            Header = $"Selected items ({captured.Length})",
            IsExpanded = true,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            Content = details
        };
        Avalonia.Automation.AutomationProperties.SetName(disclosure, $"All {captured.Length} selected items, including hidden marks");
        var content = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = $"{captured.Length} selected items. Includes {captured.Count(row => row.Hidden)} marked items hidden by the filter.",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                },
                new TextBlock
                {
                    Text = $"Some selected items cannot use {feature}. Cancel and change the selection. The original locations below are captured; no selected item was inspected or changed.",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                },
                disclosure
            }
        };
        // Cancel is the only button, so awaiting here just waits for dismissal; the method returns
        // true however the dialog closes.
        await dialogs.ShowCustomAsync(
            $"{feature}…",
            content,
            [
                new DialogButton("Cancel", "cancel", IsDefault: true, IsCancel: true)
            ],
            search,
            null,
            null,
            true,
            null,
            new DialogBehavior
            {
                KeepOperationsUsable = true,
                SizeKey = "storage.rejected-selection"
            });
        return true;
    }

    /// <summary>
    /// Shared by both size checks so callers see one message.
    /// </summary>
    private static ArgumentException TooLarge()
        => new("The complete selection review exceeds its 2 MiB metadata bound. Select fewer items.");
}

/// <summary>
/// Owns Roots: disposing the choice disposes them, so whoever holds the choice should dispose it
/// once.
/// </summary>
internal sealed record StorageChangeChoice(
    ReviewedStorageRoots Roots,
    StorageReviewApproval Approval,
    QueueMode Mode) : IDisposable
{
    public void Dispose() => Roots.Dispose();
}
