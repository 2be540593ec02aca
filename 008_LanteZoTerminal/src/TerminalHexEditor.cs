/*
 * Holds one file open for hex editing through a protected handle, a patch overlay that stages byte
 * changes with undo and redo, and a paged reader that serves the overlay's view. Edits go to the
 * overlay and refresh the reader. Saving in place goes through a journal, saving as creates a new
 * file, and recovery replays or rolls back a journal record.
 */
namespace LanteZo.Terminal;
using LanteZo.Core.Content;
using LanteZo.Core.FileSystem;
using LanteZo.Platform.Windows;

sealed class TerminalHexEditor : IDisposable
{
    readonly ProtectedHexFile _file;
    readonly HexPatchOverlay _overlay;
    readonly PagedReader _reader;

    /// <summary>
    /// Refuses to open when the file no longer matches the size and modification ticks it was
    /// listed with; a negative size or non-positive ticks skips that half of the check. On failure,
    /// the objects already built are disposed before rethrowing.
    /// </summary>
    internal TerminalHexEditor(string path, long listedSize, long listedModified)
    {
        _file = new ProtectedHexFile(path);
        try
        {
            var revision = _file.GetRevision() ?? throw new IOException("File revision is unavailable.");
            if ((listedSize >= 0 && listedSize != revision.Length) || (listedModified > 0 && listedModified != revision.ModifiedTicks))
                throw new IOException("The selected file changed since its panel was listed. Refresh it before editing.");
            _overlay = new(_file);
            try { _reader = new(_overlay, 4, null); }
            catch { _overlay.Dispose(); throw; }
        }
        catch { _file.Dispose(); throw; }
    }

    internal string Path => _file.LocalPath;
    internal long Length => _overlay.Length;
    internal int DirtyBytes => _overlay.DirtyBytes;
    internal int TouchedBytes => _overlay.TouchedBytes;
    internal bool CanUndo => _overlay.CanUndo;
    internal bool CanRedo => _overlay.CanRedo;
    internal bool ExcludesWriters => ProtectedHexFile.ExcludesWriters;
    /// <summary>The volume and object of the held file, as a save journal records them.</summary>
    internal HexSaveJournal.FileIdentity TargetIdentity => HexSaveJournal.Identify(_file);
    internal string? ReadError => _reader.ReadError;
    internal event Action PageLoaded { add => _reader.PageLoaded += value; remove => _reader.PageLoaded -= value; }
    internal bool TryRead(long offset, Span<byte> bytes, out int read) => _reader.TryRead(offset, bytes, out read);
    internal bool IsModified(long offset) => _overlay.IsModified(offset);
    internal IReadOnlyList<HexPatchRange> StagedRanges() => _overlay.SnapshotRanges();

    /// <summary>
    /// The current overlay bytes must still equal before, so an edit reviewed against stale bytes
    /// is refused. For example, staging 2 bytes at offset 10 first reads 2 bytes there and compares
    /// them. The reader is then refreshed so pages show the new bytes.
    /// </summary>
    internal void Stage(long offset, ReadOnlySpan<byte> before, ReadOnlySpan<byte> replacement)
    {
        if (before.Length != replacement.Length || before.Length == 0 || before.Length > 8) throw new ArgumentException("Edit 1 to 8 existing bytes at once.");
        var actual = new byte[before.Length];
        if (_overlay.Read(offset, actual) != actual.Length || !actual.AsSpan().SequenceEqual(before))
            throw new IOException("These bytes changed after the edit review. Read them again before editing.");
        _overlay.Write(offset, replacement);
        _reader.Refresh();
    }

    internal bool Undo() { if (!_overlay.Undo()) return false; _reader.Refresh(); return true; }
    internal bool Redo() { if (!_overlay.Redo()) return false; _reader.Refresh(); return true; }

    internal string SaveInPlace(string journalDirectory)
    {
        var record = HexSaveJournal.Save(_file, _overlay, journalDirectory, null);
        _reader.Refresh();
        return record;
    }

    internal HexSaveAsResult SaveNew(string destination, DestinationPathReview? reviewedDestination = null, CancellationToken stop = default)
        => HexSaveAs.CreateNew(_file, _overlay, destination, stop, null, reviewedDestination);
    internal HexRecoveryInspection Inspect(HexRecoveryRecord record) => HexSaveJournal.Inspect(record, _file);

    /// <summary>
    /// Only a forward recovery marks the overlay's edits as saved, while a rollback leaves them
    /// staged. Either way the reader is invalidated so its pages are read again.
    /// </summary>
    internal void Recover(HexRecoveryRecord record, bool rollback)
    {
        HexSaveJournal.Recover(record, rollback, _file, null);
        if (!rollback) _overlay.AcceptSave();
        _reader.Invalidate();
    }

    public void Dispose() => _reader.Dispose();
}
