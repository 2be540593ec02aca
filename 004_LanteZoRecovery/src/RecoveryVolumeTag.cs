/*
 * Turns recovered volume facts into display text: a record tagged with a file system name and
 * details offers labelled value pairs, and a facts class builds one joined summary string. Both
 * report where the volume was found (backup table, search, or partition table with or without a
 * damaged first sector), its size, an optional label, and a count of files or deleted items,
 * pluralised by that count. Without facts, the record reports only that the file system was not
 * recognised.
 */
namespace LanteZo.Recovery;

using LanteZo.Core.Resources;

public sealed record RecoveryVolumeTag(string FileSystem, string Details) : IDisplayDetails
{
    public string? SourceToken { get; init; }
    public string? SourceIdentity { get; init; }
    public string KindText => FileSystem;
    public string DetailsText => Details;
    /// <summary>The origin and where it lies.</summary>
    public RecoveryVolumeFacts? Facts { get; init; }
    public RecoveryInside Inside { get; init; }

    /// <summary>The volume's facts as labelled values, in the order its evidence shows them.</summary>
    public List<(string Label, string Value)> AndValues
    {
        get
        {
            // With no facts, only two pairs are returned, and FileSystem is replaced by "not
            // recognised".
            if (Facts is not { } facts) return [("File system", "not recognised"), ("Details", Details)];
            var values = new List<(string Label, string Value)>
            {
                ("File system", FileSystem),
                ("Position", $"0x{facts.Offset:X}-0x{facts.Offset + facts.Length - 1:X}"),
                ("Size", RecoveryItem.Bytes(facts.Length)),
            };
            if (facts.Label is not null) values.Add(("Label", facts.Label));
            // The default arm covers every origin other than BackupTable and Search.
            values.Add(("Found", facts.Origin switch
            {
                VolumeOrigin.BackupTable => "only in the backup partition table",
                VolumeOrigin.Search => "by searching, at " + PartitionSearch.Place(facts.Offset, null),
                _ => facts.DamagedStart ? "in the partition table; first sector damaged" : "in the partition table",
            }));
            // N0 groups digits in the current culture, e.g. 1,234 deleted items; a count of 1
            // gives "1 file" and 0 gives "0 files".
            values.Add(("Holds", facts.Count.ToString("N0") + (facts.WholeFileSystem ? " file" : " deleted item") + (facts.Count == 1 ? "" : "s")));
            return values;
        }
    }
}
    public sealed class RecoveryVolumeFacts
    {
        private readonly VolumeOrigin _origin;
        private readonly long _offset;
        private readonly long _length;
        private readonly bool _damagedStart;
        private readonly bool _wholeFileSystem;
        private readonly int _count;
        internal RecoveryVolumeFacts(
            VolumeOrigin origin, long offset, bool damagedStart,
            string? label, long length, int count, bool wholeFileSystem)
        {
            _origin = origin;
            _offset = offset;
            _damagedStart = damagedStart;
            // Blank or whitespace-only labels become null, so both outputs leave them out; other
            // labels are trimmed.
            Label = string.IsNullOrWhiteSpace ( label ) ? null : label.Trim ();
            _length = length;
            _count = count;
            _wholeFileSystem = wholeFileSystem;
        }
        /// <summary>Volume label</summary>
        public string? Label { get; }
        public long Offset => _offset;
        public long Length => _length;
        public VolumeOrigin Origin => _origin;
        public bool DamagedStart => _damagedStart;
        public int Count => _count;
        public bool WholeFileSystem => _wholeFileSystem;
        public string Describe(
            IFormatProvider? numbers, string separator,
            Func<string, string> label)
        {
            // The label callback is required even when Label is null.
            ArgumentNullException.ThrowIfNull(label );
            // Origin is null for a partition-table volume with an intact first sector, so it drops
            // out of the joined result.
            var origin = _origin switch
            {
                VolumeOrigin.BackupTable => "Listed only in the backup partition table",
                VolumeOrigin.Search =>
                    "Lost partition at " + PartitionSearch.Place (_offset, numbers),
                _ => _damagedStart ? "First sector damaged" : null
            };
            // Unlike AndValues, the count is formatted with the given provider and without N0
            // grouping.
            var items = _count.ToString(numbers) +
                        ( _wholeFileSystem ? " file" : " deleted item" ) +
                        ( _count == 1 ? "" : "s" );
            // Null parts are filtered before joining, so absent origin or label leave no empty
            // segment or doubled separator.
            return string.Join(
                separator,
                new string? [ ]
                {
                    origin, Label is null ? null : label ( Label ),
                    RecoveryItem.Bytes(_length, numbers), items
                }.Where(part => part != null ) );
        }
    }
