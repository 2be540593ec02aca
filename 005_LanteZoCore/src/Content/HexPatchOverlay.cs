using System.Collections.Immutable;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Content;

/// <summary>A run of staged bytes: what the file holds at <see cref="Offset"/> and what replaces it.</summary>
public sealed record HexPatchRange(long Offset, byte[] Original, byte[] Replacement);

/// <summary>Where the bytes of a hex output came from: the source object's identity and whether it was EFS-protected.</summary>
public sealed record HexContentContributor(string Identity, bool Encrypted)
{
    /// <summary>An input whose identity was not recorded.</summary>
    public static readonly HexContentContributor Unknown = new("unknown", false);
}

/// <summary>The staged ranges frozen for one save, with what contributed to the bytes.</summary>
public sealed record HexSaveSnapshot(long Length, IReadOnlyList<HexPatchRange> Ranges, ImmutableArray<HexContentContributor> Contributors);

/// <summary>
/// Staged byte edits over a content source, which itself stays untouched until a save: reads see
/// the edits, each write can be undone and redone, and the length never changes. While a save holds
/// a frozen snapshot, writes wait for <see cref="FinishSave"/>.
/// </summary>
public sealed class HexPatchOverlay : IContentSource
{
    private readonly IContentSource _file;
    private readonly object _gate = new();
    private readonly SortedDictionary<long, (byte Original, byte Value)> _staged = [];
    private readonly Stack<List<(long Offset, byte? Before, byte? After)>> _undo = new();
    private readonly Stack<List<(long Offset, byte? Before, byte? After)>> _redo = new();
    private readonly HashSet<long> _touched = [];
    private readonly List<HexContentContributor> _contributors = [];
    private bool _frozen;

    public HexPatchOverlay(IContentSource file) => _file = file ?? throw new ArgumentNullException(nameof(file));

    public string DisplayName => _file.DisplayName;

    public long Length => _file.Length;

    public bool CanSeek => true;

    public string? LocalPath => _file.LocalPath;

    public ContentRevision? GetRevision()
    {
        lock (_gate)
            return _file.GetRevision() is { } revision
                ? revision with { NativeId = revision.NativeId + "+" + _undo.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + _staged.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) }
                : null;
    }

    /// <summary>Bytes that now differ from the file.</summary>
    public int DirtyBytes { get { lock (_gate) return _staged.Count; } }

    /// <summary>Bytes written at least once, even if they were written back.</summary>
    public int TouchedBytes { get { lock (_gate) return _touched.Count; } }

    public bool CanUndo { get { lock (_gate) return _undo.Count > 0; } }

    public bool CanRedo { get { lock (_gate) return _redo.Count > 0; } }

    public bool IsModified(long offset) { lock (_gate) return _staged.ContainsKey(offset); }

    public int Read(long offset, Span<byte> buffer)
    {
        lock (_gate)
        {
            var read = _file.Read(offset, buffer);
            foreach (var (at, bytes) in _staged)
            {
                if (at < offset) continue;
                if (at >= offset + read) break;
                buffer[(int)(at - offset)] = bytes.Value;
            }
            return read;
        }
    }

    /// <summary>Stages <paramref name="bytes"/> at <paramref name="offset"/> as one undoable step; the range must lie inside the file.</summary>
    public void Write(long offset, ReadOnlySpan<byte> bytes)
    {
        lock (_gate)
        {
            if (_frozen) throw new InvalidOperationException("A save is in progress; edit again when it finishes.");
            if (offset < 0 || offset + bytes.Length > Length) throw new ArgumentOutOfRangeException(nameof(offset), "Edits stay inside the file.");
            var original = new byte[bytes.Length];
            if (_file.Read(offset, original) != original.Length) throw new IOException("The file ended before the edited bytes.");
            var step = new List<(long, byte?, byte?)>(bytes.Length);
            for (var i = 0; i < bytes.Length; i++)
            {
                var at = offset + i;
                byte? before = _staged.TryGetValue(at, out var staged) ? staged.Value : null;
                byte? after = bytes[i] == original[i] ? null : bytes[i];
                step.Add((at, before, after));
                Apply(at, original[i], after);
                _touched.Add(at);
            }
            _undo.Push(step);
            _redo.Clear();
        }
    }

    private void Apply(long offset, byte original, byte? value)
    {
        if (value is { } v) _staged[offset] = (original, v);
        else _staged.Remove(offset);
    }

    public bool Undo() => Step(_undo, _redo, undo: true);

    public bool Redo() => Step(_redo, _undo, undo: false);

    private bool Step(Stack<List<(long Offset, byte? Before, byte? After)>> from, Stack<List<(long Offset, byte? Before, byte? After)>> to, bool undo)
    {
        lock (_gate)
        {
            if (_frozen || from.Count == 0) return false;
            var step = from.Pop();
            var one = new byte[1];
            foreach (var (offset, before, after) in step)
            {
                _file.Read(offset, one);
                Apply(offset, one[0], undo ? before : after);
            }
            to.Push(step);
            return true;
        }
    }

    /// <summary>The staged bytes as runs of adjacent offsets.</summary>
    public IReadOnlyList<HexPatchRange> SnapshotRanges()
    {
        lock (_gate)
        {
            var ranges = new List<HexPatchRange>();
            long start = -1, next = -1;
            List<byte> original = [], replacement = [];
            foreach (var (offset, bytes) in _staged)
            {
                if (offset != next && start >= 0)
                {
                    ranges.Add(new HexPatchRange(start, [.. original], [.. replacement]));
                    original.Clear();
                    replacement.Clear();
                    start = -1;
                }
                if (start < 0) start = offset;
                original.Add(bytes.Original);
                replacement.Add(bytes.Value);
                next = offset + 1;
            }
            if (start >= 0) ranges.Add(new HexPatchRange(start, [.. original], [.. replacement]));
            return ranges;
        }
    }

    /// <summary>Records what else contributed to the bytes a save writes.</summary>
    public void IncludeContributor(HexContentContributor contributor)
    {
        lock (_gate) if (!_contributors.Contains(contributor)) _contributors.Add(contributor);
    }

    /// <summary>Freezes the staged ranges for a save; edits wait until <see cref="FinishSave"/>.</summary>
    public HexSaveSnapshot FreezeForPersistence()
    {
        lock (_gate)
        {
            if (_frozen) throw new InvalidOperationException("Another save is already in progress.");
            _frozen = true;
            var contributors = _contributors.Count == 0 ? [HexContentContributor.Unknown] : _contributors.ToImmutableArray();
            return new HexSaveSnapshot(Length, SnapshotRanges(), contributors);
        }
    }

    /// <summary>Ends a save: when the file now holds the staged bytes, they become its content.</summary>
    public void FinishSave(bool saved)
    {
        lock (_gate)
        {
            _frozen = false;
            if (saved) ClearStaged();
        }
    }

    /// <summary>The file now holds the staged bytes (a save or a recovery wrote them).</summary>
    public void AcceptSave()
    {
        lock (_gate)
        {
            _frozen = false;
            ClearStaged();
        }
    }

    private void ClearStaged()
    {
        _staged.Clear();
        _undo.Clear();
        _redo.Clear();
        _touched.Clear();
    }

    public void Dispose() => _file.Dispose();
}
