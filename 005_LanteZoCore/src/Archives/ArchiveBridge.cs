using System.Collections.Immutable;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Buffers;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.Jobs;
namespace LanteZo.Core.Archives;

internal sealed class ArchiveMutationReadStream : Stream
{
    private readonly FileStream file; private readonly SafeFileHandle? windowsHandle; private readonly string refusal;
    internal ArchiveMutationReadStream(string path, string refusal = "LanteZo cannot update an EFS-encrypted archive because its temporary update files do not preserve EFS protection.")
    { this.refusal = refusal; if (OperatingSystem.IsWindows()) ArchiveOuterEfs.RequireClear(File.GetAttributes(path), refusal); file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan); try { if (OperatingSystem.IsWindows()) windowsHandle = file.SafeFileHandle; RequireClear(); } catch { file.Dispose(); throw; } }
    internal void RequireClear() { if (windowsHandle is not null) ArchiveOuterEfs.RequireClear(windowsHandle, refusal); }
    internal SafeFileHandle Handle => windowsHandle ?? file.SafeFileHandle;
    public override bool CanRead => file.CanRead; public override bool CanSeek => file.CanSeek; public override bool CanWrite => false; public override long Length => file.Length; public override long Position { get => file.Position; set => file.Position = value; }
    public override long Seek(long offset, SeekOrigin origin) => file.Seek(offset, origin);
    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
    /// <summary>
    /// Checking both before and after every read means bytes are never returned if the file became
    /// EFS-encrypted while it was being read.
    /// </summary>
    public override int Read(Span<byte> buffer) { RequireClear(); int read = file.Read(buffer); RequireClear(); return read; }
    public override void Flush() => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    protected override void Dispose(bool disposing) { if (disposing) file.Dispose(); base.Dispose(disposing); }
}

internal static class ArchiveNamespaceReview
{
    internal static void Validate(IReadOnlyList<ArchiveManifestMember> source, IReadOnlyList<(ArchiveManifestMember Source, string? Output)> output, ArchiveWriteBudget budget, CancellationToken ct)
    {
        // The charge is 128 per source entry plus 64 per output entry; 10 of each gives 1920.
        // Checked arithmetic throws on overflow.
        budget.AddMetadata(0, checked(128L * source.Count + 64L * output.Count));
        Dictionary<(string Name, ArchiveMemberType Type), int> sourceTypeCounts = new();
        foreach (ArchiveManifestMember member in source)
        { ct.ThrowIfCancellationRequested(); if (member.Type == ArchiveMemberType.Directory) budget.AddMetadata(0, 2L * member.Name.Length); var key = (Canonical(member.Name, member.Type), member.Type); sourceTypeCounts[key] = checked(sourceTypeCounts.GetValueOrDefault(key) + 1); }
        Dictionary<string, (ArchiveMemberType Type, string? Source, bool Renamed, bool Typed, int Count)> outputByCanonicalName = new(StringComparer.Ordinal);
        HashSet<string> outputFiles = new(StringComparer.Ordinal);
        foreach ((ArchiveManifestMember member, string? destination) in output)
        {
            ct.ThrowIfCancellationRequested();
            if (member.Type == ArchiveMemberType.Directory) budget.AddMetadata(0, checked(4L * member.Name.Length + 2L * (destination?.Length ?? 0)));
            string canonical = Canonical(member.Name, member.Type);
            string? destinationCanonical = destination is null ? null : Canonical(destination, member.Type);
            // A null destination also counts as renamed.
            bool renamed = member.Name != destination;
            bool typed = member.Type == ArchiveMemberType.Directory && destination is not null && member.Name.EndsWith('/') != destination.EndsWith('/');
            if (outputByCanonicalName.TryGetValue(canonical, out var seen))
            {
                // A repeated output name must keep the same type and the same non-null
                // destination, so a dropped entry can never repeat.
                if (seen.Type != member.Type || destinationCanonical is null || seen.Source != destinationCanonical) throw ArchiveManifestMember.Invalid();
                outputByCanonicalName[canonical] = (member.Type, destinationCanonical, renamed || seen.Renamed, typed || seen.Typed, checked(seen.Count + 1));
            }
            else outputByCanonicalName.Add(canonical, (member.Type, destinationCanonical, renamed, typed, 1));
            if (member.Type == ArchiveMemberType.File) outputFiles.Add(canonical);
        }
        foreach (var emitted in outputByCanonicalName.Values)
        { ct.ThrowIfCancellationRequested(); if (emitted.Count > 1 && (emitted.Typed || emitted.Renamed && (emitted.Source is null || sourceTypeCounts.GetValueOrDefault((emitted.Source, emitted.Type)) != emitted.Count))) throw ArchiveManifestMember.Invalid(); }
        string[] canonicalNames = outputByCanonicalName.Keys.ToArray(); Array.Sort(canonicalNames, StringComparer.Ordinal);
        // A file's name followed by "/" must not start any other output name. Ordinal sorting
        // places every such name at the binary search insertion point, so a file "docs" together
        // with "docs/a.txt" is rejected.
        foreach (string outputFile in outputFiles)
        { ct.ThrowIfCancellationRequested(); string childLower = outputFile + "/"; int index = Array.BinarySearch(canonicalNames, childLower, StringComparer.Ordinal); if (index < 0) index = ~index; if (index < canonicalNames.Length && canonicalNames[index].StartsWith(childLower, StringComparison.Ordinal)) throw ArchiveManifestMember.Invalid(); }
    }
    /// <summary>
    /// Only directories trim trailing slashes, so "a/", "a//" and "a" share a key.
    /// </summary>
    private static string Canonical(string name, ArchiveMemberType type) => type == ArchiveMemberType.Directory ? name.TrimEnd('/') : name;
}

internal sealed record ArchiveJobPublication(ArchiveFileObservation Published, IReadOnlyList<string> RetainedArtifacts)
{ internal bool CleanupNeedsReview { get; init; } }
internal interface IArchiveJobNativeScope<T> : IDisposable where T : class, IArchiveRetainedStage
{
    ArchiveRetainedBinding Original { get; }
    IArchiveSelectionTree OpenInputTree(string directory);
    ArchiveArtifactReservation Reserve(Guid nonce, ArchiveArtifactKind kind, long maximum);
    T Create(ArchiveArtifactReservation reservation);
    ArchiveJobPublication Publish(JobJournal journal, ArchivePreparedContainer<T> prepared, IReadOnlyDictionary<int, ArchiveRetainedBinding> inputs, CancellationToken ct);
    /// <summary>
    /// Scopes that keep this default cannot support removing the source.
    /// </summary>
    void ReviewPublication(ArchiveJobPublication published, bool verifyBytes, CancellationToken ct) => throw new ArchiveWriteException(ArchiveWriteReason.PublicationUnavailable, "The native published archive cannot be pinned for source removal.");
    ArchiveJobPublication CleanupPublication(JobJournal journal, ArchiveJobPublication published, CancellationToken ct) => published;
    (bool NeedsRecovery, string? DeferredStage, string? Error) DiscardUnpublished(JobJournal journal, CancellationToken ct) => (journal.NeedsRecovery, journal.DiscardableArchiveTransaction()?.StagePath, null);
}
