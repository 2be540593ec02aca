/*
 * Reads a finished grouping artifact. BuildAsync builds a State from a charge index and wraps it,
 * and the public Read methods then page through group summaries, member rows and charges. Each
 * read goes through ReadAsync, which holds an explorer admission and runs the delegate against the
 * owned State. Every page checks its index range against recorded counts and stops early once the
 * 256 KiB page budget in Fits is spent. Records are tagged binary blobs laid out by the Encode and
 * Decode pairs, and decoding rejects unknown tags, undefined enum bytes, trailing bytes or
 * inconsistent counts with InvalidDataException.
 */
using System.Collections.Immutable;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

/// <summary>Bounded reader over a validated captured grouping artifact.</summary>
public sealed partial class AnalysisDatasetGrouping : IAsyncDisposable
{
   private readonly AnalysisOwnedDatasetIo<State> _owned;
   private readonly DeviceIoScheduler _io;
   private readonly AnalysisIoDevices _device;
   /// <summary>
   /// Bit 63 and bit 62 of a 64-bit value; the two masks do not overlap.
   /// </summary>
   private const ulong GeometryBucket = 1UL << 63;
   private const ulong GeometryReference = 1UL << 62;
   /// <summary>
   /// No byte-order mark, and it throws on invalid bytes, so malformed UTF-8 in a record becomes a
   /// DecoderFallbackException that Decode turns into InvalidDataException.
   /// </summary>
   private static readonly UTF8Encoding Utf8 = new(false, true);

   public AnalysisDatasetDescriptor Descriptor { get; }
   public AnalysisMetric Metric { get; }
   public AnalysisFilterSummary? Filter { get; }
   public AnalysisGroupingDimension Dimension { get; }
   public AnalysisTotals Totals { get; }
   public AnalysisLogicalTotals LogicalTotals { get; }
   public ulong Count { get; }
   internal AnalysisReportBases MeasurementBases { get; }

   /// <summary>The Version 1 normalization and sort rules captured by the artifact.</summary>
   public int RuleVersion => 1;

   internal static async Task<AnalysisDatasetGrouping> BuildAsync(AnalysisObjectChargeIndex.State source,
      AnalysisDatasetDescriptor descriptor, AnalysisMetric metric, AnalysisTotals totals,
      AnalysisGroupingDimension dimension, DeviceIoScheduler io, AnalysisIoDevices device, CancellationToken cancellation)
   {
      // Without a working-set device the state is built inline; otherwise the build runs inside
      // io.RunArtifactAsync, which supplies the extra single-stream argument.
      State state = io.WorkingSetDevice == null
         ? await State.BuildAsync(source, descriptor, metric, totals, dimension, io, device, cancellation).ConfigureAwait(false)
         : await io.RunArtifactAsync(singleStream => State.BuildAsync(source, descriptor, metric, totals, dimension, io, device, cancellation, singleStream), cancellation).ConfigureAwait(false);
      // An unfiltered grouping has no filter summary.
      AnalysisFilterSummary? filter = source.Query is null || source.Query.IsUnfiltered ? null : source.Query.Summary;
      // The filter summary is taken from the source query, not from State, so it is passed
      // separately to the constructor.
      return new AnalysisDatasetGrouping(state, descriptor, io, device, filter);
   }

   /// <summary>
   /// Copies the header values out of the state once, so the properties can be read without going
   /// through the scheduler; Count is the number of stored summaries.
   /// </summary>
   private AnalysisDatasetGrouping(State state, AnalysisDatasetDescriptor descriptor, DeviceIoScheduler io,
      AnalysisIoDevices device, AnalysisFilterSummary? filter)
   { Descriptor = descriptor; Metric = state.Metric; Filter = filter; Dimension = state.Dimension; Totals = state.Totals;
     LogicalTotals = state.LogicalTotals; Count = state.Summaries.Count; MeasurementBases = state.MeasurementBases; _owned = new(state, io, device); _io = io; _device = device; }

   /// <summary>
   /// Admission may be null; when it is not, it is released in finally even if the read throws or
   /// is cancelled.
   /// </summary>
   private async Task<T> ReadAsync<T>(Func<State, CancellationToken, T> read, CancellationToken cancellation)
   { IDisposable? admission = AnalysisExplorerAdmission.Acquire(); try { return await _owned.RunAsync(read, cancellation).ConfigureAwait(false); } finally { admission?.Dispose(); } }
   /// <summary>Reads one normalized group summary by its canonical positive key.</summary>
   public Task<AnalysisDatasetGroup> ReadGroupAsync(string groupKey, CancellationToken cancellation = default)
      => ReadAsync((state, token) => state.Group(groupKey, token), cancellation);
   /// <summary>Reads a bounded page of exact normalized group summaries.</summary>
   public Task<AnalysisDatasetPage<AnalysisDatasetGroup>> ReadGroupsAsync(ulong offset = 0, int maximum = 128,
      CancellationToken cancellation = default, AnalysisTableSort sort = AnalysisTableSort.ActiveMetric, bool descending = true)
      => ReadAsync((state, token) =>
      { if (!Enum.IsDefined(sort)) throw new ArgumentOutOfRangeException(nameof(sort));
         // Offset may equal Count, which yields an empty page rather than an error.
         ValidatePage(offset, maximum, Count); ImmutableArray<AnalysisDatasetGroup>.Builder values = ImmutableArray.CreateBuilder<AnalysisDatasetGroup>();
         // Each sort order is stored in one index under a one-byte prefix equal to the sort value,
         // so the prefix range covers every group in that order.
         long producedBytes = 0; byte[] sortBytes = [(byte)sort]; AnalysisIndexRange range = state.Order.PrefixRange(sortBytes, token);
         // Each sort prefix must list every group exactly once; a mismatch means the order index
         // and summaries disagree.
         if (range.Count != Count) throw Invalid();
         // Fewer than maximum groups are returned when the budget runs out, so callers should
         // advance by the returned count, not by maximum.
         while (offset + (ulong)values.Count < Count && values.Count < maximum)
         { token.ThrowIfCancellationRequested(); AnalysisSortEntry ordered = state.Order.Read(OrderedPosition(state.Order, sortBytes, range, offset + (ulong)values.Count, sort, descending, token), token);
         // Decoded size is estimated as three times the stored bytes plus 1024. For example, a
         // 10,000-byte summary costs 31,024, so about eight fit in one 262,144-byte page.
         byte[] bytes = state.Summaries.Read(ordered.Value, token); if (!Fits(bytes.Length * 3L + 1024, ref producedBytes)) break; values.Add(DecodeSummary(bytes)); }
      return new AnalysisDatasetPage<AnalysisDatasetGroup>(offset, Count, values.ToImmutable()); }, cancellation);
   /// <summary>Reads indexed row-local members of one normalized group.</summary>
   public Task<AnalysisDatasetPage<AnalysisDatasetGroupRow>> ReadMemberRowsAsync(string groupKey, ulong offset = 0,
      int maximum = 128, AnalysisTableSort sort = AnalysisTableSort.ActiveMetric, bool descending = true,
      CancellationToken cancellation = default)
      => ReadAsync((state, token) =>
      {
         // Checked inside the read delegate, so an undefined sort fails when the task runs, not
         // when the method is called.
         if (!Enum.IsDefined(sort)) throw new ArgumentOutOfRangeException(nameof(sort));
         AnalysisDatasetGroup group = state.Group(groupKey, token);
         // Any kind other than RowLocal reads the reference-side indexes and vectors; RowLocal
         // reads the member side.
         bool reference = group.Kind != AnalysisGroupKind.RowLocal;
         AnalysisSortedIndexReader index = reference ? state.ReferenceOrder : state.MemberOrder;
         AnalysisScratchVectorCheckpoint relations = reference ? state.ReferencePlacements : state.MemberPlacements;
         AnalysisScratchVectorCheckpoint events = reference ? state.References : state.Members;
         // The index key starts with the 32 bytes from the group key followed by the sort byte, so
         // the range holds only this group's rows in this order.
         byte[] prefix = Join(Hash(groupKey), [(byte)sort]);
         AnalysisIndexRange range = index.PrefixRange(prefix, token);
         ValidatePage(offset, maximum, range.Count);
         // The range size must match the member count stored in the group summary.
         if (range.Count != group.Members) throw Invalid();
         ImmutableArray<AnalysisDatasetGroupRow>.Builder values = ImmutableArray.CreateBuilder<AnalysisDatasetGroupRow>();
         long producedBytes = 0;
         // Same early stop as the group page: a row that would overflow the remaining budget ends
         // the page.
         while (offset + (ulong)values.Count < range.Count && values.Count < maximum)
         { token.ThrowIfCancellationRequested(); ulong absolute = OrderedPosition(index, prefix, range, offset + (ulong)values.Count, sort, descending, token);
          // The sorted entry points at a placement, and the placement's Event ordinal points at
          // the event record.
          Placement placement = DecodePlacement(relations.Read(index.Read(absolute, token).Value, token));
          Event item = DecodeEvent(events.Read(placement.Event, token));
           // Cross-checks both records against the request: the placement must belong to this
           // group and side, and the event must name the same path.
           if (!placement.GroupHash.AsSpan().SequenceEqual(Hash(groupKey)) || placement.Reference != reference
              || placement.Path != item.Path) throw Invalid();
           // Depth from the path record is stored one higher in CapturedDepth.
           AnalysisIndexedPathRecord record = state.Graph.ReadPathRecord(placement.Path, token); AnalysisNode node = record.Node;
            // Cost includes a fixed 2048 plus the filter's estimate for the node and two bytes per
            // character of the object id.
            AnalysisObject? target = state.Object(node.ObjectId, token); long cost = 2048L + AnalysisIndexedFilter.Cost(node) + (target?.Id.Length ?? 0) * 2L;
            if (!Fits(cost, ref producedBytes)) break;
            // Node timestamps take precedence; the object's are used only when the node has none,
            // and precision falls back to 0.
            AnalysisDatasetGroupMember member = new(AnalysisPathMetadata.From(node),
               target?.LogicalLength ?? AnalysisMeasurement.Missing(MeasurementState.Unsupported), reference, node.Times == null ? target?.ModifiedUtc : node.Times.ModifiedUtc,
               node.Times?.ModifiedPrecisionTicks ?? target?.ModifiedPrecisionTicks ?? 0) { CapturedDepth = record.Depth + 1 };
           // Row totals come from the placement; only a File node counts as one file, and the
           // group's compatible-basis flag is copied.
           values.Add(new(member, new(placement.Known, placement.Unverified, node.Kind == AnalysisKind.File ? 1UL : 0, placement.Missing,
              group.Totals.CompatibleBasis), placement.SharedElsewhere)); }
         return new AnalysisDatasetPage<AnalysisDatasetGroupRow>(offset, range.Count, values.ToImmutable());
      }, cancellation);

   /// <summary>Reads indexed row-local group members.</summary>
   public Task<AnalysisDatasetPage<AnalysisDatasetGroupMember>> ReadMembersAsync(string groupKey, ulong offset = 0,
      int maximum = 128, CancellationToken cancellation = default)
      => ReadAsync((state, token) =>
      {
         AnalysisDatasetGroup group = state.Group(groupKey, token);
         // Unlike ReadMemberRowsAsync, this uses the unsorted index keyed by the group bytes alone
         // and returns rows in stored index order.
         AnalysisSortedIndexReader index = group.Kind == AnalysisGroupKind.RowLocal ? state.MemberIndex : state.ReferenceIndex;
         AnalysisIndexRange range = index.PrefixRange(Hash(groupKey), token);
         ValidatePage(offset, maximum, range.Count);
         // The range size must match the summary's member count, as in ReadMemberRowsAsync.
         if (range.Count != group.Members) throw Invalid();
         ImmutableArray<AnalysisDatasetGroupMember>.Builder values = ImmutableArray.CreateBuilder<AnalysisDatasetGroupMember>();
         long producedBytes = 0;
         while (offset + (ulong)values.Count < range.Count && values.Count < maximum)
         { token.ThrowIfCancellationRequested(); AnalysisSortEntry ordered = index.Read(range.First + offset + (ulong)values.Count, token);
            // The event is read from the member or reference vector that matches the group kind
            // chosen above.
            Event item = DecodeEvent(group.Kind == AnalysisGroupKind.RowLocal ? state.Members.Read(ordered.Value, token) : state.References.Read(ordered.Value, token));
           AnalysisIndexedPathRecord record = state.Graph.ReadPathRecord(item.Path, token);
         // The name is charged at two bytes per character and the raw name at one byte per unit.
         AnalysisNode node = record.Node; AnalysisObject? target = state.Object(node.ObjectId, token); long cost = 1024L + node.Name.Length * 2L + node.RawName.Length + (target?.Id.Length ?? 0) * 2L;
         if (!Fits(cost, ref producedBytes)) break;
         values.Add(new AnalysisDatasetGroupMember(AnalysisPathMetadata.From(node),
               target?.LogicalLength ?? AnalysisMeasurement.Missing(MeasurementState.Unsupported), group.Kind != AnalysisGroupKind.RowLocal,
               node.Times == null ? target?.ModifiedUtc : node.Times.ModifiedUtc, node.Times?.ModifiedPrecisionTicks ?? target?.ModifiedPrecisionTicks ?? 0) { CapturedDepth = record.Depth + 1 }); }
         return new AnalysisDatasetPage<AnalysisDatasetGroupMember>(offset, range.Count, values.ToImmutable());
      }, cancellation);
   /// <summary>Reads charges in one group, optionally restricted to one owner path.</summary>
   public Task<AnalysisDatasetPage<AnalysisObjectCharge>> ReadChargesAsync(string groupKey, ulong? ownerPath = null,
      ulong offset = 0, int maximum = 128, CancellationToken cancellation = default)
      => ReadAsync((state, token) =>
      {
         // With an owner, the prefix adds the owner path as 8 big-endian bytes, so the range
         // narrows to that owner's charges in this group.
         AnalysisDatasetGroup group = state.Group(groupKey, token); byte[] prefix = ownerPath is { } owner ? Join(Hash(groupKey), Number(owner)) : Hash(groupKey);
         AnalysisIndexRange range = state.ChargeIndex.PrefixRange(prefix, token); ValidatePage(offset, maximum, range.Count);
         // Only the whole-group range can be checked against the summary's charge count; an
         // owner-restricted range has no stored total.
         if (ownerPath == null && range.Count != group.Charges) throw Invalid();
         ImmutableArray<AnalysisObjectCharge>.Builder values = ImmutableArray.CreateBuilder<AnalysisObjectCharge>();
         long producedBytes = 0;
         while (offset + (ulong)values.Count < range.Count && values.Count < maximum)
         { token.ThrowIfCancellationRequested(); byte[] bytes = state.Charges.Read(state.ChargeIndex.Read(range.First + offset + (ulong)values.Count, token).Value, token);
         if (!Fits(bytes.Length * 3L + 1024, ref producedBytes)) break;
         // Entries in the charge vector must decode as charge events; a record without a charge is
         // invalid data.
         values.Add(DecodeEvent(bytes).Charge ?? throw Invalid()); }
         return new AnalysisDatasetPage<AnalysisObjectCharge>(offset, range.Count, values.ToImmutable());
      }, cancellation);
   /// <summary>
   /// Releases the owned state through AnalysisOwnedDatasetIo.
   /// </summary>
   public ValueTask DisposeAsync() => _owned.DisposeAsync();

   /// <summary>
   /// Page size must be between 1 and 512, and offset may be at most the total.
   /// </summary>
   private static void ValidatePage(ulong offset, int maximum, ulong total)
   { if (offset > total) throw new ArgumentOutOfRangeException(nameof(offset)); if (maximum is < 1 or > 512) throw new ArgumentOutOfRangeException(nameof(maximum)); }

   /// <summary>
   /// A single item costing more than the whole 262,144-byte budget can never fit, so it throws
   /// instead of yielding an empty page forever.
   /// </summary>
   private static bool Fits(long cost, ref long bytes)
   { if (cost > 262144L) throw new IOException("The captured grouping row exceeds its page budget.");
      // Written as a subtraction to compare against the remaining room. With 200,000 already used,
      // a 70,000 cost exceeds the 62,144 left and returns false without charging.
      if (cost > 262144L - bytes) return false; bytes += cost; return true; }

   private static bool Batch(Func<long> step, Func<bool> finished, CancellationToken token)
   {
      // Runs step until finished reports true, 512 steps are taken, the returned byte counts reach
      // 256 KiB, or 20 ms pass; the elapsed check runs after each step.
      int steps = 0; long bytes = 0; Stopwatch elapsed = Stopwatch.StartNew();
      while (!finished() && steps++ < 512 && bytes < 256L * 1024)
      { token.ThrowIfCancellationRequested(); bytes += step(); if (elapsed.ElapsedMilliseconds >= 20) break; }
      // The result is true whichever limit ended the loop.
      return true;
   }

   /// <summary>
   /// Layout: tag, definition, group kind, event kind, path, logical measurement and shared flag,
   /// then the charge fields only for charge events.
   /// </summary>
   private static byte[] EncodeEvent(Event item) => Encode(writer =>
   {
      writer.Write(0x32454741U); WriteDefinition(writer, item.Definition); writer.Write((byte)item.Kind);
      writer.Write((byte)item.EventKind); writer.Write(item.Path); WriteMeasurement(writer, item.Logical); writer.Write(item.SharedElsewhere);
      if (item.EventKind == EventKind.Charge)
      { AnalysisObjectCharge charge = item.Charge ?? throw Invalid(); writer.Write(charge.Id); writer.Write(charge.ParentId); writer.Write(charge.RepresentativePathId);
        WriteNullable(writer, charge.ObjectId); WriteNullable(writer, charge.ComponentId); WriteNullable(writer, charge.BasisId);
        // Shared, IdentityUnverified and DirectorySelf are packed into bits 1, 2 and 4 of one
        // byte; a null Shared is written as false.
        WriteMeasurement(writer, charge.Measurement); writer.Write(charge.ObservedAliases); writer.Write((byte)((charge.Shared is true ? 1 : 0) | (charge.IdentityUnverified ? 2 : 0) | (charge.DirectorySelf ? 4 : 0))); }
   });
   private static Event DecodeEvent(byte[] bytes) => Decode(bytes, reader =>
   {
      // The leading tag must match the one EncodeEvent writes before any field is trusted.
      if (reader.ReadUInt32() != 0x32454741U) throw Invalid(); AnalysisGroupDefinition definition = ReadDefinition(reader);
      AnalysisGroupKind kind = ReadEnum<AnalysisGroupKind>(reader); EventKind eventKind = ReadEnum<EventKind>(reader);
      ulong path = reader.ReadUInt64(); AnalysisMeasurement logical = ReadMeasurement(reader); bool shared = ReadBoolean(reader);
      AnalysisObjectCharge? charge = null;
      // Charge events must carry a nonzero id and use only the low three flag bits; other events
      // need a nonzero path, Member events only in RowLocal groups and Reference events only in
      // other groups.
      if (eventKind == EventKind.Charge)
      {
         ulong id = reader.ReadUInt64(); ulong parent = reader.ReadUInt64(), representative = reader.ReadUInt64();
         string? obj = ReadNullable(reader), component = ReadNullable(reader), basis = ReadNullable(reader);
         AnalysisMeasurement measurement = ReadMeasurement(reader); ulong aliases = reader.ReadUInt64(); byte flags = reader.ReadByte();
         if (id == 0 || (flags & ~7) != 0) throw Invalid(); charge = new(id, parent, representative, obj, component, basis, measurement, aliases, (flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0);
      }
      else if (path == 0 || eventKind == EventKind.Member && kind != AnalysisGroupKind.RowLocal
         || eventKind == EventKind.Reference && kind == AnalysisGroupKind.RowLocal) throw Invalid();
      // A charge event decodes with its charge; any other event has a null Charge.
      return new Event(definition, kind, eventKind, path, logical, charge, shared);
   });
   /// <summary>
   /// Layout: tag, 32 group bytes, path, event ordinal, known and unverified totals, missing
   /// counts, then the shared and reference flags.
   /// </summary>
   private static byte[] EncodePlacement(Placement placement) => Encode(writer =>
   {
      writer.Write(0x31504741U); writer.Write(placement.GroupHash); writer.Write(placement.Path); writer.Write(placement.Event);
      Write128(writer, placement.Known); Write128(writer, placement.Unverified); WriteMissing(writer, placement.Missing);
      writer.Write(placement.SharedElsewhere); writer.Write(placement.Reference);
   });
   private static Placement DecodePlacement(byte[] bytes) => Decode(bytes, reader =>
   {
      // ReadBytes returns fewer than 32 bytes at the end of the stream, so the length is checked
      // explicitly along with nonzero path and ordinal.
      if (reader.ReadUInt32() != 0x31504741U) throw Invalid(); byte[] hash = reader.ReadBytes(32);
      ulong path = reader.ReadUInt64(), ordinal = reader.ReadUInt64(); if (hash.Length != 32 || path == 0 || ordinal == 0) throw Invalid();
      return new Placement(hash, path, ordinal, Read128(reader), Read128(reader), ReadMissing(reader), ReadBoolean(reader), ReadBoolean(reader));
   });

   /// <summary>
   /// Writes the group totals, logical totals, member and charge counts, shared totals and
   /// reference logical totals in a fixed order that DecodeSummary reads back.
   /// </summary>
   private static byte[] EncodeSummary(AnalysisDatasetGroup item) => Encode(writer =>
   {
      writer.Write(0x34534741U); WriteDefinition(writer, item.Definition); writer.Write((byte)item.Kind); Write128(writer, item.Totals.Known);
      Write128(writer, item.Totals.IdentityUnverified); writer.Write(item.Totals.MatchingPaths); writer.Write(item.Totals.CompatibleBasis);
      WriteMissing(writer, item.Totals.Missing); Write128(writer, item.Logical.KnownBytes); writer.Write(item.Logical.Files); WriteMissing(writer, item.Logical.Missing);
      writer.Write(item.Members); writer.Write(item.Charges); Write128(writer, item.Shared.Known); Write128(writer, item.Shared.IdentityUnverified);
      WriteMissing(writer, item.Shared.Missing); writer.Write(item.SharedCharges); Write128(writer, item.ReferenceLogical.KnownBytes);
      writer.Write(item.ReferenceLogical.Files); WriteMissing(writer, item.ReferenceLogical.Missing);
   });
   private static AnalysisDatasetGroup DecodeSummary(byte[] bytes) => Decode(bytes, reader =>
   {
      if (reader.ReadUInt32() != 0x34534741U) throw Invalid(); AnalysisGroupDefinition definition = ReadDefinition(reader);
      AnalysisGroupKind kind = ReadEnum<AnalysisGroupKind>(reader); UInt128 known = Read128(reader), unverified = Read128(reader);
      ulong paths = reader.ReadUInt64(); bool basis = ReadBoolean(reader); ImmutableDictionary<MeasurementState, ulong> missing = ReadMissing(reader);
      UInt128 logical = Read128(reader); ulong files = reader.ReadUInt64(); ImmutableDictionary<MeasurementState, ulong> logicalMissing = ReadMissing(reader);
      ulong members = reader.ReadUInt64(), charges = reader.ReadUInt64(); UInt128 sharedKnown = Read128(reader), sharedUnverified = Read128(reader);
      ImmutableDictionary<MeasurementState, ulong> sharedMissing = ReadMissing(reader); ulong sharedCharges = reader.ReadUInt64();
      UInt128 referenceLogical = Read128(reader); ulong referenceFiles = reader.ReadUInt64(); ImmutableDictionary<MeasurementState, ulong> referenceMissing = ReadMissing(reader);
      // Counts are capped at ten million. Reference files cannot exceed members, reference missing
      // counts cannot exceed reference files, only SharedAcrossGroups may hold reference totals,
      // and shared amounts cannot exceed the group totals. An overflowing checked sum becomes
      // InvalidDataException through Decode.
      if (charges > 10_000_000UL || members > 10_000_000UL || paths > 10_000_000UL || files > 10_000_000UL
         || referenceFiles > members || referenceMissing.Values.Aggregate(0UL, (sum, value) => checked(sum + value)) > referenceFiles
         || (kind != AnalysisGroupKind.SharedAcrossGroups && (referenceFiles != 0 || referenceLogical != 0 || referenceMissing.Count != 0))
         || sharedCharges > charges || sharedKnown > known || sharedUnverified > unverified
         || sharedMissing.Any(pair => missing.GetValueOrDefault(pair.Key) < pair.Value)) throw Invalid();
      // Shared totals reuse the group's basis flag and record zero matching paths.
      return new AnalysisDatasetGroup(definition, kind, new AnalysisTotals(known, unverified, paths, missing, basis), new AnalysisLogicalTotals(logical, files, logicalMissing), members, charges)
      { Shared = new AnalysisTotals(sharedKnown, sharedUnverified, 0, sharedMissing, basis), SharedCharges = sharedCharges, ReferenceLogical = new AnalysisLogicalTotals(referenceLogical, referenceFiles, referenceMissing) };
   });
   private static void WriteDefinition(BinaryWriter writer, AnalysisGroupDefinition definition)
   { WriteText(writer, definition.Value); WriteText(writer, definition.Label); WriteText(writer, definition.Family); }
   /// <summary>
   /// Value, label and family are capped at 66,560, 4,096 and 64 bytes, must be non-empty and are
   /// passed through AnalysisGroupingRules.Create.
   /// </summary>
   private static AnalysisGroupDefinition ReadDefinition(BinaryReader reader)
   { string value = ReadText(reader, 65536 + 1024), label = ReadText(reader, 4096), family = ReadText(reader, 64);
      if (value.Length == 0 || label.Length == 0 || family.Length == 0) throw Invalid(); return AnalysisGroupingRules.Create(value, label, family); }
   /// <summary>
   /// A missing value is written as zero so every measurement takes the same 17 bytes.
   /// </summary>
   private static void WriteMeasurement(BinaryWriter writer, AnalysisMeasurement amount)
   { writer.Write((byte)amount.State); Write128(writer, amount.Value ?? 0); }
   /// <summary>
   /// Any non-Known state must carry a zero value, which keeps encoding unambiguous.
   /// </summary>
   private static AnalysisMeasurement ReadMeasurement(BinaryReader reader)
   { MeasurementState state = ReadEnum<MeasurementState>(reader); UInt128 value = Read128(reader); if (state != MeasurementState.Known && value != 0) throw Invalid(); return state == MeasurementState.Known ? AnalysisMeasurement.Known(value) : AnalysisMeasurement.Missing(state); }
   /// <summary>
   /// Always writes five slots, for states 1 through 5, with 0 for an absent state; keys outside
   /// that range are not written.
   /// </summary>
   private static void WriteMissing(BinaryWriter writer, ImmutableDictionary<MeasurementState, ulong> missing)
   { for (int state = 1; state <= 5; state++) writer.Write(missing.GetValueOrDefault((MeasurementState)state)); }
   private static ImmutableDictionary<MeasurementState, ulong> ReadMissing(BinaryReader reader)
   { ImmutableDictionary<MeasurementState, ulong>.Builder builder = ImmutableDictionary.CreateBuilder<MeasurementState, ulong>();
      // Zero counts are left out, so an explicit zero entry does not survive a round trip.
      for (int state = 1; state <= 5; state++) { ulong count = reader.ReadUInt64(); if (count != 0) builder.Add((MeasurementState)state, count); }
      return builder.ToImmutable(); }
   /// <summary>
   /// The byte is cast to the enum and then must name a defined member.
   /// </summary>
   private static T ReadEnum<T>(BinaryReader reader) where T : struct, Enum
   { T value = (T)Enum.ToObject(typeof(T), reader.ReadByte()); if (!Enum.IsDefined(value)) throw Invalid(); return value; }
   /// <summary>
   /// Low 64 bits first, then high, matching Read128.
   /// </summary>
   private static void Write128(BinaryWriter writer, UInt128 value) { writer.Write((ulong)value); writer.Write((ulong)(value >> 64)); }
   private static UInt128 Read128(BinaryReader reader) => (UInt128)reader.ReadUInt64() | ((UInt128)reader.ReadUInt64() << 64);
   private static void WriteNullable(BinaryWriter writer, string? value) { writer.Write(value != null); if (value != null) WriteText(writer, value); }
   /// <summary>
   /// Only 0 or 1 is accepted, so stray bytes cannot read as true.
   /// </summary>
   private static bool ReadBoolean(BinaryReader reader) => reader.ReadByte() switch { 0 => false, 1 => true, _ => throw Invalid() };
   private static string? ReadNullable(BinaryReader reader) => !ReadBoolean(reader) ? null : ReadText(reader, 4096);
   /// <summary>
   /// Prefixed with the UTF-8 byte length as Int32; text over 66,560 bytes or containing NUL is
   /// refused.
   /// </summary>
   private static void WriteText(BinaryWriter writer, string value)
   { byte[] bytes = Utf8.GetBytes(value); if (bytes.Length > 66560 || value.Contains('\0')) throw Invalid(); writer.Write(bytes.Length); writer.Write(bytes); }
   /// <summary>
   /// The length is checked against the bytes left in the stream before reading, so a corrupt
   /// prefix cannot cause a large allocation.
   /// </summary>
   private static string ReadText(BinaryReader reader, int maximum)
   { int length = reader.ReadInt32(); if (length < 0 || length > maximum || length > reader.BaseStream.Length - reader.BaseStream.Position) throw Invalid();
      string value = Utf8.GetString(reader.ReadBytes(length)); if (value.Contains('\0')) throw Invalid(); return value; }
   /// <summary>
   /// The writer leaves the stream open so ToArray runs on it afterward; records over 260,076 bytes
   /// throw IOException.
   /// </summary>
   private static byte[] Encode(Action<BinaryWriter> write)
   { using MemoryStream stream = new(); using BinaryWriter writer = new(stream, Utf8, true); write(writer); if (stream.Length > 260076L) throw new IOException("The captured grouping record exceeds its storage budget."); return stream.ToArray(); }
   /// <summary>
   /// Decoding must consume the record exactly; leftover bytes, truncation, bad UTF-8, argument
   /// errors or checked overflow all become InvalidDataException.
   /// </summary>
   private static T Decode<T>(byte[] bytes, Func<BinaryReader, T> read)
   { try { if (bytes.Length > 260076) throw Invalid(); using MemoryStream stream = new(bytes, false); using BinaryReader reader = new(stream, Utf8); T value = read(reader); if (stream.Position != stream.Length) throw Invalid(); return value; }
      catch (Exception exception) when (exception is EndOfStreamException or DecoderFallbackException or ArgumentException or OverflowException) { throw Invalid(); } }
   /// <summary>
   /// A key is "group:1:" followed by 64 lowercase hex digits, 72 characters in all, and converts
   /// to 32 bytes; uppercase hex is rejected.
   /// </summary>
   private static byte[] Hash(string key)
   { if (key is not { Length: 72 } || !key.StartsWith("group:1:", StringComparison.Ordinal) || key[8..].Any(character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))) throw Invalid(); return Convert.FromHexString(key[8..]); }
   /// <summary>
   /// Big-endian so the bytes of a number sort in the same order as its value inside index keys.
   /// </summary>
   private static byte[] Number(ulong value) { byte[] bytes = new byte[sizeof(ulong)]; BinaryPrimitives.WriteUInt64BigEndian(bytes, value); return bytes; }
   /// <summary>
   /// Concatenates the parts in order into one new array.
   /// </summary>
   private static byte[] Join(params byte[][] parts) { byte[] value = new byte[parts.Sum(part => part.Length)]; int position = 0; foreach (byte[] part in parts) { part.CopyTo(value, position); position += part.Length; } return value; }
   /// <summary>
   /// Every format or consistency failure raises the same exception type and message.
   /// </summary>
   private static InvalidDataException Invalid() => new("Invalid captured grouping data.");
}
