/*
 * Reads and sets the Finder Hidden bit on one file or folder, addressed as a name inside an opened
 * parent directory so that links are never followed. Observe and Set both work only on macOS arm64
 * and run their work through MacMaterializationPolicy.Run. Set reads the entry, writes the new
 * flags from that reading, and reads the entry again. It then sorts the outcome into success, a
 * definite failure, or an UncertainException when the effect cannot be pinned down. ReadEntry
 * accepts the flags only after a stat of the entry, taken before and after the attribute read,
 * shows the same result.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.FileSystem;

/// <summary>macOS Finder Hidden flag primitive, byte-grounded by repeated reads.</summary>
internal static partial class MacFinderHidden
{
    internal const uint Hidden = 0x00008000;
    private const uint CommonFlags = 0x00040000;
    private const uint ReturnedAttributes = 0x80000000;
    private const nuint NoFollow = 1;
    private const uint NoFollowAny = 0x00000800;
    private const int SearchDirectory = 0x40100000; // O_SEARCH|O_DIRECTORY
    private const int CloseOnExec = unchecked((int)0x01000000);
    private const int OpenNoFollow = 0x00000100;

    [LibraryImport("libc", EntryPoint = "open", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int Open(string path, int flags);

    [LibraryImport("libc", EntryPoint = "getattrlistat", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int GetAttrListAt(
        SafeFileHandle parent,
        string name,
        AttrList* list,
        uint* data,
        nuint length,
        nuint options);

    [LibraryImport("libc", EntryPoint = "setattrlistat", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int SetAttrListAt(
        SafeFileHandle parent,
        string name,
        AttrList* list,
        uint* data,
        nuint length,
        uint options);

    /// <summary>Reads the Finder Hidden flag; null when unsupported, a link, or unreadable.</summary>
    internal static bool? Observe(string path, CancellationToken ct)
    {
        if (!OperatingSystem.IsMacOS()
            || RuntimeInformation.ProcessArchitecture != Architecture.Arm64)
            return null;
        // Every failure, including the fallback delegate's result, maps to a null Value, so
        // callers see only true, false or null.
        return MacMaterializationPolicy.Run(
            ct,
            () =>
            {
                try
                {
                    using SafeFileHandle parent = OpenParent(path, out string leaf);
                    var observed = ReadEntry(parent, leaf);
                    // A link reports null rather than a flag, because ReadEntry never queries
                    // attributes for links.
                    return new HiddenObservation(observed.Identity.IsLink ? null : (observed.Flags & Hidden) != 0);
                }
                catch (Exception ex) when (ex is IOException or NotSupportedException
                    or EntryPointNotFoundException or DllNotFoundException)
                {
                    return new HiddenObservation(null);
                }
            },
            static (_, _) => new HiddenObservation(null)).Value;
    }

    /// <summary>Applies the Finder Hidden flag; returns false when the item is a link and was left alone.</summary>
    internal static bool Set(string path, bool hidden, CancellationToken ct)
    {
        if (!OperatingSystem.IsMacOS()
            || RuntimeInformation.ProcessArchitecture != Architecture.Arm64)
            throw new NotSupportedException("Changing Finder Hidden requires the macOS arm64 flag route.");
        bool dispatched = false;
        // CancellationToken.None goes to the policy, and ct is checked by hand inside, so
        // cancellation can stop the work only before the native setter is dispatched.
        return !MacMaterializationPolicy.Run(
            CancellationToken.None,
            () =>
    {
        ct.ThrowIfCancellationRequested();
        using SafeFileHandle parent = OpenParent(path, out string leaf);
        var before = ReadEntry(parent, leaf);
        // A link is left alone and reported through SkippedLink, which makes Set return false.
        if (before.Identity.IsLink)
            return new Result(true);
        if (!before.Identity.IsRegular && !before.Identity.IsDirectory)
            throw new NotSupportedException("Finder Hidden can be changed on files and folders.");
        uint target = WithFlag(before.Flags, hidden);
        // When the bit already has the wanted value, no call is made and Set returns true.
        if (target == before.Flags)
            return new Result(false);
        ct.ThrowIfCancellationRequested();
        // Re-stats just before writing, so an entry swapped since the read causes a plain
        // IOException with nothing written.
        if (UnixFiles.StatChild(parent, leaf) != before.Identity)
            throw new IOException("The object changed before Finder Hidden could be set.");
        // From here on a failure may have reached the native setter, so the fallback reports it as
        // uncertain rather than as a plain failure.
        dispatched = true;
        int result;
        try
        {
            // The new flags are built from the flags just read, so other flag bits are written
            // back unchanged.
            result = SetAt(parent, leaf, before.Flags, hidden);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            dispatched = false;
            throw new NotSupportedException("The native Finder Hidden setter is unavailable.", ex);
        }
        // Errno is captured at once, because the ReadEntry calls below make further P/Invoke calls
        // that would replace it.
        int error = result == 0 ? 0 : Marshal.GetLastPInvokeError();
        (UnixStat Identity, uint Flags) after;
        try
        {
            after = ReadEntry(parent, leaf);
        }
        catch (IOException)
        {
            throw new UncertainException("Finder Hidden could not be verified after the call.");
        }
        // The entry counts as stable only if its identity, type, mode and owner all match the
        // reading taken before the call.
        bool stable = after.Identity.Identity == before.Identity.Identity
            && after.Identity.IsDirectory == before.Identity.IsDirectory
            && after.Identity.IsRegular == before.Identity.IsRegular
            && after.Identity.Mode == before.Identity.Mode
            && after.Identity.Owner == before.Identity.Owner;
        // A verified target state is success even if the call returned an error.
        if (stable && after.Flags == target)
            return new Result(false);
        // A reported error with flags still at their old value is a definite failure; for example,
        // target 0x8001 with flags still 0x1 throws the errno.
        if (error != 0 && stable && after.Flags == before.Flags)
            throw Failed("Change Finder Hidden", error);
        throw new UncertainException(
            "The object, mode or flags changed during the Finder Hidden call. Inspect its current state.");
    },
            (_, reason) =>
            {
                // Before dispatch the fallback raises IOException; after it, UncertainException,
                // because the flags may already have changed.
                if (dispatched)
                    throw new UncertainException(reason);
                throw new IOException(reason);
            }).SkippedLink;
    }

    /// <summary>
    /// Sets or clears only the Hidden bit, for example (0x1, true) gives 0x8001 and (0x8001, false)
    /// gives 0x1.
    /// </summary>
    internal static uint WithFlag(uint flags, bool hidden) =>
        hidden ? flags | Hidden : flags & ~Hidden;

    internal static int SetAt(SafeFileHandle parent, string leaf, uint observedFlags, bool hidden) =>
        SetFlagsAt(parent, leaf, WithFlag(observedFlags, hidden));

    internal static unsafe int SetFlagsAt(SafeFileHandle parent, string leaf, uint flags)
    {
        // Requests only the common flags attribute and passes its four-byte value, with the option
        // that refuses to follow any link.
        var list = new AttrList { Count = 5, Common = CommonFlags };
        return SetAttrListAt(
            parent, leaf, &list,
            &flags, 4, NoFollowAny);
    }

    private static SafeFileHandle OpenParent(string path, out string leaf)
    {
        // The leaf is taken from the path after trimming a trailing separator, so "/tmp/box/item/"
        // gives leaf "item" and parent "/tmp/box", while "/" gives an empty leaf and is rejected.
        PathUtil.RefuseAmbiguousUnixName(path);
        string trimmed = Path.TrimEndingDirectorySeparator(path);
        leaf = Path.GetFileName(trimmed);
        if (!Path.IsPathFullyQualified(path) || leaf is "" or "." or ".."
            || Path.GetDirectoryName(trimmed) is not { } parentPath)
            throw new NotSupportedException("Finder Hidden requires an exact original file or folder name.");
        // The parent is opened as a directory without following a final link, and the returned
        // handle owns the descriptor.
        int fd = Open(parentPath, SearchDirectory | CloseOnExec | OpenNoFollow);
        if (fd < 0)
            throw Failed("Open the Finder Hidden parent", Marshal.GetLastPInvokeError());
        return new SafeFileHandle(fd, true);
    }

    private static unsafe (UnixStat Identity, uint Flags) ReadEntry(
        SafeFileHandle parent,
        string leaf)
    {
        UnixStat observed = UnixFiles.StatChild(parent, leaf)
            ?? throw new IOException("The original Finder Hidden item is unavailable.");
        // A link returns flags 0 without an attribute query.
        if (observed.IsLink)
            return (observed, 0);
        var list = new AttrList
        {
            Count = 5,
            Common = ReturnedAttributes | CommonFlags
        };
        // The buffer holds seven words: the returned length, a five-word returned-attribute set,
        // and the flags in the last word.
        uint* data = stackalloc uint[7];
        if (GetAttrListAt(
                parent,
                leaf,
                &list,
                data,
                7 * sizeof(uint),
                NoFollow) != 0)
            throw Failed("Read Finder Hidden flags", Marshal.GetLastPInvokeError());
        // The flags are trusted only if the full 28 bytes came back, the returned set includes the
        // flags, and a second stat matches the first.
        if (data[0] != 7 * sizeof(uint) || (data[1] & CommonFlags) == 0
            || UnixFiles.StatChild(parent, leaf) != observed)
            throw new IOException("The original Finder Hidden flags could not be corroborated.");
        return (observed, data[6]);
    }

    /// <summary>
    /// The errno is also passed as the exception's HResult.
    /// </summary>
    private static IOException Failed(string action, int error) =>
        new($"{action} failed (errno {error}).", error);

    /// <summary>The outcome of a Finder Hidden change could not be confirmed.</summary>
    internal sealed class UncertainException : IOException
    {
        public UncertainException(string message) : base(message)
        {
        }
    }

    private sealed record Result(bool SkippedLink);
    private sealed record HiddenObservation(bool? Value);
    /// <summary>
    /// Its layout has a bitmap count, a reserved field and five attribute group masks, and both
    /// native calls receive it by pointer.
    /// </summary>
    private struct AttrList
    {
        public ushort Count;
        public ushort Reserved;
        public uint Common;
        public uint Volume;
        public uint Directory;
        public uint File;
        public uint Fork;
    }
}
