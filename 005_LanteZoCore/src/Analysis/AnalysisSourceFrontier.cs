/*
 * Keeps a depth-first work list of directories for a live traversal in a scratch vector rather
 * than in memory. Create checks a verified root, and the first PopAsync returns that root. Each
 * PushAsync appends a directory's children as encoded rows. The rows are linked through Next into
 * a LIFO stack whose head is the last child appended. Each row also points to its parent's row, so
 * PopAsync rebuilds a popped entry's relative path and ancestry chain by walking parent links back
 * to depth 1. Rows are range-checked on every read, and oversized lineages raise
 * AnalysisFrontierScopeException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

/// <summary>
/// Path is the child's traversal ordinal; within one push, ordinals must rise strictly and exceed
/// every ordinal already accepted.
/// </summary>
internal sealed record AnalysisFrontierChild(AnalysisEntry Entry, ulong Path);
/// <summary>
/// Raised when rebuilding a popped entry's lineage passes the witness or path byte caps; Path holds
/// the ordinal of the leaf being popped.
/// </summary>
internal sealed class AnalysisFrontierScopeException : IOException { public AnalysisFrontierScopeException(ulong path) : base("The live traversal witness exceeds its bounded payload.") { Path = path; } internal ulong Path { get; } }

internal sealed partial class AnalysisSourceFrontier : IAsyncDisposable
{
    /// <summary>
    /// No BOM, and throwOnInvalidBytes is set, so malformed UTF-8 throws instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private const int MaximumPaths = 10_000_000;
    private const int MaximumDescendantsPerDirectory = 512;
    private const long QueuedBytes = 512;
    private const long MaximumQueuedBytes = 262_144;
    /// <summary>
    /// Caps the summed Cost of a popped lineage plus the relative-name bytes held by every rebuilt
    /// ancestry level.
    /// </summary>
    private const long MaximumWitnessBytes = 1_048_576;
    private const int MaximumPathBytes = 262_144;
    private const int MaximumComponentBytes = 4096;
    private const int MaximumConfiguredDepth = 256;
    private readonly AnalysisOwnedDatasetIo<State> _owned;
    private readonly DeviceIoScheduler _io;
    private readonly AnalysisIoDevices _device;
    private AnalysisSourceFrontier(State state, DeviceIoScheduler io, AnalysisIoDevices device) { _io = io; _device = device; _owned = new(state, io, device); }
    /// <summary>
    /// Accepts only a root at the top of its binding (no parent, empty relative name) that is
    /// complete, included, not cloud, and has identity and version matching its ancestry under a
    /// verified binding. Anything else counts as a changed source. The arena is disposed if
    /// building the state throws; otherwise the state owns it.
    /// </summary>
    internal static AnalysisSourceFrontier Create(AnalysisScratchWorkspace workspace, DeviceIoScheduler io, AnalysisIoDevices device, AnalysisEntry root, RootBinding binding, ulong path)
    {
        if (root.Ancestry is not { BindingId: var id, Parent: null, RelativeName.IsEmpty: true } || !root.RelativeName.IsEmpty ||
            root.Kind != AnalysisKind.Regular || root.MetadataState != MeasurementState.Complete || !root.IncludedByPolicy ||
            root.Cloud == true || string.IsNullOrEmpty(root.Identity) || string.IsNullOrEmpty(root.Version) ||
            id == Guid.Empty || root.Ancestry.Identity != root.Identity || root.Ancestry.Version != root.Version ||
            binding.Assurance != IdentityAssurance.Verified || path is < 1 or > MaximumPaths) { throw new AnalysisSourceChangedException(); }
        var arena = workspace.CreateArena();
        try { return new(new State(arena, root, binding, path), io, device); }
        catch { arena.Dispose(); throw; }
    }
    /// <summary>
    /// Yields the root on the first call, then the most recently pushed directory, or null once the
    /// stack is empty.
    /// </summary>
    internal Task<AnalysisFrontierDirectory> PopAsync(CancellationToken cancellation) => _owned.UseAsync(state => state.PopAsync(_io, _device, cancellation));
    internal Task PushAsync(AnalysisFrontierDirectory parent, ImmutableArray<AnalysisFrontierChild> children, CancellationToken cancellation)
    {
        if (children.IsDefault || children.Length is < 1 or > MaximumDescendantsPerDirectory) { throw new ArgumentOutOfRangeException(nameof(children)); }
        long queued = 0;
        foreach (var child in children)
        {
            var entry = child?.Entry ?? throw new ArgumentException("A frontier child is missing.", nameof(children));
            // Estimate per child: 512 plus relative and raw name bytes plus two bytes per identity
            // and version character. The limit is 262,144 + 512 × 512 = 524,288, so a full batch
            // of 512 children spends 262,144 on overhead and leaves 262,144 for names and text.
            queued = checked(queued + QueuedBytes + entry.RelativeName.Length + entry.RawName.Length + (entry.Identity?.Length ?? 0) * 2L + entry.Version.Length * 2L);
            if (queued > MaximumQueuedBytes + MaximumDescendantsPerDirectory * QueuedBytes) { throw new IOException("The queued traversal batch exceeds its payload bound."); }
        }
        return _owned.RunAsync((state, token) => { state.Push(parent, children, token); return true; }, cancellation);
    }
    public ValueTask DisposeAsync() => _owned.DisposeAsync();

    /// <summary>
    /// Uses the stored raw bytes, or encodes Name when there are none. The bytes must decode back
    /// to exactly Name and pass IsObservedChild, so a row's raw name always agrees with its display
    /// name.
    /// </summary>
    private static byte[] Raw(AnalysisEntry entry)
    {
        var raw = entry.RawName.IsEmpty ? AnalysisRawNames.Encode(entry.NameEncoding, entry.Name) : entry.RawName.ToArray();
        if (AnalysisRawNames.Decode(entry.NameEncoding, raw) != entry.Name || !AnalysisNames.IsObservedChild(entry.Name, entry.NameEncoding == "utf16le", raw.Length)) { throw Invalid(); }
        return raw;
    }
    /// <summary>
    /// Windows paths are UTF-16LE, so the separator takes two bytes; the second stays zero from
    /// allocation. Example: parent 61 00 and name 62 00 give 61 00 5C 00 62 00. An empty parent
    /// gets no separator, so top-level names stand alone.
    /// </summary>
    private static byte[] Join(ReadOnlySpan<byte> parent, ReadOnlySpan<byte> name, bool windows)
    {
        var separator = parent.IsEmpty ? 0 : windows ? 2 : 1;
        if (parent.Length + separator + name.Length > MaximumPathBytes) { throw Invalid(); }
        var output = new byte[parent.Length + separator + name.Length];
        parent.CopyTo(output);
        if (separator != 0) { output[parent.Length] = windows ? (byte)'\\' : (byte)'/'; }
        name.CopyTo(output.AsSpan(parent.Length + separator));
        return output;
    }
    /// <summary>
    /// Layout: magic, parent, next, path, depth, encoding tag, length-prefixed raw name, then
    /// identity and version as length-prefixed UTF-8.
    /// </summary>
    private static byte[] Encode(Row row)
    {
        using var stream = new MemoryStream(); using var writer = new BinaryWriter(stream, Utf8, true);
        writer.Write(Magic); writer.Write(row.Parent); writer.Write(row.Next); writer.Write(row.Path); writer.Write(row.Depth);
        writer.Write(row.Encoding switch { "utf16le" => (byte)1, "unix-bytes" => (byte)2, "utf8" => (byte)3, _ => throw Invalid() });
        writer.Write(row.Raw.Length); writer.Write(row.Raw); Text(writer, row.Identity); Text(writer, row.Version); writer.Flush(); return stream.ToArray();
    }
    /// <summary>Reads a row exactly as Encode wrote it; a wrong magic, encoding, length or trailing byte is invalid.</summary>
    private static Row Decode(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, false); using var reader = new BinaryReader(stream, Utf8, true);
        try
        {
            if (reader.ReadInt32() != Magic) { throw Invalid(); }
            ulong parent = reader.ReadUInt64(), next = reader.ReadUInt64(), path = reader.ReadUInt64(); int depth = reader.ReadInt32();
            string encoding = reader.ReadByte() switch { 1 => "utf16le", 2 => "unix-bytes", 3 => "utf8", _ => throw Invalid() };
            // Raw names must be 1 to AnalysisLimits.RawNameBytes long, so a row with an empty name
            // never decodes.
            int length = reader.ReadInt32(); if (length is < 1 or > AnalysisLimits.RawNameBytes) { throw Invalid(); }
            byte[] raw = reader.ReadBytes(length); if (raw.Length != length) { throw Invalid(); }
            string identity = Text(reader), version = Text(reader);
            if (stream.Position != stream.Length || depth < 0) { throw Invalid(); }
            return new(parent, next, path, depth, encoding, raw, identity, version);
        }
        catch (EndOfStreamException) { throw Invalid(); }
    }
    /// <summary>
    /// Rejects null, empty, NUL-containing, or over-4096-byte text on write, matching the checks
    /// Text(reader) applies on read.
    /// </summary>
    private static void Text(BinaryWriter writer, string value) { if (string.IsNullOrEmpty(value) || value.Contains('\0') || Utf8.GetByteCount(value) > MaximumComponentBytes) { throw Invalid(); } var bytes = Utf8.GetBytes(value); writer.Write(bytes.Length); writer.Write(bytes); }
    private static string Text(BinaryReader reader)
    {
        var length = reader.ReadInt32(); if (length is < 1 or > MaximumComponentBytes) { throw Invalid(); }
        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length) { throw Invalid(); }
        var text = Utf8.GetString(bytes);
        return !text.Contains('\0') ? text : throw Invalid();
    }
    /// <summary>
    /// Rough in-memory weight of a row: fixed overhead plus raw bytes plus two bytes per identity
    /// and version character.
    /// </summary>
    private static long Cost(Row row) => QueuedBytes + row.Raw.Length + row.Identity.Length * 2L + row.Version.Length * 2L;
    private static InvalidDataException Invalid() => new("Invalid live traversal record.");
    private const int Magic = 0x31465341;

    /// <summary>
    /// Holds the stack of rows for one traversal; the root is never stored as a row and is
    /// addressed as record 0.
    /// </summary>
    private sealed class State : IAnalysisScratchOwned
    {
        private readonly AnalysisScratchVector _rows;
        private readonly AnalysisEntry _root;
        private readonly ulong _rootPath;
        private readonly bool _windows;
        private readonly long _rootBytes;
        /// <summary>
        /// Stamped on every directory this state hands out; Validate compares by reference to
        /// reject directories from another frontier.
        /// </summary>
        private readonly object _owner = new();
        private bool _rootPending = true;
        /// <summary>
        /// _head is the row id of the stack top, 0 when empty; _lastPath is the highest ordinal
        /// accepted, starting at the root's.
        /// </summary>
        private ulong _head, _lastPath;
        internal State(AnalysisScratchArena arena, AnalysisEntry root, RootBinding binding, ulong path)
        {
            _rows = new(arena, MaximumPaths, 2029758, true);
            _root = root;
            _rootPath = _lastPath = path;
            _windows = binding.NameRules == AnalysisNameRules.Windows;
            // Measured in the same units as relative paths: two bytes per UTF-16 code unit on
            // Windows, UTF-8 bytes otherwise.
            _rootBytes = _windows ? (long)binding.CanonicalLocator.Length * 2 : Encoding.UTF8.GetByteCount(binding.CanonicalLocator);
        }
        internal void Push(AnalysisFrontierDirectory parent, ImmutableArray<AnalysisFrontierChild> children, CancellationToken token)
        {
            Validate(parent, token);
            // Works on copies, so a failed validation or append leaves the visible head and last
            // ordinal unchanged.
            ulong head = _head, last = _lastPath;
            foreach (var child in children)
            {
                var entry = child.Entry; var ancestry = entry.Ancestry;
                // Each child must hang directly under parent's ancestry node in the same binding,
                // carry matching identity and version, and stay within depth 256.
                if (ancestry is null || ancestry.BindingId != _root.Ancestry!.BindingId || !ReferenceEquals(ancestry.Parent, parent.Entry.Ancestry) ||
                    ancestry.Identity != entry.Identity || ancestry.Version != entry.Version ||
                    !ancestry.RelativeName.AsSpan().SequenceEqual(entry.RelativeName.AsSpan()) || string.IsNullOrEmpty(entry.Identity) ||
                    string.IsNullOrEmpty(entry.Version) || child.Path <= last || child.Path > MaximumPaths ||
                    entry.Kind != AnalysisKind.Regular || entry.MetadataState != MeasurementState.Complete || !entry.IncludedByPolicy ||
                    entry.Cloud == true || parent.Depth >= MaximumConfiguredDepth) { throw new AnalysisSourceChangedException(); }
                var raw = Raw(entry);
                var relative = Join(parent.Entry.RelativeName.AsSpan(), raw, _windows);
                // The entry's own relative name must equal the parent path joined with its raw
                // name, and the full path including the root locator must fit the path cap.
                if (!entry.RelativeName.AsSpan().SequenceEqual(relative) || _rootBytes + relative.Length > MaximumPathBytes) { throw new AnalysisSourceChangedException(); }
                last = child.Path;
            }
            foreach (var child in children)
            {
                token.ThrowIfCancellationRequested(); var entry = child.Entry;
                // Each row's Next is the previous head, so children pop in reverse order: pushing
                // ordinals 5, 6, 7 pops 7, then 6, then 5.
                head = _rows.Append(Encode(new(parent.Record, head, child.Path, checked(parent.Depth + 1), entry.NameEncoding, Raw(entry), entry.Identity!, entry.Version)), token);
            }
            _rows.Flush(token);
            // The head moves only after the flush succeeds, so rows appended before a failure stay
            // unreachable.
            _head = head; _lastPath = last;
        }
        private void Validate(AnalysisFrontierDirectory directory, CancellationToken token)
        {
            if (!ReferenceEquals(directory.Owner, _owner)) { throw new InvalidOperationException("The directory belongs to another live traversal."); }
            // Record 0 is the root handed out by the first pop; it must be the exact root entry at
            // depth 0.
            if (directory.Record == 0)
            {
                if (directory.Path != _rootPath || directory.Depth != 0 || !ReferenceEquals(directory.Entry, _root)) { throw new AnalysisSourceChangedException(); }
                return;
            }
            // For a stored directory, the row read back must match the entry's ordinal, depth,
            // identity, version and raw name.
            var row = Read(directory.Record, token); var entry = directory.Entry;
            if (row.Path != directory.Path || row.Depth != directory.Depth || row.Identity != entry.Identity || row.Version != entry.Version ||
                entry.Ancestry is not { } ancestry || ancestry.BindingId != _root.Ancestry!.BindingId || ancestry.Identity != row.Identity ||
                ancestry.Version != row.Version || !ancestry.RelativeName.AsSpan().SequenceEqual(entry.RelativeName.AsSpan()) ||
                !row.Raw.AsSpan().SequenceEqual(Raw(entry))) { throw new AnalysisSourceChangedException(); }
        }
        internal async Task<AnalysisFrontierDirectory?> PopAsync(DeviceIoScheduler io, AnalysisIoDevices device, CancellationToken cancellation)
        {
            var first = await AnalysisIo.Run(io, device, token =>
            {
                // The root is served once before any stored row; popping a row advances the head
                // to its Next inside the same I/O call.
                if (_rootPending) { _rootPending = false; return (true, 0UL, (Row?)null); }
                if (_head == 0) { return (false, 0UL, (Row?)null); }
                var id = _head; var row = Read(id, token); _head = row.Next; return (false, id, row);
            }, cancellation).ConfigureAwait(false);
            if (first.Item1) { return new AnalysisFrontierDirectory(_owner, 0, _root, _rootPath, 0); }
            if (first.Item3 is not { } leaf) { return null; }
            var lineage = new List<Row> { leaf }; ulong parent = leaf.Parent; var bytes = Cost(leaf);
            while (parent != 0)
            {
                // The walk runs in several scheduled I/O calls; the parent cursor and lineage are
                // captured and carry over between them.
                await AnalysisIo.Run(io, device, token =>
                {
                    long chunkBytes = 0; var chunkRows = 0; var clock = System.Diagnostics.Stopwatch.StartNew();
                    // Each call stops after 512 rows, 262,144 bytes of Cost, or 20 ms, whichever
                    // comes first.
                    while (parent != 0 && chunkRows++ < 512 && chunkBytes < MaximumQueuedBytes)
                    {
                        token.ThrowIfCancellationRequested(); var ancestor = Read(parent, token);
                        // Each ancestor must be exactly one level shallower and carry a smaller
                        // ordinal, since parents are pushed before their children.
                        if (ancestor.Depth != lineage[^1].Depth - 1 || ancestor.Path >= lineage[^1].Path || lineage.Count >= MaximumConfiguredDepth) { throw Invalid(); }
                        bytes = checked(bytes + Cost(ancestor));
                        if (bytes > MaximumWitnessBytes) { throw new AnalysisFrontierScopeException(leaf.Path); }
                        lineage.Add(ancestor); parent = ancestor.Parent; chunkBytes += Cost(ancestor);
                        if (clock.ElapsedMilliseconds >= 20) { break; }
                    }
                    return true;
                }, cancellation).ConfigureAwait(false);
            }
            // The topmost ancestor must sit directly under the root (depth 1) and come after it.
            if (lineage[^1].Depth != 1 || lineage[^1].Path <= _rootPath) { throw Invalid(); }
            lineage.Reverse(); long relativeBytes = 0, witnessBytes = 0;
            foreach (var row in lineage)
            {
                // Example with Unix names of 3, 4 and 5 bytes: the path lengths are 3, 8 and 14,
                // and the witness bytes grow 3, 11, 25. Each level's length must fit beside the
                // root, and the witness total must stay within the cap.
                relativeBytes = checked(relativeBytes + unchecked(row.Raw.Length) + (relativeBytes == 0 ? 0 : _windows ? 2 : 1));
                witnessBytes = checked(witnessBytes + relativeBytes);
                if (_rootBytes + relativeBytes > MaximumPathBytes || bytes + witnessBytes > MaximumWitnessBytes) { throw new AnalysisFrontierScopeException(leaf.Path); }
            }
            cancellation.ThrowIfCancellationRequested(); var ancestry = _root.Ancestry!; var relative = ImmutableArray<byte>.Empty;
            foreach (var row in lineage)
            {
                cancellation.ThrowIfCancellationRequested();
                relative = Join(relative.AsSpan(), row.Raw, _windows).ToImmutableArray();
                // Builds the ancestry chain from the root's node downwards; each level holds its
                // own prefix path and links to the level above.
                ancestry = new(ancestry.BindingId, relative, row.Identity, row.Version, ancestry);
            }
            // Rows store no measurements, so a popped entry reports them as unsupported rather
            // than as stale values.
            var missing = AnalysisMeasurement.Missing(MeasurementState.Unsupported);
            var entry = new AnalysisEntry(relative, AnalysisRawNames.Decode(leaf.Encoding, leaf.Raw), leaf.Raw.ToImmutableArray(), AnalysisKind.Regular, leaf.Identity, missing, missing, missing, null, leaf.Version, null, null, leaf.Encoding, null, null, 1) { Ancestry = ancestry };
            // Carries the row id, so a later Push can check this directory against its stored row.
            return new(_owner, first.Item2, entry, leaf.Path, leaf.Depth);
        }
        private Row Read(ulong id, CancellationToken token)
        {
            var row = Decode(_rows.ReadCurrent(id, token));
            // Links must point to lower ids, so every walk terminates. Only depth-1 rows may have
            // parent 0. The encoding must be utf16le exactly when names follow Windows rules.
            if (row.Parent >= id || (row.Next != 0 && row.Next >= id) || row.Depth is < 1 or > MaximumConfiguredDepth || row.Path is < 1 or > MaximumPaths ||
                row.Depth == 1 != (row.Parent == 0) || _windows != (row.Encoding == "utf16le")) { throw Invalid(); }
            return row;
        }
        public void Dispose() => _rows.Dispose();
    }
    private sealed record Row(ulong Parent, ulong Next, ulong Path, int Depth, string Encoding, byte[] Raw, string Identity, string Version);
}
