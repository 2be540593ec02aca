/*
 * Analyzes a selected file or folder on Linux or macOS through native descriptors. The constructor
 * opens the root without following a link, stats it, and records its device, mount and filesystem
 * capabilities. Every later lookup reopens a path relative to that root descriptor and compares
 * device and mount so that it stays on one filesystem. Each descriptor is leased in _handleLeases
 * and must go through Close, whose first failure poisons the instance through Guard. Directory
 * entries carry an ancestry chain keyed by a per-instance id, so ValidateReadScope can reopen and
 * recheck every ancestor before branches, containment checks or detailed reads rely on them.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Analysis;

public sealed partial class UnixAnalysisBackend : IAnalysisBackend, IDisposable, IAnalysisDetailedBackend, IAnalysisVolumeBackend
{
    /// <summary>
    /// Descriptor of the selected root. Every relative open starts from it, and a branch instance
    /// receives its own descriptor here.
    /// </summary>
    private readonly int _root;
    private bool _disposed;
    /// <summary>
    /// First exception raised by Close. Once it is set, Guard rethrows it on every later call, so
    /// one unconfirmed close disables the instance.
    /// </summary>
    private Exception? _closeFailure;
    private readonly Func<IntPtr, bool>? _nativeClose;
    /// <summary>
    /// Set only by the four-argument constructor. The branch constructor does not copy this or
    /// _observe, so a branch runs without them.
    /// </summary>
    private readonly Action<AnalysisEntry, CancellationToken>? _beforeChildren;
    private readonly Func<AnalysisEntry, AnalysisEntry>? _observe;
    /// <summary>
    /// Device and mount of the root. Each opened descriptor is compared against both values, and a
    /// mismatch is treated as a changed source or a mount boundary.
    /// </summary>
    private readonly ulong _device;
    private readonly ulong _mount;
    /// <summary>
    /// Set only for the filesystems accepted in the constructor. Without it, Identity values stay
    /// null, branches are refused and containment reports Unavailable.
    /// </summary>
    private readonly bool _identitySupported;
    private readonly bool _apfs;
    private readonly bool _wholeVolume;
    private readonly uint? _macVolumeFlags;
    /// <summary>
    /// The Darwin attribute bits requested by ReadResourceAllocation. ForkAttributes combines 0x4,
    /// 0x400, 0x1000 and 0x2000 into 0x3404.
    /// </summary>
    private const uint ReturnedAttributes = 0x8000_0000u;
    private const uint TotalAllocated = 0x4u;
    private const uint DataAllocated = 0x400u;
    private const uint ResourceLength = 0x1000u;
    private const uint ResourceAllocated = 0x2000u;
    private const uint ForkAttributes = TotalAllocated | DataAllocated | ResourceLength | ResourceAllocated;
    /// <summary>
    /// A 24-byte returned header plus four 64-bit values gives the 56-byte fork response (24 + 4 ×
    /// 8).
    /// </summary>
    private const int ReturnedHeaderBytes = 24;
    private const int ForkResponseBytes = 56;
    private readonly bool _mac = OperatingSystem.IsMacOS();
    /// <summary>
    /// Stays at 1 except on HFS, where the constructor sets 10,000,000 ticks (one second). On macOS
    /// any other value makes branches and containment walks refuse.
    /// </summary>
    private readonly ulong _modifiedPrecisionTicks = 1;
    /// <summary>
    /// Maps each open descriptor to the owner that closes it. Close removes the entry first, so a
    /// descriptor that is absent (already closed or handed to a branch) is ignored.
    /// </summary>
    private readonly Dictionary<int, AnalysisNativeHandle> _handleLeases = new();
    /// <summary>
    /// Fresh for every instance, including branches. Bind stamps it into ancestries, and
    /// ValidateReadScope rejects directories bound by any other instance.
    /// </summary>
    private readonly Guid _bindingId = Guid.NewGuid();
    /// <summary>
    /// Opens one direct child by name and checks that it is on the root's device and mount. The
    /// entry uses the name bytes as its relative name and is returned without an ancestry. The
    /// descriptor is closed in every case.
    /// </summary>
    internal AnalysisEntry ReadPanelChild(string name)
    {
        if(!AnalysisNames.IsOrdinaryChild(name,false))throw new AnalysisSourceChangedException();
        byte[] raw=Encoding.UTF8.GetBytes(name);
        int fd=_mac?OpenMacChild(_root,raw):OpenRelative(raw,false);
        try{var facts=Stat(fd);
            if(facts.Device!=_device||facts.Mount!=_mount)throw new AnalysisSourceChangedException();
            return Entry(raw.ToImmutableArray(),raw,facts);
        }finally{Close(fd);}
    }
    /// <summary>
    /// Walks the components from the root and reopens the accumulated path at each step, for
    /// example "a" then "a/b". Each directory is bound under its parent, checked with RequireMatch
    /// and revalidated. The last descriptor becomes the root of the new instance.
    /// </summary>
    internal UnixAnalysisBackend OpenBranch(IReadOnlyList<AnalysisBranchComponent> components, CancellationToken cancellation)
    {
        Guard(); AnalysisBranchComponent.Validate(components,false);
        // Branches need a non-cloud directory root with verified identity and, on macOS, full
        // timestamp precision, because ValidateReadScope depends on all three.
        if(RootEntry.Kind!=AnalysisKind.Directory||RootEntry.Cloud==true||!_identitySupported||_mac&&_modifiedPrecisionTicks!=1)
            throw new NotSupportedException("This source cannot verify a branch refresh.");
        ValidateReadScope(RootEntry);
        string relative=""; AnalysisEntry parent=RootEntry;
        for(int i=0;i<components.Count;i++){
            cancellation.ThrowIfCancellationRequested();
            var component=components[i];
            relative=relative.Length==0?component.Name:relative+"/"+component.Name;
            byte[] raw=Encoding.UTF8.GetBytes(relative);
            int fd=OpenRelative(raw,true);
            try{var facts=Stat(fd);
                if(facts.Device!=_device||facts.Mount!=_mount)throw new AnalysisSourceChangedException();
                var entry=Bind(Entry(raw.ToImmutableArray(),Encoding.UTF8.GetBytes(component.Name),facts),parent.Ancestry);
                component.RequireMatch(entry);
                parent=entry;
                ValidateReadScope(entry);
                if(i+1!=components.Count)continue;
                cancellation.ThrowIfCancellationRequested();
                // Moves the lease to the branch and then removes it from this map. Because of that
                // removal, the Close in finally skips the descriptor. If the branch constructor
                // throws first, finally still closes it.
                var owner=_handleLeases[fd];
                var branch=new UnixAnalysisBackend(this,fd,owner,facts,relative,component.Name);
                _handleLeases.Remove(fd);
                return branch;
            }finally{Close(fd);}
        }
        // Reached only when the component list is empty.
        throw new InvalidOperationException("A branch needs at least one directory component.");
    }
    /// <summary>
    /// Copies device, mount and capability fields from the parent. The locator is built by
    /// appending the relative path to the parent's canonical locator. The root entry has an empty
    /// relative name, so this branch's own relative opens start at the branch directory.
    /// </summary>
    private UnixAnalysisBackend(UnixAnalysisBackend parent, int descriptor, AnalysisNativeHandle owner, Facts facts, string relative, string name)
    {
        _root = descriptor; _device = parent._device; _mount = parent._mount;
        _identitySupported = parent._identitySupported; _apfs = parent._apfs;
        _modifiedPrecisionTicks = parent._modifiedPrecisionTicks; _macVolumeFlags = parent._macVolumeFlags;
        _nativeClose = parent._nativeClose; var path = parent.Root.CanonicalLocator.TrimEnd('/') + "/" + relative;
        Root = new("1", "file", path, path, $"{facts.Device:X}:{facts.Inode:X}:{facts.Mount:X}", IdentityAssurance.Verified, name)
        { Kind=AnalysisKind.Directory, NameRules=AnalysisNameRules.Unix, ConnectionIdentityReference=_bindingId.ToString("N") };
        RootEntry = Bind(Entry(ImmutableArray<byte>.Empty, Encoding.UTF8.GetBytes(name), facts), null);
        _handleLeases.Add(descriptor, owner);
    }
    /// <summary>
    /// On Linux, reports whether the root's mount has "/" as its root within the filesystem. It
    /// reads mountinfo only after fstatfs confirms the expected filesystem magic, finds the line
    /// beginning with the mount id and a space, and tests the fourth space-separated field. On
    /// macOS it returns true, and a mount id of 0 gives false.
    /// </summary>
    internal unsafe bool HasWholeCandidateMount()
    {
        Guard(); if (_mac) return true; if (_mount==0) return false;
        using var mounts=File.OpenRead("/proc/self/mountinfo"); byte* fs=stackalloc byte[512];
        if (FstatFs((int)mounts.SafeFileHandle.DangerousGetHandle(), fs) != 0 || *(long*)fs != 0x9fa0) return false;
        byte[] data=new byte[4096]; int length=0;
        while(true){int read=mounts.Read(data.AsSpan(length)); if(read==0)break; length+=read;
            if(length>1048576) return false; if(length==data.Length) Array.Resize(ref data,Math.Min(data.Length*2,1048577));}
        string prefix=_mount.ToString(CultureInfo.InvariantCulture)+" ";
        using var reader=new StringReader(Encoding.UTF8.GetString(data,0,length));
        for(string? line=reader.ReadLine();line!=null;line=reader.ReadLine())
            if(line.StartsWith(prefix,StringComparison.Ordinal)){var parts=line.Split(' ',5);return parts.Length==5 && parts[3]=="/";}
        return false;
    }
    internal bool IsDisposed => _disposed;
    public RootBinding Root { get; }
    public AnalysisEntry RootEntry { get; }
    /// <summary>
    /// Names the basis of the allocation measurement; Entry computes allocation as the block count
    /// times 512.
    /// </summary>
    public string Basis => _mac ? "darwin-stat-total-blocks-v1" : "linux-statx-blocks-v1";
    /// <summary>Opens either a regular file or folder with an empty backend policy.</summary>
    public UnixAnalysisBackend(string selectedRoot) : this(selectedRoot, null)
    {
    }

    /// <summary>Opens a regular file or folder with a fault-injected close operation.</summary>
    internal UnixAnalysisBackend(string selectedRoot, Func<IntPtr, bool>? nativeClose) : this(selectedRoot, nativeClose, null, null)
    {
    }

    /// <summary>
    /// Setup order matters. The platform and admission checks come first, then the canonical path
    /// is resolved and opened without following a link. The descriptor is leased only if the open
    /// succeeded; otherwise the acquired owner is disposed before the exception.
    /// </summary>
    internal unsafe UnixAnalysisBackend(string selectedRoot, Func<IntPtr, bool>? nativeClose, Action<AnalysisEntry, CancellationToken>? beforeChildren, Func<AnalysisEntry, AnalysisEntry>? observe)
    {
        _nativeClose = nativeClose; _beforeChildren = beforeChildren; _observe = observe;
        if (!OperatingSystem.IsLinux()&&!_mac) throw new PlatformNotSupportedException(); var admission = AnalysisAdmission.Refusal(); if (admission != null) throw new InvalidOperationException(admission);
        var canonical = UnixFiles.RealPath(selectedRoot) ?? throw new IOException("The selected root could not be resolved.");
        var owner = AnalysisNativeHandles.Acquire();
        _root = Open(canonical, _mac ? 0x01008104 : LinuxRootOpenFlags(RuntimeInformation.ProcessArchitecture));
        if (_root >= 0) _handleLeases.Add(_root, AnalysisNativeHandle.UnixFile(_root, owner, _nativeClose));
        else owner.Dispose();
        if(_root<0)throw new IOException("The selected directory could not be opened without following a link.");
        try{
            // Any failure from here on disposes the instance, which closes the leased root before
            // the exception propagates.
            var facts=Stat(_root); if(facts.Kind is not (AnalysisKind.File or AnalysisKind.Directory))throw new IOException("Select a regular file or folder for analysis.");
            _device=facts.Device; _mount=facts.Mount;
            // On macOS, the filesystem type from fstatfs decides APFS handling, identity support
            // and timestamp precision. The root counts as the whole volume only when it is a
            // directory whose canonical path equals the mount path.
            if(_mac){var system=MacFileSystem(_root,true); _macVolumeFlags=system.Flags; var fs=system.Type; _apfs=fs=="apfs"; _identitySupported=fs is "apfs"or "hfs"; _wholeVolume=facts.Kind==AnalysisKind.Directory && canonical==system.Root; _modifiedPrecisionTicks=fs=="hfs"?10_000_000UL:1UL;}
            else{byte* fs=stackalloc byte[512]; new Span<byte>(fs,512).Clear(); var magic=(ulong)(FstatFs(_root,fs)==0?*(long*)fs:0); _identitySupported=magic is 0xef53 or 0x01021994 or 0x58465342; _wholeVolume=magic==0xef53 && facts.Kind==AnalysisKind.Directory && facts.Inode==2;}
            // The label is the last path component, or the canonical path itself when that
            // component is empty: "/" trims to "" and so labels as "/".
            Root=new("1","file",selectedRoot,canonical,$"{_device:X}:{facts.Inode:X}:{_mount:X}",_identitySupported?IdentityAssurance.Verified:IdentityAssurance.Provisional,Path.GetFileName(canonical.TrimEnd('/'))is{Length:>0}name?name:canonical)
            { Kind=facts.Kind, NameRules=AnalysisNameRules.Unix, ConnectionIdentityReference=_bindingId.ToString("N") };
            RootEntry=Bind(Entry(ImmutableArray<byte>.Empty,Encoding.UTF8.GetBytes(Root.Label),facts),null);
            // Opens and closes "." through the same relative route used for every child, so a
            // failure of that route appears at construction rather than at first traversal.
            if(!_mac && facts.Kind==AnalysisKind.Directory){int rootProbe=OpenRelative(default,true); Close(rootProbe);}
        }catch{Dispose();throw;}
    }
    public IEnumerable<AnalysisEntry> Children(AnalysisEntry directory, CancellationToken cancellation) => ChildrenCore(directory, null, cancellation);
    /// <summary>
    /// Only directories get an ancestry link, which records this instance's id, relative name,
    /// identity, version and the parent link. Files are returned unchanged.
    /// </summary>
    private AnalysisEntry Bind(AnalysisEntry entry, AnalysisAncestry? parent) => entry.Kind == AnalysisKind.Directory ? entry with { Ancestry = new AnalysisAncestry(_bindingId, entry.RelativeName, entry.Identity, entry.Version, parent) } : entry;
    /// <summary>
    /// Classifies where another backend's root lies relative to this one. Type, device and mount
    /// are checked first. Both roots are re-stat'ed and a change throws. Identical directory
    /// identities are Covered. Otherwise the locator difference is walked component by component
    /// from this root.
    /// </summary>
    public AnalysisRootContainment ContainsRoot(IAnalysisBackend other)
    {
        Guard(); var admission=AnalysisAdmission.Refusal(); if(admission!=null)throw new InvalidOperationException(admission);
        if(other is not UnixAnalysisBackend verified)return AnalysisRootContainment.Unavailable;
        if(_device!=verified._device||_mount!=verified._mount)return AnalysisRootContainment.Disjoint;
        if(!Same(RootEntry,Stat(_root))||!verified.Same(verified.RootEntry,verified.Stat(verified._root)))throw new AnalysisSourceChangedException();
        if(!_identitySupported||!verified._identitySupported)return AnalysisRootContainment.Unavailable;
        if(RootEntry.Kind==AnalysisKind.Directory&&verified.RootEntry.Kind==AnalysisKind.Directory&&RootEntry.Identity==verified.RootEntry.Identity)return AnalysisRootContainment.Covered;
        if(RootEntry.Kind==AnalysisKind.Directory&&RootEntry.Cloud==true)return AnalysisRootContainment.Disjoint;
        bool exact=AnalysisRootPaths.TryRelative(Root,verified.Root,StringComparison.Ordinal,out var relative);
        // An exact ordinal match is tried first. On macOS only, a case-insensitive match is also
        // accepted, and a later identity mismatch then counts as Disjoint instead of Unavailable.
        if(!exact&&(!_mac||!AnalysisRootPaths.TryRelative(Root,verified.Root,StringComparison.OrdinalIgnoreCase,out relative)))return AnalysisRootContainment.Disjoint;
        if(relative.Length==0)return RootEntry.Identity==verified.RootEntry.Identity&&RootEntry.Version==verified.RootEntry.Version?AnalysisRootContainment.Covered:AnalysisRootContainment.Unavailable;
        if(_mac&&_modifiedPrecisionTicks!=1)return AnalysisRootContainment.Unavailable;
        var wire=relative.Split('/');
        if(wire.Any(component=>!AnalysisNames.IsOrdinaryChild(component,false)))return AnalysisRootContainment.Unavailable;
        var currentParent=RootEntry;
        string accumulated="";
        // Reopens each accumulated prefix, for example "a" then "a/b" for the relative path "a/b".
        // Intermediate prefixes must be directories; the final one may be a file.
        for(int i=0;i<wire.Length;i++){accumulated+=(i==0?"":"/")+wire[i];var raw=Encoding.UTF8.GetBytes(accumulated).ToImmutableArray();int probe=OpenRelative(raw.AsSpan(),i<wire.Length-1);AnalysisEntry child;try{child=Bind(Entry(raw,Encoding.UTF8.GetBytes(wire[i]),Stat(probe)),currentParent.Ancestry);}finally{Close(probe);}
            if(i<wire.Length-1){if(child.Kind!=AnalysisKind.Directory||child.Cloud==true)return AnalysisRootContainment.Unavailable;currentParent=child;continue;}
            // Revalidates the found directory itself, or its parent chain when the target is a
            // file, then re-stats the other root before comparing identity and version.
            ValidateReadScope(child.Kind==AnalysisKind.Directory?child:currentParent);
            if(!verified.Same(verified.RootEntry,verified.Stat(verified._root)))throw new AnalysisSourceChangedException();
            if(child.Identity!=verified.RootEntry.Identity)return exact?AnalysisRootContainment.Unavailable:AnalysisRootContainment.Disjoint;
            return child.Version==verified.RootEntry.Version?AnalysisRootContainment.Covered:AnalysisRootContainment.Unavailable;}
        return AnalysisRootContainment.Unavailable;
    }
    /// <summary>
    /// Requires a directory bound by this instance whose ancestry name matches its relative name.
    /// It then reopens every ancestor from the root, at most 257 levels, and compares kind, device,
    /// mount, identity and Version. Any difference throws AnalysisSourceChangedException, and each
    /// probe descriptor is closed.
    /// </summary>
    public void ValidateReadScope(AnalysisEntry directory)
    {
        Guard(); if(directory.Ancestry is not {}ancestry||ancestry.BindingId!=_bindingId||!ancestry.RelativeName.AsSpan().SequenceEqual(directory.RelativeName.AsSpan()))throw new AnalysisSourceChangedException();
        // With whole-second timestamps on macOS, only the root itself may be validated.
        if(_mac&&_modifiedPrecisionTicks!=1UL&&directory.RelativeName.Length>0)throw new IOException("Recursive scope-change detection is unqualified on this timestamp basis.");
        int budget=0; for(var ancestor=ancestry;ancestor is not null;ancestor=ancestor.Parent){
            if(++budget>257||ancestor.BindingId!=_bindingId) throw new AnalysisSourceChangedException();
            int fd=OpenRelative(ancestor.RelativeName.AsSpan(),true); try{var facts=Stat(fd);
                if(facts.Kind!=AnalysisKind.Directory||facts.Device!=_device||facts.Mount!=_mount||ancestor.Version!=Version(facts)||ancestor.Identity!=(_identitySupported?Identity(facts):null))throw new AnalysisSourceChangedException();
            }finally{Close(fd);}
        }
    }
    /// <summary>
    /// Identity is compared with null when identity is unsupported, matching how Entry stored it.
    /// </summary>
    private bool Same(AnalysisEntry entry, Facts f) => entry.Version == Version(f) && entry.Identity == (_identitySupported ? Identity(f) : null) && f.Device == _device && f.Mount == _mount;
    /// <summary>
    /// Size is known only for files. Allocation is the block count times 512, so 8 blocks give 4096
    /// bytes, and on macOS it is Unsupported when flag 0x40000000 is set. Created and changed times
    /// and their precisions are filled only with identity support, and each precision only when its
    /// time exists.
    /// </summary>
    private AnalysisEntry Entry(System.Collections.Immutable.ImmutableArray<byte> relative, byte[] raw, Facts f) => new(relative, Encoding.UTF8.GetString(raw), raw.ToImmutableArray(), f.Kind, _identitySupported ? Identity(f) : null, f.Kind == AnalysisKind.File ? AnalysisMeasurement.Known(f.Size) : AnalysisMeasurement.Missing(MeasurementState.Unsupported), f.HasAllocation && (!_mac || (f.Flags & 0x40000000) == 0) ? AnalysisMeasurement.Known((UInt128)f.Blocks * 512) : AnalysisMeasurement.Missing(MeasurementState.Unsupported), AnalysisMeasurement.Known(f.Links), Time(f.Modified, f.ModifiedNs), Version(f), _mac ? (f.Flags & 0x40000000) != 0 : null, _mac ? (f.Flags & 0x20) != 0 : null, "unix-bytes", DateTimeOffset.UtcNow, null, _modifiedPrecisionTicks)
    { CreatedUtc=_identitySupported ? f.Created : null, CreatedPrecisionTicks=_identitySupported && f.Created is not null ? _modifiedPrecisionTicks : null, ChangedUtc=_identitySupported ? Time(f.Changed,f.ChangedNs) : null, ChangedPrecisionTicks=_identitySupported && Time(f.Changed,f.ChangedNs) is not null ? _modifiedPrecisionTicks : null };
    /// <summary>
    /// Hex device and inode, for example "linux:803:1A" for device 0x803 and inode 0x1A.
    /// </summary>
    private string Identity(Facts f) => $"{(_mac?"darwin":"linux")}:{f.Device:X}:{f.Inode:X}";
    /// <summary>
    /// Built from device, inode, kind, size and change time. Modification time is not part of it.
    /// </summary>
    private static string Version(Facts f) => $"{f.Device:X}:{f.Inode:X}:{f.Kind}:{f.Size}:{f.Changed}:{f.ChangedNs}";
    /// <summary>
    /// Nanoseconds of 1,000,000,000 or more, or seconds outside the DateTimeOffset range, give
    /// null. Nanoseconds are truncated to ticks, so 123,456,789 ns adds 1,234,567 ticks.
    /// </summary>
    private static DateTimeOffset? Time(long seconds, uint ns) { if(ns>=1_000_000_000)return null; try{return DateTimeOffset.FromUnixTimeSeconds(seconds).AddTicks(ns/100);}catch(ArgumentOutOfRangeException){return null;} }
    internal static DateTimeOffset? StatxCreatedTime(uint mask,long seconds,uint ns)=>(mask&2048u)==0?null:Time(seconds,ns);
    /// <summary>
    /// Throws once the combined length would pass 262,144 bytes. A slash is inserted only after a
    /// non-empty parent: "a" and "b" give "a/b", while "" and "b" give "b".
    /// </summary>
    private static byte[] Join(ReadOnlySpan<byte> parent, ReadOnlySpan<byte> name) { if(parent.Length+name.Length+1>262144)throw new IOException("Analysis path limit reached."); var result=new byte[parent.Length+(parent.Length>0?1:0)+name.Length];parent.CopyTo(result); var offset=parent.Length; if(offset>0)result[offset++]=(byte)'/'; name.CopyTo(result.AsSpan(offset)); return result; }
    /// <summary>
    /// The open uses a string name, so raw bytes that do not round-trip through UTF-8, as well as
    /// empty, dotted, slashed or NUL-containing names, are rejected before any descriptor exists.
    /// </summary>
    private int OpenMacChild(int parent,ReadOnlySpan<byte> raw){
        Guard();
        string name=Encoding.UTF8.GetString(raw);
        bool invalid=raw.IsEmpty||raw.Contains((byte)'/')||raw.Contains((byte)0)||name=="."||name==".."||
            !Encoding.UTF8.GetBytes(name).AsSpan().SequenceEqual(raw);
        if(invalid)throw new IOException("This raw-name encoding has no qualified macOS traversal route.");
        var owner=AnalysisNativeHandles.Acquire();
        var descriptor=OpenAt(parent,name,0x01208004);
        if(descriptor<0){var e=Marshal.GetLastPInvokeError();owner.Dispose();throw OpenError(e);}
        _handleLeases.Add(descriptor,AnalysisNativeHandle.UnixFile(descriptor,owner,_nativeClose));
        return descriptor;
    }
    /// <summary>
    /// Returns a leased descriptor that the caller must Close. The path is NUL-terminated, and an
    /// empty path becomes ".".
    /// </summary>
    private unsafe int OpenRelative(ReadOnlySpan<byte> relative, bool directory)
    {
        Guard(); var nul=new byte[relative.Length==0?2:relative.Length+1]; if(relative.Length==0)nul[0]=(byte)'.';else relative.CopyTo(nul);
        if(!_mac){fixed(byte* p=nul){
            // The root can resolve to an object whose whole pathname contains a
            // symbolic-link inode. The descriptor is a directory root boundary,
            // not permission to ignore links beneath it. Link denial remains
            // enabled for every relative component, and every traversal must
            // remain inside the root's filesystem.
            var how=new OpenHow{Flags=(ulong)LinuxEntryOpenFlags(directory,RuntimeInformation.ProcessArchitecture),Mode=0,Resolve=0x8|0x4|0x2|0x1};
            var owner=AnalysisNativeHandles.Acquire();
            // On Linux, one openat2-style syscall resolves the whole relative path from _root with
            // the resolve restrictions set above. A negative result is disposed and mapped through
            // OpenError.
            var result=OpenAt2(437,_root,p,&how,(nuint)sizeof(OpenHow));
            if(result<0){var e=Marshal.GetLastPInvokeError();owner.Dispose();throw OpenError(e);}
            var descriptor=checked((int)result);
            _handleLeases.Add(descriptor,AnalysisNativeHandle.UnixFile(descriptor,owner,_nativeClose));
            return descriptor;
        }}
        // On macOS, the walk starts from a fresh descriptor for the root directory and then opens
        // each component from the previous cursor, closing the previous one after each step.
        var enumeratorOwner=AnalysisNativeHandles.Acquire();
        var cursor=OpenAt(_root,".",0x01100100);
        if(cursor<0)enumeratorOwner.Dispose();else _handleLeases.Add(cursor,AnalysisNativeHandle.UnixFile(cursor,enumeratorOwner,_nativeClose));
        if(cursor<0)throw new IOException("A directory descriptor could not be duplicated.");
        try{var parts=Encoding.UTF8.GetString(relative).Split('/',StringSplitOptions.RemoveEmptyEntries);
            // Splitting drops empty segments, so the rejoined bytes must equal the input. This
            // rejects "a//b", a leading or trailing slash, and names that are not valid UTF-8.
            if(relative.Length!=0 && !Encoding.UTF8.GetBytes(string.Join('/',parts)).AsSpan().SequenceEqual(relative))throw new IOException("This raw-name encoding has no qualified macOS traversal route.");
            // Intermediate components and directory targets take the directory flag. A final
            // non-directory target swaps one flag for two others instead.
            for(int i=0;i<parts.Length;i++){bool final=i==parts.Length-1;int flags=0x1000000|0x0100|0x0004;if(!final||directory)flags|=0x00100000;else flags=(flags&~0x0100)|0x00200000|0x00008000;
                var owner=AnalysisNativeHandles.Acquire();
                var opened=OpenAt(cursor,parts[i],flags);
                if(opened<0){var e=Marshal.GetLastPInvokeError();owner.Dispose();throw OpenError(e);}
                _handleLeases.Add(opened,AnalysisNativeHandle.UnixFile(opened,owner,_nativeClose));
                var previous=cursor;
                cursor=opened;
                Close(previous);
                var facts=Stat(cursor);
                // Each step is checked against the root's device and mount, so crossing onto
                // another filesystem stops the walk as an Excluded entry.
                if(facts.Device!=_device||facts.Mount!=_mount)throw new AnalysisEntryUnavailableException(MeasurementState.Excluded,"source-mount-boundary");
            }
            // Clearing cursor stops finally from closing the descriptor being returned.
            var result=cursor;cursor=-1;return result;
        }finally{if(cursor>=0)Close(cursor);}
    }
    /// <summary>
    /// Reads metadata into a zeroed 256-byte buffer at fixed offsets. On macOS it uses the fstat
    /// variant for the architecture, rejects negative size or block counts, takes Mount from the
    /// filesystem value and keeps the native flags. Checked casts of the nanosecond fields throw on
    /// out-of-range values.
    /// </summary>
    private unsafe Facts Stat(int fd)
    {
        byte* st=stackalloc byte[256]; new Span<byte>(st,256).Clear();
        if(_mac){if((RuntimeInformation.ProcessArchitecture==Architecture.Arm64?FstatMac(fd,st):FstatMac64(fd,st))!=0||*(long*)(st+0x60)<0||*(long*)(st+0x68)<0)throw new IOException("File metadata is unavailable.");
            var fs=MacFileSystem(fd); long nsec=*(long*)(st+0x58);var created=(fs.Type=="apfs"||fs.Type=="hfs")&&nsec>=0&&nsec<1_000_000_000?Time(*(long*)(st+0x50),(uint)nsec):null;return new((ulong)*(uint*)st,(ulong)*(long*)(st+8),fs.Device,Kind(*(ushort*)(st+4)),(ulong)*(long*)(st+0x60),(ulong)*(long*)(st+0x68),*(ushort*)(st+6),*(long*)(st+0x30),checked((uint)*(long*)(st+0x38)),*(long*)(st+0x40),checked((uint)*(long*)(st+0x48)),true,*(uint*)(st+0x74),created);}
        // statx on the descriptor itself with an empty path. The device is rebuilt from two 32-bit
        // halves, HasAllocation comes from a mask bit, and Flags is always 0 on Linux.
        if(Statx(fd,"",0x5900,0x1fc5,st)!=0)throw new IOException("File metadata is unavailable.");
        uint mask=*(uint*)st;
        // Type, links, modification and change times, inode, size and mount id
        // are mandatory identity/display inputs.
        const uint required=0x001|0x004|0x040|0x080|0x100|0x200|0x1000;
        if((mask&required)!=required||*(uint*)(st+0x78)>=1_000_000_000||*(uint*)(st+0x68)>=1_000_000_000)throw new IOException("Required metadata fields are unavailable.");
        return new((((ulong)*(uint*)(st+0x88))<<32)|*(uint*)(st+0x8c),(ulong)*(long*)(st+0x20),(ulong)*(long*)(st+0x90),Kind(*(ushort*)(st+0x1c)),(ulong)*(long*)(st+0x28),(ulong)*(long*)(st+0x30),*(uint*)(st+0x10),*(long*)(st+0x70),*(uint*)(st+0x78),*(long*)(st+0x60),*(uint*)(st+0x68),(mask&0x0400)!=0,0,StatxCreatedTime(mask,*(long*)(st+0x50),*(uint*)(st+0x58)));
    }
    /// <summary>
    /// Maps the POSIX file-type bits of the mode: 0x8000 is a file, 0x4000 a directory, 0xa000 a
    /// link, and anything else is Special.
    /// </summary>
    private static AnalysisKind Kind(ushort mode)=>(mode&0xf000)switch{0x8000=>AnalysisKind.File,0x4000=>AnalysisKind.Directory,0xa000=>AnalysisKind.Link,_=>AnalysisKind.Special};
    private static AnalysisKind DirectoryEntryKind(byte type)=>type switch{0=>AnalysisKind.Unknown,4=>AnalysisKind.Directory,8=>AnalysisKind.File,10=>AnalysisKind.Link,_=>AnalysisKind.Special};
    /// <summary>
    /// Maps open errors by code: 18 gives Excluded at the mount boundary, 2 and 20 give Changed,
    /// and one platform-specific pair (62/70 on macOS, 40/116 on Linux) also gives Changed. Every
    /// other code gives Failed. The code is kept in HResult.
    /// </summary>
    private AnalysisEntryUnavailableException OpenError(int error)=>error switch{18=>new(MeasurementState.Excluded,"source-mount-boundary"){HResult=error},2 or 20=>new(MeasurementState.Changed,"entry-changed-before-observation"){HResult=error},_ when error==(_mac?62:40)||error==(_mac?70:116)=>new(MeasurementState.Changed,"entry-changed-before-observation"){HResult=error},_=>new(MeasurementState.Failed,"entry-metadata-unavailable"){HResult=error}};
    /// <summary>
    /// Returns null without identity support, for a cloud root, or when the held-descriptor query
    /// yields nothing. The volume key combines platform, device and mount.
    /// </summary>
    AnalysisVolumeCapacity? IAnalysisVolumeBackend.ReadVolumeCapacity(CancellationToken cancellation)
    {
        Guard();cancellation.ThrowIfCancellationRequested();
        if(!_identitySupported||RootEntry.Cloud==true)return null;
        var r=FileSystemCapacity.QueryHeldUnixVolume(_root,_apfs);cancellation.ThrowIfCancellationRequested();
        if(r is not {} space)return null;
        return new($"{(_mac?"darwin":"linux")}:{_device:X}:{_mount:X}",DateTimeOffset.UtcNow,space.Total,space.Used,space.Free,space.Available,_wholeVolume,space.MayShareCapacity);
    }
    private string FolderPath(ReadOnlySpan<byte> relative) => relative.Length==0 ? Root.CanonicalLocator : Root.CanonicalLocator.TrimEnd('/')+"/"+Encoding.UTF8.GetString(relative);
    /// <summary>
    /// Reads the fstatfs buffer: a NUL-terminated type name of up to 16 bytes, an optional mount
    /// path of up to 1024 bytes, a device value and flags. An empty type name throws IOException.
    /// </summary>
    private static unsafe (ulong Device,string Type,string? Root,uint Flags) MacFileSystem(int fd,bool readMountRoot=false)
    {byte* st=stackalloc byte[4096];new Span<byte>(st,4096).Clear();
        if((RuntimeInformation.ProcessArchitecture==Architecture.Arm64?FstatFs(fd,st):FstatFsMac64(fd,st))!=0)throw new IOException("Filesystem binding is unavailable.");
        var span=new ReadOnlySpan<byte>(st+0x48,16);int length=span.IndexOf((byte)0);if(length<=0)throw new IOException("Filesystem type is unavailable.");
        string? root=null;
        if(readMountRoot){var pathSpan=new ReadOnlySpan<byte>(st+0x58,1024);int pathLength=pathSpan.IndexOf((byte)0);
            if(pathLength>0)root=Encoding.UTF8.GetString(pathSpan.Slice(0,pathLength));}
        return((ulong)*(long*)(st+0x30),Encoding.ASCII.GetString(span.Slice(0,length)),root,*(uint*)(st+0x40));
    }
    /// <summary>
    /// On Arm64 the plain entry points are used; elsewhere the $INODE64 variants are used.
    /// </summary>
    [DllImport("libc",EntryPoint="fstat",ExactSpelling=true)] private static extern unsafe int FstatMac(int fd,byte* buffer);
    [DllImport("libc",EntryPoint="fstat$INODE64",ExactSpelling=true)] private static extern unsafe int FstatMac64(int fd,byte* buffer);
    [DllImport("libc",EntryPoint="fstatfs",ExactSpelling=true)] private static extern unsafe int FstatFs(int fd,byte* buffer);
    [DllImport("libc",EntryPoint="fstatfs$INODE64",ExactSpelling=true)] private static extern unsafe int FstatFsMac64(int fd,byte* buffer);
    /// <summary>
    /// Reads a name from a native directory record whose length sits at offset 16. On macOS the
    /// name starts at 21 with an explicit length; on Linux it starts at 19 and ends at the first
    /// NUL inside the record. The name must end before the record does: a 32-byte macOS record
    /// allows at most 10 bytes.
    /// </summary>
    internal static unsafe byte[] ReadName(IntPtr record,bool mac){byte* p=(byte*)record;int reclen=*(ushort*)(p+16);int start=mac?21:19;if(reclen<=start)throw new InvalidDataException("Invalid native directory record.");int length=mac?*(ushort*)(p+18):new ReadOnlySpan<byte>(p+start,reclen-start).IndexOf((byte)0);if(length<0||length>=reclen-start||length>65536)throw new InvalidDataException("Invalid native directory name.");return new ReadOnlySpan<byte>(p+start,length).ToArray();}
    private void Guard()
    {
        ObjectDisposedException.ThrowIf(_disposed,this);
        if(_closeFailure is {} confirmed)throw AnalysisCloseUnconfirmedException.From(confirmed);
    }
    /// <summary>
    /// Idempotent. The instance is marked disposed before closing, so later calls return at once.
    /// Every remaining lease is attempted, close failures are aggregated, and otherwise an earlier
    /// retained close failure is rethrown.
    /// </summary>
    public void Dispose()
    {
        if(_disposed)return;
        _disposed=true;List<Exception>? failures=null;
        foreach(var descriptor in _handleLeases.Keys.ToArray())
        {
            try{Close(descriptor);}
            catch(Exception exception){(failures??=new()).Add(exception);}
        }
        if(failures!=null)throw new AggregateException(failures);
        if(_closeFailure is {} retained)throw AnalysisCloseUnconfirmedException.From(retained);
    }
    /// <summary>
    /// The lease is removed before closing, so a failed close is not retried. Only the first
    /// failure is retained for Guard.
    /// </summary>
    private void Close(int fd)
    {
        if(!_handleLeases.Remove(fd,out var owner))return;
        try{owner.CloseChecked();}catch(Exception exception){_closeFailure??=exception;throw;}
    }
    // Linux open-how has a defined flag layout; the generic bits are not a
    // forward-compatible subset for every architecture.
    internal static int LinuxRootOpenFlags(Architecture architecture)
        => 0x280000 | LinuxOpenFlags.ForArchitecture(architecture).NoFollow;
    /// <summary>
    /// Directory opens combine close-on-exec, directory and no-follow flags for the architecture;
    /// other opens use the same fixed base as the root plus no-follow.
    /// </summary>
    internal static int LinuxEntryOpenFlags(bool directory,Architecture architecture)
    { var arch=LinuxOpenFlags.ForArchitecture(architecture); int directoryFlag=arch.Directory,noFollow=arch.NoFollow;
        return directory ? LinuxOpenFlags.CloseOnExec|directoryFlag|noFollow : 0x280000|noFollow; }

    [LibraryImport("libc",EntryPoint="syscall",SetLastError=true)]
    private static unsafe partial long OpenAt2(long number,int fd,byte* path,OpenHow* how,nuint size);
    [LibraryImport("libc",EntryPoint="fdopendir",SetLastError=true)]
    private static partial IntPtr FdOpenDir(int fd);
    [LibraryImport("libc",EntryPoint="readdir",SetLastError=true)]
    private static partial IntPtr ReadDir(SafeHandle stream);
    [LibraryImport("libc",EntryPoint="readdir$INODE64",SetLastError=true)]
    private static partial IntPtr ReadDirMac(SafeHandle stream);
    /// <summary>
    /// Declared only on APFS, matching when ReadResourceAllocation attaches a result.
    /// </summary>
    string? IAnalysisDetailedBackend.ExtraAllocationBasis=>_apfs?"apfs-resource-fork-allocation-v1":null;
    AnalysisEntry IAnalysisDetailedBackend.ReadDetailedRoot(CancellationToken cancellation){Guard();return ReadResourceAllocation(_root,RootEntry,cancellation);}
    /// <summary>
    /// The measure filter is forwarded only on APFS; elsewhere null is passed.
    /// </summary>
    IEnumerable<AnalysisEntry> IAnalysisDetailedBackend.ReadDetailedChildren(AnalysisEntry directory,Func<AnalysisEntry,bool> mayMeasure,CancellationToken cancellation)=>ChildrenCore(directory,_apfs?mayMeasure:null,cancellation);
    /// <summary>
    /// Returns the entry unchanged unless it is an included, non-cloud regular file on APFS.
    /// Otherwise it always attaches a resource-fork extra. The extra starts as Unsupported and is
    /// queried only for uncompressed files with an identity and a known allocation.
    /// </summary>
    private unsafe AnalysisEntry ReadResourceAllocation(int fd,AnalysisEntry file,CancellationToken cancellation)
    {
        if(!_apfs||file is null||file.Kind!=AnalysisKind.File||!file.IncludedByPolicy||file.Cloud==true)return file!;
        var state=AnalysisMeasurement.Missing(MeasurementState.Unsupported); // APFS, but the object class may not carry this attribute group.
        if(file.Compressed==false&&file.Identity is not null&&file.Allocation.Value is {} reportedLocal)
        {
            cancellation.ThrowIfCancellationRequested();
            var list=new DarwinAttributeList{BitmapCount=5,Common=ReturnedAttributes,File=ForkAttributes};
            // The response buffer is pinned only for the native call, and the error code is
            // captured immediately after it.
            Span<byte> response=stackalloc byte[ForkResponseBytes];response.Clear();int status;fixed(byte* pointer=&response.GetPinnableReference()){status=FGetAttrList(fd,&list,pointer,(nuint)response.Length,4);}
            int error=status==0?0:Marshal.GetLastPInvokeError();cancellation.ThrowIfCancellationRequested();
            if(status==0){state=ParseResourceAllocation(response,reportedLocal);
                // One final handle witness. A changed object or base allocation
                // invalidates the returned allocation and leaves only this
                // secondary extra unavailable.
                try{var facts=Stat(fd);if(!Same(file,facts)||!facts.HasAllocation||reportedLocal!=(UInt128)facts.Blocks*512||(facts.Flags&(0x40000000u|0x20u))!=0)state=AnalysisMeasurement.Missing(MeasurementState.Changed);}
                catch(IOException){state=AnalysisMeasurement.Missing(MeasurementState.Failed);}
            }
            else if(error is 22 or 45 or 78)state=AnalysisMeasurement.Missing(MeasurementState.Unsupported);
            else state=AnalysisMeasurement.Missing(error==70?MeasurementState.Timeout:MeasurementState.Failed);
        }
        return file with{ExtraAllocation=new("resource-fork","apfs-resource-fork-allocation-v1","APFS fgetattrlist resource fork allocation",state,true)};
    }
    /// <summary>
    /// Checks the header in order. A length below 24 or beyond the buffer gives Failed. Unexpected
    /// returned attribute words give Unsupported. A length other than 56 gives Failed. Then four
    /// non-negative 64-bit values are read.
    /// </summary>
    internal static AnalysisMeasurement ParseResourceAllocation(ReadOnlySpan<byte> response,UInt128 reported)
    {
        var failed=AnalysisMeasurement.Missing(MeasurementState.Failed);var unsupported=AnalysisMeasurement.Missing(MeasurementState.Unsupported);
        if(response.Length<ReturnedHeaderBytes)return failed;
        uint length=BinaryPrimitives.ReadUInt32LittleEndian(response);if(length<24||length>response.Length)return failed;
        if(BinaryPrimitives.ReadUInt32LittleEndian(response[4..])!=ReturnedAttributes||BinaryPrimitives.ReadUInt32LittleEndian(response[8..])!=0||BinaryPrimitives.ReadUInt32LittleEndian(response[12..])!=0||BinaryPrimitives.ReadUInt32LittleEndian(response[20..])!=0)return unsupported;
        if(BinaryPrimitives.ReadUInt32LittleEndian(response[16..])!=ForkAttributes)return unsupported;
        if(length!=ForkResponseBytes)return failed;
        long dataAttrLength=BinaryPrimitives.ReadInt64LittleEndian(response[24..]),dataLength=BinaryPrimitives.ReadInt64LittleEndian(response[32..]);
        long resourceAttrLength=BinaryPrimitives.ReadInt64LittleEndian(response[40..]),resourceAllocated=BinaryPrimitives.ReadInt64LittleEndian(response[48..]);
        if(dataAttrLength<0||dataLength<0||resourceAttrLength<0||resourceAllocated<0)return failed;
        // The total allocation must match the reported one and equal the data
        // allocation plus the resource fork allocation.
        if((UInt128)dataAttrLength!=reported||(UInt128)dataLength+(UInt128)resourceAllocated!=reported)return unsupported;
        return AnalysisMeasurement.Known((UInt128)resourceAllocated);
    }
    [LibraryImport("libc",SetLastError=true,EntryPoint="fgetattrlist")]
    private static unsafe partial int FGetAttrList(int fd,DarwinAttributeList* list,byte* response,nuint capacity,nuint options);
    private sealed record Facts(ulong Device,ulong Inode,ulong Mount,AnalysisKind Kind,ulong Size,ulong Blocks,uint Links,long Modified,uint ModifiedNs,long Changed,uint ChangedNs,bool HasAllocation,uint Flags,DateTimeOffset? Created=null);
    private partial IEnumerable<AnalysisEntry> ChildrenCore(AnalysisEntry directory,Func<AnalysisEntry,bool>? mayMeasure,CancellationToken cancellation);
    /// <summary>
    /// Native attribute request layout: a count of 5 bitmaps, a reserved field, then the common,
    /// volume, directory, file and fork bitmaps in that order.
    /// </summary>
    private struct DarwinAttributeList
    {
        internal ushort BitmapCount;
        internal ushort Reserved;
        internal uint Common;
        internal uint Volume;
        internal uint Directory;
        internal uint File;
        internal uint Fork;
    }
    /// <summary>
    /// Three 64-bit fields whose total size is passed with the syscall, so the field order and
    /// widths must stay as declared.
    /// </summary>
    private struct OpenHow
    {
        public ulong Flags;
        public ulong Mode;
        public ulong Resolve;
    }
}
