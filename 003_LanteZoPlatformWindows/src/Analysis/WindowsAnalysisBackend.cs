using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text;
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;
using LanteZo.Platform.Windows.Elevation;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows.Analysis;

/// <summary>
/// The Windows source of a disk-usage analysis: one held root, and every folder and file opened
/// below it one name at a time, relative to its held parent, without following reparse points.
/// Links, junctions and mount points are measured as the link itself; an object on another volume
/// is excluded. Names travel as UTF-16LE bytes, relative names joined by a backslash.
/// </summary>
public sealed unsafe partial class WindowsAnalysisBackend : IAnalysisBackend
{
    private const uint ListAccess = 0x1 /* FILE_LIST_DIRECTORY */ | NtFile.SYNCHRONIZE | NtFile.FILE_READ_ATTRIBUTES;
    private const uint ReparsePoint = 0x400, Sparse = 0x200, Compressed = 0x800, Offline = 0x1000,
        RecallOnOpen = 0x40000, RecallOnDataAccess = 0x400000;
    private readonly SafeFileHandle _root;
    private readonly ulong _volume;
    private readonly Guid _bindingId = Guid.NewGuid();
    private bool _disposed;

    private readonly record struct Facts(FileIdentity Identity, AnalysisKind Kind, long Length, long Allocation,
        uint Links, uint Attributes, long Created, long Modified, long Changed);

    public RootBinding Root { get; }
    public AnalysisEntry RootEntry { get; }
    public string Basis => "windows-ntfs-allocation-v1";

    /// <summary>Opens a regular file or folder as the analysis root without following a link.</summary>
    public WindowsAnalysisBackend(string selectedRoot)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        if (AnalysisAdmission.Refusal() is { } admission) throw new InvalidOperationException(admission);
        var canonical = Path.GetFullPath(selectedRoot);
        int status = NtFile.TryOpen(null, canonical, ListAccess, NtFile.FILE_SHARE_ALL, NtFile.FILE_OPEN,
            NtFile.FILE_OPEN_REPARSE_POINT, out _root);
        if (status < 0)
        {
            _root.Dispose();
            throw new IOException("The selected root could not be opened without following a link.",
                NtFile.Error(status, "Open the analysis root"));
        }
        try
        {
            var facts = Read(_root);
            if (facts.Kind is not (AnalysisKind.File or AnalysisKind.Directory))
                throw new IOException("Select a regular file or folder for analysis.");
            _volume = facts.Identity.VolumeSerial;
            var trimmed = Path.TrimEndingDirectorySeparator(canonical);
            var label = Path.GetFileName(trimmed) is { Length: > 0 } name ? name : canonical;
            Root = new("1", "file", selectedRoot, canonical, facts.Identity.ToString(), IdentityAssurance.Verified, label)
            { Kind = facts.Kind, NameRules = AnalysisNameRules.Windows, ConnectionIdentityReference = _bindingId.ToString("N") };
            RootEntry = Bind(Entry(ImmutableArray<byte>.Empty, label, facts), null);
        }
        catch { _root.Dispose(); throw; }
    }

    private WindowsAnalysisBackend(WindowsAnalysisBackend parent, SafeFileHandle held, Facts facts, string relative, string name)
    {
        _root = held; _volume = parent._volume;
        var path = Path.Combine(parent.Root.CanonicalLocator, relative);
        Root = new("1", "file", path, path, facts.Identity.ToString(), IdentityAssurance.Verified, name)
        { Kind = AnalysisKind.Directory, NameRules = AnalysisNameRules.Windows, ConnectionIdentityReference = _bindingId.ToString("N") };
        RootEntry = Bind(Entry(ImmutableArray<byte>.Empty, name, facts), null);
    }

    public IEnumerable<AnalysisEntry> Children(AnalysisEntry directory, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(directory);
        Guard();
        if (directory.Kind != AnalysisKind.Directory) throw new ArgumentException("Only a folder has children.", nameof(directory));
        ValidateReadScope(directory);
        return ReadChildren(directory, cancellation);
    }

    private IEnumerable<AnalysisEntry> ReadChildren(AnalysisEntry directory, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        using var held = OpenRelative(Relative(directory), true);
        if (!Same(directory, Read(held))) throw new AnalysisSourceChangedException();
        int status = NtFile.TryReopenDirectoryForListing(held, out var listing);
        List<(string Name, uint Attributes)> names;
        using (listing)
        {
            if (status < 0) throw NtFile.Error(status, "List the analysed folder");
            names = NtFile.List(listing, 64, cancellation);
        }
        // The folder must be unchanged after the listing too, or the listing may mix two states.
        if (!Same(directory, Read(held))) throw new AnalysisSourceChangedException();
        foreach (var (name, attributes) in names)
        {
            cancellation.ThrowIfCancellationRequested();
            Guard();
            yield return ReadChild(directory, held, name, attributes);
        }
    }

    private AnalysisEntry ReadChild(AnalysisEntry directory, SafeFileHandle parent, string name, uint listedAttributes)
    {
        var relative = Join(Relative(directory), name);
        var raw = Raw(name);
        var listed = (listedAttributes & ReparsePoint) != 0 ? AnalysisKind.Link
            : NtFile.IsDirectory(listedAttributes) ? AnalysisKind.Directory : AnalysisKind.File;
        try
        {
            using var child = OpenChild(parent, name);
            var facts = Read(child);
            if (facts.Identity.VolumeSerial != _volume)
                throw new AnalysisEntryUnavailableException(MeasurementState.Excluded, "source-mount-boundary");
            return Bind(Entry(Raw(relative).ToImmutableArray(), name, facts), directory.Ancestry);
        }
        catch (AnalysisEntryUnavailableException unavailable)
        {
            return AnalysisEntry.Unavailable(Raw(relative).ToImmutableArray(), raw.ToImmutableArray(), "utf16le", listed,
                unavailable.State, unavailable.IssueCode);
        }
    }

    /// <summary>Reads one child of the root by its name, as the panel shows it.</summary>
    internal AnalysisEntry ReadPanelChild(string name)
    {
        if (!AnalysisNames.IsOrdinaryChild(name, true)) throw new AnalysisSourceChangedException();
        using var child = OpenChild(_root, name);
        var facts = Read(child);
        if (facts.Identity.VolumeSerial != _volume) throw new AnalysisSourceChangedException();
        return Entry(Raw(name).ToImmutableArray(), name, facts);
    }

    /// <summary>
    /// Opens a folder below the root as a source of its own, each component reopened from the root
    /// and matched to its recorded identity and version before the next one is opened.
    /// </summary>
    internal WindowsAnalysisBackend OpenBranch(IReadOnlyList<AnalysisBranchComponent> components, CancellationToken cancellation)
    {
        Guard(); AnalysisBranchComponent.Validate(components, true);
        if (RootEntry.Kind != AnalysisKind.Directory || RootEntry.Cloud == true)
            throw new NotSupportedException("This source cannot verify a branch refresh.");
        ValidateReadScope(RootEntry);
        string relative = ""; AnalysisEntry parent = RootEntry;
        for (int i = 0; i < components.Count; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            var component = components[i];
            relative = relative.Length == 0 ? component.Name : relative + "\\" + component.Name;
            var held = OpenRelative(relative, true);
            try
            {
                var facts = Read(held);
                if (facts.Identity.VolumeSerial != _volume) throw new AnalysisSourceChangedException();
                var entry = Bind(Entry(Raw(relative).ToImmutableArray(), component.Name, facts), parent.Ancestry);
                component.RequireMatch(entry);
                parent = entry;
                ValidateReadScope(entry);
                if (i + 1 != components.Count) { held.Dispose(); continue; }
                cancellation.ThrowIfCancellationRequested();
                // The branch owns the last folder's handle from here.
                return new WindowsAnalysisBackend(this, held, facts, relative, component.Name);
            }
            catch { held.Dispose(); throw; }
        }
        throw new InvalidOperationException("A branch needs at least one directory component.");
    }

    public void ValidateReadScope(AnalysisEntry directory)
    {
        // An entry is accepted only when its ancestry was bound by this instance under the same
        // relative name; every ancestor up to the root is reopened and compared.
        Guard();
        if (directory.Ancestry is not { } ancestry || ancestry.BindingId != _bindingId
            || !ancestry.RelativeName.AsSpan().SequenceEqual(directory.RelativeName.AsSpan()))
            throw new AnalysisSourceChangedException();
        int budget = 0;
        for (var ancestor = ancestry; ancestor is not null; ancestor = ancestor.Parent)
        {
            if (++budget > 257 || ancestor.BindingId != _bindingId) throw new AnalysisSourceChangedException();
            using var held = OpenRelative(Text(ancestor.RelativeName), true);
            var facts = Read(held);
            if (facts.Kind != AnalysisKind.Directory || facts.Identity.VolumeSerial != _volume
                || ancestor.Version != Version(facts) || ancestor.Identity != facts.Identity.ToString())
                throw new AnalysisSourceChangedException();
        }
    }

    public AnalysisRootContainment ContainsRoot(IAnalysisBackend other)
    {
        Guard();
        if (AnalysisAdmission.Refusal() is { } admission) throw new InvalidOperationException(admission);
        if (other is not WindowsAnalysisBackend verified) return AnalysisRootContainment.Unavailable;
        if (_volume != verified._volume) return AnalysisRootContainment.Disjoint;
        // Both roots are read again before any identity comparison.
        if (!Same(RootEntry, Read(_root)) || !verified.Same(verified.RootEntry, Read(verified._root)))
            throw new AnalysisSourceChangedException();
        if (RootEntry.Kind == AnalysisKind.Directory && verified.RootEntry.Kind == AnalysisKind.Directory
            && RootEntry.Identity == verified.RootEntry.Identity) return AnalysisRootContainment.Covered;
        if (RootEntry.Kind == AnalysisKind.Directory && RootEntry.Cloud == true) return AnalysisRootContainment.Disjoint;
        if (!AnalysisRootPaths.TryRelative(Root, verified.Root, StringComparison.OrdinalIgnoreCase, out var relative))
            return AnalysisRootContainment.Disjoint;
        if (relative.Length == 0)
            return RootEntry.Identity == verified.RootEntry.Identity && RootEntry.Version == verified.RootEntry.Version
                ? AnalysisRootContainment.Covered : AnalysisRootContainment.Unavailable;
        var wire = relative.Split('/', '\\');
        if (wire.Any(component => !AnalysisNames.IsOrdinaryChild(component, true))) return AnalysisRootContainment.Unavailable;
        var currentParent = RootEntry;
        string accumulated = "";
        for (int i = 0; i < wire.Length; i++)
        {
            accumulated += (i == 0 ? "" : "\\") + wire[i];
            AnalysisEntry child;
            using (var probe = OpenRelative(accumulated, i < wire.Length - 1))
                child = Bind(Entry(Raw(accumulated).ToImmutableArray(), wire[i], Read(probe)), currentParent.Ancestry);
            if (i < wire.Length - 1)
            {
                if (child.Kind != AnalysisKind.Directory || child.Cloud == true) return AnalysisRootContainment.Unavailable;
                currentParent = child;
                continue;
            }
            ValidateReadScope(child.Kind == AnalysisKind.Directory ? child : currentParent);
            if (!verified.Same(verified.RootEntry, Read(verified._root))) throw new AnalysisSourceChangedException();
            if (child.Identity != verified.RootEntry.Identity) return AnalysisRootContainment.Unavailable;
            return child.Version == verified.RootEntry.Version ? AnalysisRootContainment.Covered : AnalysisRootContainment.Unavailable;
        }
        return AnalysisRootContainment.Unavailable;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _root.Dispose();
    }

    private void Guard() => ObjectDisposedException.ThrowIf(_disposed, this);

    private AnalysisEntry Bind(AnalysisEntry entry, AnalysisAncestry? parent) => entry.Kind == AnalysisKind.Directory
        ? entry with { Ancestry = new AnalysisAncestry(_bindingId, entry.RelativeName, entry.Identity, entry.Version, parent) }
        : entry;

    private bool Same(AnalysisEntry entry, Facts facts) => entry.Version == Version(facts)
        && entry.Identity == facts.Identity.ToString() && facts.Identity.VolumeSerial == _volume;

    /// <summary>Allocation is known for files and links; a folder's own index is not measured.</summary>
    private static AnalysisEntry Entry(ImmutableArray<byte> relative, string name, Facts f) =>
        new(relative, name, Raw(name).ToImmutableArray(), f.Kind, f.Identity.ToString(),
            f.Kind == AnalysisKind.File ? AnalysisMeasurement.Known((ulong)f.Length) : AnalysisMeasurement.Missing(MeasurementState.Unsupported),
            f.Kind == AnalysisKind.Directory ? AnalysisMeasurement.Missing(MeasurementState.Unsupported) : AnalysisMeasurement.Known((UInt128)(ulong)Math.Max(0, f.Allocation)),
            AnalysisMeasurement.Known(f.Links), Time(f.Modified), Version(f),
            (f.Attributes & (Offline | RecallOnOpen | RecallOnDataAccess)) != 0, (f.Attributes & Compressed) != 0,
            "utf16le", DateTimeOffset.UtcNow, null, 1)
        {
            Sparse = (f.Attributes & Sparse) != 0,
            CreatedUtc = Time(f.Created), CreatedPrecisionTicks = Time(f.Created) is null ? null : 1,
            ChangedUtc = Time(f.Changed), ChangedPrecisionTicks = Time(f.Changed) is null ? null : 1,
        };

    /// <summary>The change time moves with every data or metadata change, so it versions the object.</summary>
    private static string Version(Facts f) => $"{f.Identity}:{f.Kind}:{f.Length}:{f.Changed}";

    private static DateTimeOffset? Time(long fileTime)
    {
        if (fileTime <= 0) return null;
        try { return DateTimeOffset.FromFileTime(fileTime).ToUniversalTime(); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    private static byte[] Raw(string name) => Encoding.Unicode.GetBytes(name);
    private static string Text(ImmutableArray<byte> raw) => Encoding.Unicode.GetString(raw.AsSpan());
    private static string Relative(AnalysisEntry entry) => Text(entry.RelativeName);

    private static string Join(string parent, string name)
    {
        if (parent.Length + name.Length + 1 > 32767) throw new IOException("Analysis path limit reached.");
        return parent.Length == 0 ? name : parent + "\\" + name;
    }

    /// <summary>Opens a name relative to its held parent, as the named object itself.</summary>
    private static SafeFileHandle OpenChild(SafeFileHandle parent, string name)
    {
        int status = NtFile.TryOpen(parent, name, NtFile.SYNCHRONIZE | NtFile.FILE_READ_ATTRIBUTES, NtFile.FILE_SHARE_ALL,
            NtFile.FILE_OPEN, NtFile.FILE_OPEN_REPARSE_POINT, out var handle, singleComponent: true);
        if (status >= 0) return handle;
        handle.Dispose();
        throw OpenError(status);
    }

    /// <summary>
    /// Opens a relative path below the root one component at a time. Every folder on the way must be
    /// a folder on the root's volume and no reparse point, so no link is ever followed.
    /// </summary>
    private SafeFileHandle OpenRelative(string relative, bool directory)
    {
        Guard();
        var parts = relative.Length == 0 ? [] : relative.Split('\\');
        SafeFileHandle? cursor = null;
        try
        {
            for (int i = 0; i < parts.Length; i++)
            {
                var opened = OpenChild(cursor ?? _root, parts[i]);
                cursor?.Dispose();
                cursor = opened;
                if (i == parts.Length - 1 && !directory) break;
                var facts = Read(cursor);
                if (facts.Kind != AnalysisKind.Directory) throw new AnalysisSourceChangedException();
                if (facts.Identity.VolumeSerial != _volume)
                    throw new AnalysisEntryUnavailableException(MeasurementState.Excluded, "source-mount-boundary");
            }
            if (cursor is null)
            {
                // The empty relative name is the root itself, opened again as the same object.
                int status = NtFile.TryOpen(_root, "", NtFile.SYNCHRONIZE | NtFile.FILE_READ_ATTRIBUTES, NtFile.FILE_SHARE_ALL,
                    NtFile.FILE_OPEN, NtFile.FILE_OPEN_REPARSE_POINT, out var self);
                if (status < 0) { self.Dispose(); throw OpenError(status); }
                return self;
            }
            var result = cursor; cursor = null; return result;
        }
        finally { cursor?.Dispose(); }
    }

    private static AnalysisEntryUnavailableException OpenError(int status) => status switch
    {
        // STATUS_OBJECT_NAME_NOT_FOUND, STATUS_OBJECT_PATH_NOT_FOUND, STATUS_DELETE_PENDING
        unchecked((int)0xC0000034) or unchecked((int)0xC000003A) or unchecked((int)0xC0000056)
            => new(MeasurementState.Changed, "entry-changed-before-observation") { HResult = status },
        _ => new(MeasurementState.Failed, "entry-metadata-unavailable") { HResult = status },
    };

    /// <summary>Times, attributes, sizes, links and identity, all read through the handle.</summary>
    private static Facts Read(SafeFileHandle handle)
    {
        var basic = NtFile.GetBasic(handle);
        StandardInformation standard;
        int status = NtQueryInformationFile(handle, out _, &standard, (uint)sizeof(StandardInformation), 5 /* FileStandardInformation */);
        if (status < 0) throw NtFile.Error(status, "Read the analysed object's sizes");
        var kind = NtFile.IsReparsePoint(basic.FileAttributes) ? AnalysisKind.Link
            : standard.Directory != 0 ? AnalysisKind.Directory : AnalysisKind.File;
        return new(ProtectedHexFile.Identity(handle), kind, standard.EndOfFile, standard.AllocationSize,
            standard.NumberOfLinks, basic.FileAttributes, basic.CreationTime, basic.LastWriteTime, basic.ChangeTime);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StandardInformation
    {
        public long AllocationSize;
        public long EndOfFile;
        public uint NumberOfLinks;
        public byte DeletePending;
        public byte Directory;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationFile(SafeFileHandle file, out IoStatus io, void* information, uint length, int kind);

    [StructLayout(LayoutKind.Sequential)]
    private struct IoStatus
    {
        public nint Status;
        public nint Information;
    }
}
