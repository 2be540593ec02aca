using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using LanteZo.Core.Analysis;
using LanteZo.Platform.Windows.Elevation;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows.Analysis;

/// <summary>
/// Reads of one captured file's primary content: the file is reopened below the held root one
/// recorded folder at a time, each matched to its captured identity, and held without sharing
/// writes while its bytes are read, previewed or copied with its data streams.
/// </summary>
public sealed unsafe partial class WindowsAnalysisBackend
{
    private const uint ReadData = 0x1 /* FILE_READ_DATA */, WriteData = 0x2 /* FILE_WRITE_DATA */,
        Delete = 0x10000, NonDirectoryFile = 0x40, Create = 2 /* FILE_CREATE */;

    /// <summary>
    /// True for a version this backend records for a regular file (identity, kind, length and
    /// change time: "{volume}:{file id}:File:{length}:{change time}"), the only kind whose primary
    /// data can be bound again.
    /// </summary>
    public static bool HasPrimaryVersion(string? version)
    {
        var parts = version?.Split(':');
        return parts is { Length: 5 }
            && parts[0].Length == 16 && parts[0].All(char.IsAsciiHexDigit)
            && parts[1].Length == 32 && parts[1].All(char.IsAsciiHexDigit)
            && parts[2] == nameof(AnalysisKind.File)
            && long.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out _)
            && long.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out var changed) && changed > 0;
    }

    /// <summary>Opens the captured file for reading, bound to its captured identity and version.</summary>
    internal IAnalysisBoundContent OpenPrimaryContent(AnalysisPrimaryContentTarget target, CancellationToken cancellation) =>
        new PrimaryContent(OpenPrimaryFile(target, cancellation), target.Version);

    /// <summary>Reads the first bytes of the captured file (at most PreviewBytes), unchanged throughout.</summary>
    internal byte[] ReadPrimaryPreview(AnalysisPrimaryContentTarget target, CancellationToken cancellation)
    {
        using var content = OpenPrimaryContent(target, cancellation);
        var bytes = new byte[(int)Math.Min(target.Bytes, AnalysisPrimaryContentTarget.PreviewBytes)];
        try
        {
            int total = 0;
            for (int read; total < bytes.Length && (read = content.Read(bytes.AsSpan(total), cancellation)) > 0;)
                total += read;
            if (total != bytes.Length) throw new AnalysisSourceChangedException();
            content.RequireUnchanged();
            return bytes;
        }
        catch { CryptographicOperations.ZeroMemory(bytes); throw; }
    }

    /// <summary>
    /// Holds the captured file and its data streams for a reviewed copy. A file below a protected
    /// folder is refused.
    /// </summary>
    internal ReviewedNtfsCopy ReviewCopy(AnalysisPrimaryContentTarget target, IReadOnlySet<string> protectedIds,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(protectedIds);
        var folders = target.Parents.Select(part => part.Identity)
            .Concat(target.RootDirectory is { } root ? [root.Identity] : []).ToImmutableArray();
        if (folders.Any(protectedIds.Contains))
            throw new NotSupportedException("The source is within a protected LanteZo location.");
        var file = OpenPrimaryFile(target, cancellation);
        try
        {
            var streams = ReadStreams(file);
            return new ReviewedNtfsCopy(file, target.Version, folders, streams);
        }
        catch { file.Dispose(); throw; }
    }

    private SafeFileHandle OpenPrimaryFile(AnalysisPrimaryContentTarget target, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(target);
        Guard();
        if (AnalysisAdmission.Refusal() is { } admission) throw new InvalidOperationException(admission);
        if (!HasPrimaryVersion(target.Version))
            throw new NotSupportedException("This entry has no primary content version of this source.");
        SafeFileHandle? parent = null;
        try
        {
            string relative;
            if (target.RootDirectory is null)
            {
                // A file root is itself the captured file.
                if (RootEntry.Kind != AnalysisKind.File || target.Parents.Length != 0) throw new AnalysisSourceChangedException();
                relative = "";
            }
            else
            {
                if (RootEntry.Kind != AnalysisKind.Directory) throw new AnalysisSourceChangedException();
                target.RootDirectory.RequireMatch(RootEntry);
                ValidateReadScope(RootEntry);
                relative = "";
                var ancestry = RootEntry.Ancestry;
                foreach (var component in target.Parents)
                {
                    cancellation.ThrowIfCancellationRequested();
                    relative = Join(relative, component.Name);
                    var held = OpenRelative(relative, true);
                    parent?.Dispose();
                    parent = held;
                    var entry = Bind(Entry(Raw(relative).ToImmutableArray(), component.Name, Read(held)), ancestry);
                    component.RequireMatch(entry);
                    ancestry = entry.Ancestry;
                }
                relative = Join(relative, target.Name);
            }
            cancellation.ThrowIfCancellationRequested();
            int status = target.RootDirectory is null
                ? NtFile.TryOpen(_root, "", ReadData | NtFile.SYNCHRONIZE | NtFile.FILE_READ_ATTRIBUTES, NtFile.FILE_SHARE_READ,
                    NtFile.FILE_OPEN, NtFile.FILE_OPEN_REPARSE_POINT | NonDirectoryFile, out var file)
                : NtFile.TryOpen(parent ?? _root, target.Name, ReadData | NtFile.SYNCHRONIZE | NtFile.FILE_READ_ATTRIBUTES,
                    NtFile.FILE_SHARE_READ, NtFile.FILE_OPEN, NtFile.FILE_OPEN_REPARSE_POINT | NonDirectoryFile, out file,
                    singleComponent: true);
            if (status < 0) { file.Dispose(); throw OpenError(status); }
            try
            {
                var facts = Read(file);
                if (facts.Identity.VolumeSerial != _volume) throw new AnalysisSourceChangedException();
                target.RequireFile(Entry(Raw(relative).ToImmutableArray(), target.Name, facts));
                return file;
            }
            catch { file.Dispose(); throw; }
        }
        finally { parent?.Dispose(); }
    }

    /// <summary>The data streams of a held file: the unnamed one first ("" name), then the named ones.</summary>
    private static ImmutableArray<NtfsStream> ReadStreams(SafeFileHandle file)
    {
        for (int size = 4096; size <= 1 << 20; size *= 4)
        {
            var buffer = new byte[size];
            int status;
            fixed (byte* data = buffer)
                status = NtQueryInformationFile(file, out _, data, (uint)size, 22 /* FileStreamInformation */);
            // STATUS_BUFFER_OVERFLOW and STATUS_BUFFER_TOO_SMALL ask for a larger buffer.
            if (status is unchecked((int)0x80000005) or unchecked((int)0xC0000023)) continue;
            if (status < 0) throw NtFile.Error(status, "List the data streams of the captured file");
            var streams = ImmutableArray.CreateBuilder<NtfsStream>();
            for (int offset = 0; ;)
            {
                int next = BitConverter.ToInt32(buffer, offset), length = BitConverter.ToInt32(buffer, offset + 4);
                long bytes = BitConverter.ToInt64(buffer, offset + 8);
                // Names are ":name:$DATA"; the unnamed stream is "::$DATA".
                var name = MemoryMarshal.Cast<byte, char>(buffer.AsSpan(offset + 24, length)).ToString();
                if (!name.EndsWith(":$DATA", StringComparison.Ordinal) || !name.StartsWith(':'))
                    throw new NotSupportedException("The captured file has a stream that cannot be copied.");
                var stream = name[1..^":$DATA".Length];
                if (stream.Length == 0) streams.Insert(0, new NtfsStream("", bytes));
                else streams.Add(new NtfsStream(stream, bytes));
                if (next == 0) break;
                offset += next;
            }
            if (streams.Count == 0 || streams[0].Name.Length != 0)
                throw new NotSupportedException("The captured file has no primary data stream.");
            return streams.ToImmutable();
        }
        throw new NotSupportedException("The captured file has too many data streams to review.");
    }

    /// <summary>One data stream of a reviewed file: "" is the unnamed primary stream.</summary>
    public sealed record NtfsStream(string Name, long Bytes);

    private sealed class PrimaryContent(SafeFileHandle file, string version) : IAnalysisBoundContent
    {
        private long _offset;

        public int Read(Span<byte> buffer, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            var read = RandomAccess.Read(file, buffer, _offset);
            _offset += read;
            return read;
        }

        public void RequireUnchanged()
        {
            if (WindowsAnalysisBackend.Version(WindowsAnalysisBackend.Read(file)) != version)
                throw new AnalysisSourceChangedException();
        }

        public void Dispose() => file.Dispose();
    }

    /// <summary>
    /// A captured file held for a reviewed copy, with every data stream it had when reviewed. Its
    /// source folders stay checked against the protected set up to the copy itself.
    /// </summary>
    public sealed class ReviewedNtfsCopy : IAnalysisScratchOwned
    {
        private readonly SafeFileHandle _file;
        private readonly string _version;
        private readonly ImmutableArray<string> _folders;

        internal ReviewedNtfsCopy(SafeFileHandle file, string version, ImmutableArray<string> folders,
            ImmutableArray<NtfsStream> streams)
        {
            _file = file;
            _version = version;
            _folders = folders;
            Streams = streams;
        }

        public ImmutableArray<NtfsStream> Streams { get; }
        public long TotalBytes => Streams.Sum(stream => stream.Bytes);

        /// <summary>Refuses a source now below a protected folder, or one that changed since review.</summary>
        public void VerifySourceProtection(IReadOnlySet<string> protectedIds)
        {
            ArgumentNullException.ThrowIfNull(protectedIds);
            if (_folders.Any(protectedIds.Contains))
                throw new NotSupportedException("The source is within a protected LanteZo location.");
            if (Version(Read(_file)) != _version) throw new AnalysisSourceChangedException();
        }

        /// <summary>
        /// Creates <paramref name="name"/> in the reviewed folder and copies every data stream into
        /// it; a copy that fails or finds the source changed is deleted again. Returns the bytes copied.
        /// </summary>
        public long CopyTo(WindowsAnalysisPrivateDirectory.ReviewedOutputFolder folder, string name,
            IReadOnlySet<string> protectedIds, CancellationToken cancellation)
        {
            ArgumentNullException.ThrowIfNull(folder);
            VerifySourceProtection(protectedIds);
            folder.VerifyProtection(protectedIds);
            folder.RequireNewCopyName(name);
            var created = NtFile.OpenOrThrow(folder.Handle, name, WriteData | Delete | NtFile.SYNCHRONIZE | NtFile.FILE_READ_ATTRIBUTES,
                0, Create, NonDirectoryFile, "Create the reviewed copy");
            try
            {
                long total = 0;
                foreach (var stream in Streams)
                {
                    if (stream.Name.Length == 0) { total += Copy(_file, created, stream.Bytes, cancellation); continue; }
                    using var source = NtFile.OpenOrThrow(_file, ":" + stream.Name + ":$DATA", ReadData | NtFile.SYNCHRONIZE,
                        NtFile.FILE_SHARE_READ, NtFile.FILE_OPEN, 0, "Open a data stream of the captured file");
                    using var target = NtFile.OpenOrThrow(created, ":" + stream.Name + ":$DATA", WriteData | NtFile.SYNCHRONIZE,
                        0, Create, 0, "Create a data stream of the reviewed copy");
                    total += Copy(source, target, stream.Bytes, cancellation);
                }
                // The source must still be the reviewed version once every byte is out.
                VerifySourceProtection(protectedIds);
                created.Dispose();
                return total;
            }
            catch
            {
                try { NtFile.DeleteOpen(created); } finally { created.Dispose(); }
                throw;
            }
        }

        private static long Copy(SafeFileHandle source, SafeFileHandle target, long expected, CancellationToken cancellation)
        {
            var buffer = new byte[81920];
            long offset = 0;
            for (int read; (read = RandomAccess.Read(source, buffer, offset)) > 0;)
            {
                cancellation.ThrowIfCancellationRequested();
                RandomAccess.Write(target, buffer.AsSpan(0, read), offset);
                offset += read;
                if (offset > expected) throw new AnalysisSourceChangedException();
            }
            if (offset != expected) throw new AnalysisSourceChangedException();
            return offset;
        }

        public void Dispose() => _file.Dispose();
    }
}
