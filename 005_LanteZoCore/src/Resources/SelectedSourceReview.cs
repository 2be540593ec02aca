using System.Linq;

namespace LanteZo.Core.Resources;

/// <summary>Current review proof for arbitrary selected sources. Names alone are not
/// sufficient: hidden/supplementary/EFS rows can share a displayed name. Every selected
/// item's full provider identity must still be present in the current provider
/// enumeration of its parent.</summary>
public static partial class SelectedSourceReview
{
    private sealed partial class MatchSink : IEnumerationSink
    {
        private ResourceProvider _provider;
        private Location _parent;
        private Dictionary<ItemRef, ItemRef> _expected;
        private readonly HashSet<ItemRef> _found;

        public MatchSink(ResourceProvider provider, Location parent, Dictionary<ItemRef, ItemRef> expected)
        {
            _provider = provider;
            _parent = parent;
            _expected = expected;
            _found = [];
        }

        public int Found => _found.Count;
        public bool Issue { get; private set; }
        /// <summary>
        /// Review needs the complete level; a capped sample could omit a still-present item.
        /// </summary>
        public bool Whole => true;
        /// <summary>
        /// Any issue fails the review, including left-out names through the default.
        /// </summary>
        public void ReportIssue(string message) => Issue = true;
    }

    /// <summary>
    /// An empty selection yields true.
    /// </summary>
    public static bool Matches(ResourceProvider provider,
        IReadOnlyList<ItemRef> items, CancellationToken ct)
    {
        // Each parent is enumerated once for all of its selected items.
        foreach (var parent in items.GroupBy(item => item.Parent))
        {
            ct.ThrowIfCancellationRequested();
            var groupItems = parent.ToArray();
            var expected = groupItems.Distinct()
                .ToDictionary(item => item, item => item);
            // A repeated selection fails here instead of being matched once.
            if (expected.Count != groupItems.Length) return false;

            var sink = new MatchSink(provider, parent.Key, expected);
            provider.EnumerateAsync(parent.Key, sink, ct).GetAwaiter().GetResult();
            // A parent passes only when every distinct expected item was found and no issue was
            // reported.
            if (sink.Issue || sink.Found != expected.Count) return false;
        }

        return true;
    }
}
