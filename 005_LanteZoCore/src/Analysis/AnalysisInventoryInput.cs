using System.Text;

namespace LanteZo.Core.Analysis;

/// <summary>
/// A readable inventory (or comparison) source: a file the user chose or a private saved entry.
/// Every read re-verifies that the source is still the object that was opened.
/// </summary>
public abstract class AnalysisInventoryInput : IAnalysisScratchOwned
{
    internal abstract Stream Stream { get; }
    internal abstract string Identity { get; }
    internal abstract void Verify();
    public abstract void Dispose();

    /// <summary>
    /// Refuses a chosen path before anything is opened: it must be a fully qualified local path
    /// that names a file, within the locator bound and without NUL.
    /// </summary>
    public static void ValidateChosenPath(string path, bool comparison)
    {
        var what = comparison ? "comparison" : "inventory";
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\0') || !Path.IsPathFullyQualified(path))
            throw new ArgumentException($"Choose a full local path to a saved {what} file.", nameof(path));
        if (Encoding.UTF8.GetByteCount(path) > AnalysisLimits.LocatorBytes)
            throw new ArgumentException($"The chosen {what} path is too long.", nameof(path));
        var name = Path.GetFileName(path);
        if (string.IsNullOrEmpty(name) || name is "." or "..")
            throw new ArgumentException($"Choose a saved {what} file, not a folder.", nameof(path));
    }

    /// <summary>A read-only view of <paramref name="stream"/> that runs <paramref name="verify"/> before every read.</summary>
    internal static Stream Guard(Stream stream, Action verify) => new Guarded(stream, verify);

    private sealed class Guarded(Stream inner, Action verify) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set { verify(); inner.Position = value; } }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
        public override int Read(Span<byte> buffer) { verify(); return inner.Read(buffer); }
        public override long Seek(long offset, SeekOrigin origin) { verify(); return inner.Seek(offset, origin); }
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
