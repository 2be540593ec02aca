using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace LanteZo.Core.Analysis;

public sealed partial class UnixAnalysisBackend
{
    /// <summary>
    /// Lists one bound folder. The folder is re-validated and reopened beneath the root, checked
    /// against its recorded version, then read with readdir. Each child is opened without following
    /// links and stat'ed through its own descriptor; a child that cannot be observed comes back as
    /// an unavailable entry carrying the reason.
    /// </summary>
    private partial IEnumerable<AnalysisEntry> ChildrenCore(AnalysisEntry directory, Func<AnalysisEntry, bool>? mayMeasure, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(directory);
        Guard();
        if (directory.Kind != AnalysisKind.Directory) throw new ArgumentException("Only a folder has children.", nameof(directory));
        ValidateReadScope(directory);
        return ReadChildren(directory, mayMeasure, cancellation);
    }

    private IEnumerable<AnalysisEntry> ReadChildren(AnalysisEntry directory, Func<AnalysisEntry, bool>? mayMeasure, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        _beforeChildren?.Invoke(directory, cancellation);
        int listing = OpenRelative(directory.RelativeName.AsSpan(), true);
        int parent = -1;
        AnalysisNativeHandle? stream = null;
        try
        {
            var facts = Stat(listing);
            if (facts.Kind != AnalysisKind.Directory || !Same(directory, facts)) throw new AnalysisSourceChangedException();
            // macOS opens children by name relative to the folder, so it keeps a second descriptor.
            if (_mac) parent = OpenRelative(directory.RelativeName.AsSpan(), true);
            IntPtr opened = FdOpenDir(listing);
            if (opened == IntPtr.Zero) throw new IOException("The folder could not be listed.", new System.ComponentModel.Win32Exception(Marshal.GetLastPInvokeError()));
            // From here the directory stream owns the listing descriptor.
            var owner = _handleLeases[listing];
            _handleLeases.Remove(listing);
            stream = owner.TransferToDirectory(opened);
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                Guard();
                // readdir returns null both at the end and on error; only a cleared errno tells them apart.
                Marshal.SetLastPInvokeError(0);
                IntPtr record = _mac && RuntimeInformation.ProcessArchitecture != Architecture.Arm64 ? ReadDirMac(stream) : ReadDir(stream);
                if (record == IntPtr.Zero)
                {
                    int error = Marshal.GetLastPInvokeError();
                    if (error != 0) throw new IOException("The folder listing did not finish.", new System.ComponentModel.Win32Exception(error));
                    yield break;
                }
                byte[] raw = ReadName(record, _mac);
                if (raw.AsSpan().SequenceEqual("."u8) || raw.AsSpan().SequenceEqual(".."u8)) continue;
                byte type = Marshal.ReadByte(record, _mac ? 20 : 18);
                yield return ReadChild(directory, parent, raw, DirectoryEntryKind(type), mayMeasure, cancellation);
            }
        }
        finally
        {
            try { stream?.CloseChecked(); }
            finally
            {
                if (parent >= 0) Close(parent);
                Close(listing);
            }
        }
    }

    private AnalysisEntry ReadChild(AnalysisEntry directory, int parent, byte[] raw, AnalysisKind listed, Func<AnalysisEntry, bool>? mayMeasure, CancellationToken cancellation)
    {
        var relative = Join(directory.RelativeName.AsSpan(), raw).ToImmutableArray();
        int fd;
        try { fd = _mac ? OpenMacChild(parent, raw) : OpenRelative(relative.AsSpan(), false); }
        catch (AnalysisEntryUnavailableException unavailable)
        {
            return AnalysisEntry.Unavailable(relative, raw.ToImmutableArray(), "unix-bytes", listed, unavailable.State, unavailable.IssueCode);
        }
        catch (IOException)
        {
            return AnalysisEntry.Unavailable(relative, raw.ToImmutableArray(), "unix-bytes", listed, MeasurementState.Failed, "entry-metadata-unavailable");
        }
        try
        {
            Facts facts;
            try { facts = Stat(fd); }
            catch (IOException)
            {
                return AnalysisEntry.Unavailable(relative, raw.ToImmutableArray(), "unix-bytes", listed, MeasurementState.Failed, "entry-metadata-unavailable");
            }
            // A child on another device or mount is a boundary: it is named but not measured.
            if (facts.Device != _device || facts.Mount != _mount)
                return AnalysisEntry.Unavailable(relative, raw.ToImmutableArray(), "unix-bytes", facts.Kind, MeasurementState.Excluded, "source-mount-boundary");
            var entry = Bind(Entry(relative, raw, facts), directory.Ancestry);
            if (_observe is not null) entry = _observe(entry);
            if (mayMeasure is not null && mayMeasure(entry)) entry = ReadResourceAllocation(fd, entry, cancellation);
            return entry;
        }
        finally { Close(fd); }
    }

    [LibraryImport("libc", EntryPoint = "open", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int Open(string path, int flags);

    [LibraryImport("libc", EntryPoint = "openat", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int OpenAt(int directory, string name, int flags);

    [LibraryImport("libc", EntryPoint = "statx", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int Statx(int directory, string path, int flags, uint mask, byte* buffer);
}
