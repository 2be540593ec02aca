namespace LanteZo.Core.Resources;

public static partial class SelectedSourceReview
{
    private sealed partial class MatchSink
    {
        /// <summary>
        /// An entry counts as found only when its reference equals an expected item and every identity
        /// the provider gives it still equals the selected one.
        /// </summary>
        public void AddBatch(ReadOnlySpan<EntryData> entries)
        {
            foreach (var entry in entries)
            {
                var current = _provider.GetItemRef(_parent, entry);
                if (_expected.TryGetValue(current, out var selected) && SameSource(selected, current))
                    _found.Add(selected);
            }
        }

        private static bool SameSource(ItemRef selected, ItemRef current) =>
            selected.ProviderSourceIdentity == current.ProviderSourceIdentity
            && selected.ArchiveSourceIdentity == current.ArchiveSourceIdentity
            && selected.ArchiveRevision == current.ArchiveRevision
            && selected.RecoverySourceIdentity == current.RecoverySourceIdentity;
    }
}
