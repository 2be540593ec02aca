/*
 * Checks, applies and journals one reviewed Registry change under HKCU. Problem checks the shape
 * of a change, and Apply checks it again. Apply then compares the live value bytes or the subtree
 * digest with what review captured before it writes, using raw advapi32 calls and reading every
 * written value back. Key copies and deletions walk a RegistryTree scanned again at apply time: a
 * copy that fails removes its new root, while a deletion that fails reports how far it got.
 * RegistryChangeExecutor journals the intent, calls Apply and maps each exception to a step
 * outcome.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

public static partial class RegistryChangeRunner
{
    /// <summary>
    /// Raw values passed to or compared with the native calls below; each is named after its Win32
    /// counterpart.
    /// </summary>
    private const uint CreatedNewKey = 1, OpenLink = 0x8, Delete = 0x10000, KeyAllAccess = 0xF003F;
    /// <summary>
    /// One of these is OR'd into an access mask to choose the 64-bit or 32-bit Registry view; see
    /// ViewFlag.
    /// </summary>
    private const uint Wow64Key64 = 0x100, Wow64Key32 = 0x200;
    /// <summary>
    /// Length limits, in characters, that Problem applies to key names and value names.
    /// </summary>
    private const int MaximumKeyName = 255, MaximumValueName = 16383;

    /// <summary>A change refused before anything was written.</summary>
    public sealed class RefusedException(string message) : IOException(message);

    /// <summary>A change that stopped after it had written part of its work.</summary>
    public sealed class PartlyAppliedException(string message, Exception inner) : IOException(message, inner);

    /// <summary>Adds the Registry job to the job dispatch; registering again changes nothing.</summary>
    public static void Register() =>
        JobExecutors.ExtraExecutors.TryAdd(JobKind.Registry, static (job, _, _, journal) => new RegistryChangeExecutor(job, journal));

    /// <summary>
    /// Why a change is not one the runner applies, or null: each action carries what it needs
    /// (the captured value, the desired one, the reviewed subtree digest, a target), names one key
    /// or value without a path in it, and writes only to ordinary keys of the current user (HKCU
    /// outside its merged classes view), as the terminal reviews them.
    /// </summary>
    public static string? Problem(RegistryChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        // A null TargetKey passes this test; whether a copy or move has its target is checked
        // further down.
        if (change.Key.Scheme != "reg" || change.TargetKey is { Scheme: not "reg" })
            return "A Registry change names Registry keys only.";
        // A value name may be empty, which means the default value, so only its length and NUL
        // characters are checked; a 16384-character name is refused.
        if (change.Name.Length > MaximumValueName || change.Name.Contains('\0')
            || change.TargetName is { } target && (target.Length > MaximumValueName || target.Contains('\0')))
            return "A Registry name is too long or holds a NUL character.";
        // For these actions Name is a subkey name and must be one path segment; for the others it
        // names a value.
        var keyChange = change.Action is RegistryAction.CreateKey or RegistryAction.RenameKey
            or RegistryAction.CopyKey or RegistryAction.DeleteKey;
        if (keyChange && KeyNameProblem(change.Name) is { } name) return name;
        // What the change writes: the key itself, or the target of a copy or move.
        var written = change.Action is RegistryAction.CopyValue or RegistryAction.CopyKey
            or RegistryAction.MoveValue ? change.TargetKey : change.Key;
        // The && binds tighter than ||, so TargetName is required only for copies and moves;
        // written is null only when one of them lacks a TargetKey.
        if (written is null || change.Action is RegistryAction.CopyValue or RegistryAction.CopyKey or RegistryAction.MoveValue
            && change.TargetName is null)
            return "A copy or move of a Registry item needs its target.";
        // Checks every key that is written: the parent, then the subkey involved (TargetName for a
        // copy, Name otherwise), and for a move also the source, whose old value is deleted.
        // CreateKey with Key HKCU\Software and Name Foo checks HKCU\Software and
        // HKCU\Software\Foo.
        if (!CurrentUserWritable(written.Path)
            || keyChange && !CurrentUserWritable(Join(written.Path, change.Action == RegistryAction.CopyKey ? change.TargetName! : change.Name))
            || change.Action == RegistryAction.MoveValue && !CurrentUserWritable(change.Key.Path))
            return "Registry changes are made under HKCU only, outside its merged classes view.";
        // The first case whose guard holds returns, so the order sets which message wins; a Set
        // without Expected is a create, which only needs Desired.
        switch (change.Action)
        {
            case RegistryAction.Set when change.Desired is null:
                return "A Registry value change needs the value to write.";
            case RegistryAction.Delete or RegistryAction.CopyValue or RegistryAction.MoveValue when change.Expected is null:
                return "A Registry value change needs the value captured at review.";
            case RegistryAction.RenameKey or RegistryAction.CopyKey or RegistryAction.DeleteKey when string.IsNullOrEmpty(change.TreeDigest):
                return "A Registry key change needs the subtree digest captured at review.";
            case RegistryAction.RenameKey when change.TargetName is null:
                return "A Registry key rename needs its new name.";
            // Reached for a rename only when TargetName is non-null, because the previous case
            // returns otherwise; a copy's TargetName was required above.
            case RegistryAction.RenameKey or RegistryAction.CopyKey when KeyNameProblem(change.TargetName!) is { } targetName:
                return targetName;
            // Names compare ignoring case, so Run and RUN under one key are the same item; a
            // rename without a TargetKey is always within its own key.
            case RegistryAction.RenameKey or RegistryAction.MoveValue
                when change.Name.Equals(change.TargetName, StringComparison.OrdinalIgnoreCase)
                    && (change.TargetKey is null || SameKey(change.Key, change.TargetKey)):
                return "Registry names compare without regard to case, so the new name is the same item.";
            case RegistryAction.CopyValue when SameKey(change.Key, change.TargetKey!)
                && change.Name.Equals(change.TargetName, StringComparison.OrdinalIgnoreCase):
                return "A value cannot be copied onto itself.";
            case RegistryAction.CopyKey when CopyTargetWithinSource(change.Key, change.Name, change.TargetKey!):
                return "The target key is inside the copied subtree.";
        }
        // Null means the change is acceptable; Apply turns any returned text into a
        // RefusedException before it opens a key.
        return null;
    }

    /// <summary>
    /// Applies one reviewed change and returns what it did. Nothing is written unless what the
    /// review captured is still there: the same value bytes and type, the same subtree digest, an
    /// absent target. A refusal throws <see cref="RefusedException"/>; a key copy that stops part
    /// way removes what it created, and a subtree deletion that stops part way throws
    /// <see cref="PartlyAppliedException"/>.
    /// </summary>
    public static string Apply(RegistryChange change, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(change);
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("The Registry exists on Windows only.");
        // Apply runs Problem itself, so no change reaches the writes below without passing it.
        if (Problem(change) is { } problem) throw new RefusedException(problem);
        // Cancellation is checked only here for value changes and single-key actions; CopyKey and
        // DeleteKey check again for each key.
        ct.ThrowIfCancellationRequested();
        var name = Shown(change.Name);
        switch (change.Action)
        {
            case RegistryAction.Set:
            {
                using var key = OpenExisting(change.Key, true);
                var now = RegistryRaw.ReadIfPresent(key, change.Name, int.MaxValue);
                // With no captured value the Set is a create, and any existing value refuses it;
                // otherwise the live type and bytes must equal the captured ones, so a DWORD 1
                // that became DWORD 2 since review is refused.
                if (change.Expected is null ? now is not null : !Same(now, change.Expected))
                    throw new RefusedException(change.Expected is null
                        ? "A value with this name exists now; nothing was written."
                        : "The value changed after it was reviewed; nothing was written.");
                // Write reads the value back, so the returned text is produced only after the
                // stored type and bytes match Desired.
                Write(key, change.Name, change.Desired!);
                return (change.Expected is null ? "Created " : "Set ") + name + " and read it back.";
            }
            case RegistryAction.Delete:
            {
                using var key = OpenExisting(change.Key, true);
                if (!Same(RegistryRaw.ReadIfPresent(key, change.Name, int.MaxValue), change.Expected!))
                    throw new RefusedException("The value changed after it was reviewed; nothing was deleted.");
                // The delete uses the same open handle as the comparison just made.
                Check(RegDeleteValue(key.Handle, change.Name), "The value could not be deleted.");
                return "Deleted " + name + ".";
            }
            case RegistryAction.CopyValue:
            {
                using var target = OpenExisting(change.TargetKey!, true);
                // Only the target must be absent; the bytes written are the reviewed Expected, and
                // the source key is never opened.
                if (RegistryRaw.ReadIfPresent(target, change.TargetName!, 0) is not null)
                    throw new RefusedException("A value with this name exists in the target; it was not overwritten.");
                Write(target, change.TargetName!, change.Expected!);
                return "Copied the reviewed bytes of " + name + " to " + Shown(change.TargetName!) + ".";
            }
            case RegistryAction.MoveValue:
            {
                using var source = OpenExisting(change.Key, true);
                // A move within one key reuses the source handle; target is then null, which using
                // var allows.
                using var target = SameKey(change.Key, change.TargetKey!) ? null : OpenExisting(change.TargetKey!, true);
                var into = target ?? source;
                if (!Same(RegistryRaw.ReadIfPresent(source, change.Name, int.MaxValue), change.Expected!))
                    throw new RefusedException("The value changed after it was reviewed; nothing was moved.");
                if (RegistryRaw.ReadIfPresent(into, change.TargetName!, 0) is not null)
                    throw new RefusedException("A value with the new name exists; it was not overwritten.");
                Write(into, change.TargetName!, change.Expected!);
                // The old name goes only while it still holds the reviewed bytes; otherwise the
                // copy just written goes again and the value stays where it was.
                if (!Same(RegistryRaw.ReadIfPresent(source, change.Name, int.MaxValue), change.Expected!))
                {
                    // The copy just written is removed before the refusal; if that removal fails,
                    // the IOException from Check is thrown instead and the step counts as Failed.
                    Check(RegDeleteValue(into.Handle, change.TargetName!), "The value changed while it was moved, and its new copy could not be removed.");
                    throw new RefusedException("The value changed while it was moved; it stays under its old name.");
                }
                // If this delete fails, both names hold the value and the IOException reaches the
                // executor as a Failed step.
                Check(RegDeleteValue(source.Handle, change.Name), "The value was copied to its new name, but the old name could not be removed.");
                return "Renamed " + name + " to " + Shown(change.TargetName!) + ".";
            }
            case RegistryAction.CreateKey:
            {
                using var parent = OpenExisting(change.Key, true);
                // CreateNew refuses when the key already exists; the handle it returns is only
                // disposed.
                using var created = CreateNew(parent, change.Key, change.Name);
                return "Created the key " + change.Name + ".";
            }
            case RegistryAction.RenameKey:
            {
                using var parent = OpenExisting(change.Key, true);
                // The parent opens first, so a missing parent is refused before the subtree is
                // scanned again.
                RequireReviewedTree(change.Key, change.Name, change.TreeDigest!, ct);
                if (RegistryRaw.SubKeyExists(parent, change.TargetName!))
                    throw new RefusedException("A key with the new name exists; nothing was renamed.");
                Check(RegRenameKey(parent.Handle, change.Name, change.TargetName!), "The key could not be renamed.");
                return "Renamed the key " + change.Name + " to " + change.TargetName + ".";
            }
            case RegistryAction.CopyKey:
                return CopyKey(change, ct);
            case RegistryAction.DeleteKey:
                return DeleteKey(change, ct);
        }
        // Reached only for an action value that the switch does not list.
        throw new RefusedException("This Registry change is not one LanteZo makes.");
    }

    [SupportedOSPlatform("windows")]
    private static string CopyKey(RegistryChange change, CancellationToken ct)
    {
        // The copy is made from this fresh scan, not from the live key, so exactly the keys and
        // values that matched the reviewed digest are written.
        var tree = RequireReviewedTree(change.Key, change.Name, change.TreeDigest!, ct);
        // A subtree with any link keys is refused outright, before the target is touched.
        if (tree.LinkCount != 0) throw new RefusedException("The subtree holds Registry links; they are never followed or copied.");
        using var parent = OpenExisting(change.TargetKey!, true);
        // TargetKey HKCU\Software with TargetName Copy gives the root HKCU\Software\Copy.
        var root = change.TargetKey!.WithPath(Join(change.TargetKey!.Path, change.TargetName!));
        // Creates the root and releases its handle at once; if a key of that name already exists
        // the copy is refused here, so the rollback below only ever removes a key this call
        // created.
        using (CreateNew(parent, change.TargetKey!, change.TargetName!)) { }
        try
        {
            // Keys come parents first, so each one's parent exists when it is created.
            foreach (var key in tree.Keys)
            {
                ct.ThrowIfCancellationRequested();
                // The empty relative path is the root created above; every other key is created
                // new below its parent, so a key that appears meanwhile fails the copy and
                // triggers the rollback.
                using var written = key.RelativePath.Length == 0 ? OpenExisting(root, true) : CreateBelow(root, key.RelativePath);
                foreach (var value in key.Values)
                    Write(written, value.Name, new RegistryValueSnapshot(value.Type, value.Data));
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException or OperationCanceledException)
        {
            // The copy is never left in part: the new key this job created goes again.
            var removal = RegDeleteTree(parent.Handle, change.TargetName!);
            // If the rollback itself fails, the outcome is reported as partly applied, with the
            // original error kept as the inner exception.
            if (removal != 0)
                throw new PartlyAppliedException("The copy stopped part way and its partial target could not be removed: "
                    + new Win32Exception(removal).Message, error);
            // Cancellation is rethrown unchanged after the rollback; any other error, a refusal
            // from CreateNew included, becomes one IOException.
            if (error is OperationCanceledException) throw;
            throw new IOException("The copy stopped part way; the partial target was removed. " + error.Message, error);
        }
        // KeyCount and ValueCount come from the scanned tree, so they describe what was copied.
        return $"Copied the key {change.Name} ({tree.KeyCount} keys, {tree.ValueCount} values) to {change.TargetName}.";
    }

    [SupportedOSPlatform("windows")]
    private static string DeleteKey(RegistryChange change, CancellationToken ct)
    {
        var tree = RequireReviewedTree(change.Key, change.Name, change.TreeDigest!, ct);
        // Keys[0] is the root of the subtree, which must be an ordinary key.
        if (tree.Keys[0].IsLink) throw new RefusedException("A Registry link is never deleted as an ordinary key.");
        var root = change.Key.WithPath(Join(change.Key.Path, change.Name));
        // Counts the keys deleted. Until the first one is gone, errors pass through unchanged, so
        // a refusal stays a refusal. After that they become a PartlyAppliedException.
        var deleted = 0;
        // Reversed, the walk names every key after all of its subkeys; link keys are removed as
        // links, never through their targets.
        foreach (var key in tree.Keys.Reverse())
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                var path = Join(root.Path, key.RelativePath);
                // The link subkeys of a key are removed first, because RegDeleteKeyEx removes only
                // a key that has no subkeys left.
                if (key.Links.Count != 0)
                {
                    // Opened read-only; DeleteLink opens each link again with delete access.
                    using var holder = OpenExisting(root.WithPath(path), false);
                    foreach (var link in key.Links) DeleteLink(holder, link);
                }
                // The root is deleted by its Name from change.Key; any other key is deleted from
                // its parent, so the relative path A\B below root HKCU\X\K gives parent HKCU\X\K\A
                // and leaf B.
                var (parentPath, leaf) = key.RelativePath.Length == 0
                    ? (change.Key.Path, change.Name)
                    : (Join(root.Path, ParentOf(key.RelativePath)), NameOf(key.RelativePath));
                using var parent = OpenExisting(root.WithPath(parentPath), true);
                // ViewFlag keeps each deletion in the same 32-bit or 64-bit view the key was
                // opened in.
                Check(RegDeleteKeyEx(parent.Handle, leaf, ViewFlag(root), 0), "The key " + leaf + " could not be deleted.");
                deleted++;
            }
            catch (Exception error) when (deleted != 0 && error is IOException or UnauthorizedAccessException or SecurityException or OperationCanceledException)
            {
                // The message gives the progress, for instance "after 3 of 10 keys", so the
                // journal shows how much is already gone.
                throw new PartlyAppliedException($"The deletion stopped after {deleted} of {tree.KeyCount} keys: {error.Message}", error);
            }
        }
        return $"Deleted the key {change.Name} with {tree.KeyCount} keys and {tree.ValueCount} values.";
    }

    /// <summary>Reads the subtree again and refuses unless its digest is the one reviewed.</summary>
    private static RegistryTree RequireReviewedTree(Location parent, string name, string digest, CancellationToken ct)
    {
        RegistryTree tree;
        // A read failure becomes a refusal because nothing has been written when this runs.
        try { tree = RegistryTree.Scan(parent.WithPath(Join(parent.Path, name)), ct); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException)
        {
            throw new RefusedException("The reviewed subtree could not be read again: " + error.Message);
        }
        if (!string.Equals(RegistryTree.Digest(tree), digest, StringComparison.OrdinalIgnoreCase))
            throw new RefusedException("The subtree changed after it was reviewed; nothing was changed.");
        return tree;
    }

    /// <summary>Writes a value and reads it back; a value that reads back otherwise fails the change.</summary>
    [SupportedOSPlatform("windows")]
    private static void Write(RegistryKey key, string name, RegistryValueSnapshot value)
    {
        // The length is the byte count of the data; the read-back compares the type and every
        // byte, so a value stored in any other form fails as an IOException.
        Check(RegSetValueEx(key.Handle, name, 0, value.Type, value.Data, (uint)value.Data.Length), "The value could not be written.");
        if (!Same(RegistryRaw.ReadIfPresent(key, name, int.MaxValue), value))
            throw new IOException("The value written reads back otherwise.");
    }

    /// <summary>Creates a key that did not exist; one that exists already (made meanwhile) is refused.</summary>
    [SupportedOSPlatform("windows")]
    private static RegistryKey CreateNew(RegistryKey parent, Location view, string name)
    {
        // The native handle is released on both paths and the key is reopened as a RegistryKey;
        // the disposition tells a key created now from one that already existed.
        var status = RegCreateKeyEx(parent.Handle, name, 0, null, 0, KeyAllAccess | ViewFlag(view), 0, out var created, out var disposition);
        if (status != 0)
        {
            created.Dispose();
            throw new IOException("The key " + name + " could not be created.", new Win32Exception(status));
        }
        created.Dispose();
        if (disposition != CreatedNewKey) throw new RefusedException("A key named " + name + " exists now; it was not replaced.");
        // If the key disappears between its creation and this reopen, OpenSubKey returns null and
        // the change fails.
        return parent.OpenSubKey(name, true) ?? throw new IOException("The key " + name + " went again as it was created.");
    }

    /// <summary>Creates the key at <paramref name="relative"/> below <paramref name="root"/>, whose parent exists.</summary>
    [SupportedOSPlatform("windows")]
    private static RegistryKey CreateBelow(Location root, string relative)
    {
        // The parent must already exist; the parents-first order of tree.Keys in CopyKey ensures
        // it does.
        using var parent = OpenExisting(root.WithPath(Join(root.Path, ParentOf(relative))), true);
        return CreateNew(parent, root, NameOf(relative));
    }

    private static RegistryKey OpenExisting(Location key, bool writable)
    {
        try
        {
            // A missing key is a refusal, and a SecurityException is rethrown as
            // UnauthorizedAccessException carrying the key path.
            return WindowsRegistryProvider.Open(key, writable)
                ?? throw new RefusedException("reg:" + key.Path + " no longer exists; nothing was changed.");
        }
        catch (SecurityException error) { throw new UnauthorizedAccessException("reg:" + key.Path + ": " + error.Message, error); }
    }

    /// <summary>Removes a symbolic link key itself, opened as a link, never the key it points to.</summary>
    [SupportedOSPlatform("windows")]
    private static void DeleteLink(RegistryKey parent, string name)
    {
        // OpenLink opens the link key itself rather than the key it points to, and Delete is the
        // only access asked for.
        Check(RegOpenKeyEx(parent.Handle, name, OpenLink, Delete, out var link), "The link key " + name + " could not be opened.");
        using (link)
        {
            // NtDeleteKey returns an NTSTATUS, so it is converted to a Win32 error code before the
            // Win32Exception is built.
            var status = NtDeleteKey(link);
            if (status != 0) throw new IOException("The link key " + name + " could not be deleted.", new Win32Exception(RtlNtStatusToDosError(status)));
        }
    }

    /// <summary>
    /// A missing value never matches; the type and the whole byte sequence must both be equal.
    /// </summary>
    private static bool Same(RegistryValueData? now, RegistryValueSnapshot expected) =>
        now is not null && now.Type == expected.Type && now.Data.AsSpan().SequenceEqual(expected.Data);

    private static void Check(int status, string what)
    {
        if (status != 0) throw new IOException(what, new Win32Exception(status));
    }

    /// <summary>
    /// HKCU\Software passes, while HKCUX\Software and HKLM\Software fail; paths RegistryAliases
    /// reports as aliases fail too.
    /// </summary>
    private static bool CurrentUserWritable(string path) =>
        (path.Equals("HKCU", StringComparison.OrdinalIgnoreCase) || path.StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase))
        && !RegistryAliases.IsAliasPath(path);

    /// <summary>
    /// Names such as ., .. or any name with a separator are refused, so a name cannot reach beyond
    /// its parent key.
    /// </summary>
    private static string? KeyNameProblem(string name) =>
        name.Length == 0 || name.Length > MaximumKeyName || name is "." or ".." || name.Contains('\\') || name.Contains('\0')
            ? "A Registry key is named by one name of 1 to 255 characters, without a path separator."
            : null;

    /// <summary>
    /// Trailing separators and case are ignored, and a null Session counts as an empty one.
    /// </summary>
    private static bool SameKey(Location left, Location right) =>
        left.Path.TrimEnd('\\').Equals(right.Path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
        && (left.Session ?? "") == (right.Session ?? "");

    /// <summary>
    /// Session "32" or "64" selects a Registry view; any other value passes 0, which leaves the
    /// view to the process default.
    /// </summary>
    private static uint ViewFlag(Location key) => key.Session switch { "32" => Wow64Key32, "64" => Wow64Key64, _ => 0 };

    /// <summary>
    /// An empty name returns the path alone, so a root is joined with an empty relative path to
    /// itself; HKCU\A\ joined with B gives HKCU\A\B.
    /// </summary>
    private static string Join(string path, string name) =>
        name.Length == 0 ? path.TrimEnd('\\') : path.TrimEnd('\\') + "\\" + name;

    /// <summary>
    /// A\B\C gives A\B, and a single segment gives the empty string, which Join treats as the root.
    /// </summary>
    private static string ParentOf(string relative) => relative.LastIndexOf('\\') is var slash and >= 0 ? relative[..slash] : "";

    /// <summary>
    /// Everything after the last separator, or the whole string when there is none.
    /// </summary>
    private static string NameOf(string relative) => relative[(relative.LastIndexOf('\\') + 1)..];

    private static string Shown(string value) => value.Length == 0 ? "the default value" : "the value " + value;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegSetValueExW")]
    private static extern int RegSetValueEx(SafeRegistryHandle key, string name, uint reserved, uint type, byte[] data, uint length);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegDeleteValueW")]
    private static extern int RegDeleteValue(SafeRegistryHandle key, string name);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegCreateKeyExW")]
    private static extern int RegCreateKeyEx(SafeRegistryHandle key, string subKey, uint reserved, string? className, uint options,
        uint access, nint securityAttributes, out SafeRegistryHandle result, out uint disposition);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegRenameKey")]
    private static extern int RegRenameKey(SafeRegistryHandle key, string subKey, string newName);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegDeleteKeyExW")]
    private static extern int RegDeleteKeyEx(SafeRegistryHandle key, string subKey, uint view, uint reserved);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegDeleteTreeW")]
    private static extern int RegDeleteTree(SafeRegistryHandle key, string subKey);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegOpenKeyExW")]
    private static extern int RegOpenKeyEx(SafeRegistryHandle key, string subKey, uint options, uint access, out SafeRegistryHandle result);
    [DllImport("ntdll.dll")]
    private static extern int NtDeleteKey(SafeRegistryHandle key);
    [DllImport("ntdll.dll")]
    private static extern int RtlNtStatusToDosError(int status);
}

/// <summary>
/// Runs one reviewed Registry change as a job: its intent is journaled before the change and its
/// outcome after, so F12 shows what became of it.
/// </summary>
internal sealed class RegistryChangeExecutor(Job job, JobJournal journal) : IJobExecutor
{
    public void Execute()
    {
        // A job without a change throws ArgumentException, which the catch below does not handle.
        var change = job.Request.Registry ?? throw new ArgumentException("A Registry job needs its reviewed change.");
        var source = "reg:" + change.Key.Path + "\\" + change.Name;
        // Without a TargetKey the target is TargetName alone, such as the new name of a rename, or
        // null when there is none.
        var target = change.TargetKey is { } key ? "reg:" + key.Path + "\\" + (change.TargetName ?? change.Name) : change.TargetName;
        // One item in total, marked final, so progress counts against a fixed total from the
        // start.
        job.AddTotals(1);
        job.TotalsFinal = true;
        job.SetCurrent(source);
        job.Checkpoint();
        // The intent is journaled before Apply, so the step is on record even if Apply never
        // returns.
        var step = journal.Intent("registry-" + change.Action.ToString().ToLowerInvariant(), source, target);
        try
        {
            var done = RegistryChangeRunner.Apply(change, job.Token);
            journal.Done(step, StepOutcome.Committed, done);
            job.AddIssue(new JobIssue(IssueSeverity.Info, source, done, StepOutcome.Committed));
            job.SetSummary(done);
            job.ItemDone();
            job.RootCompleted(0);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException
            or Win32Exception or OperationCanceledException)
        {
            // Refusals and cancellation both mean nothing was written, a partial deletion or copy
            // is PartiallyApplied, and any other error is Failed.
            var outcome = error switch
            {
                RegistryChangeRunner.RefusedException => StepOutcome.CanceledBeforeChange,
                RegistryChangeRunner.PartlyAppliedException => StepOutcome.PartiallyApplied,
                OperationCanceledException => StepOutcome.CanceledBeforeChange,
                _ => StepOutcome.Failed,
            };
            journal.Done(step, outcome, error.Message);
            // A cancellation is journaled and then rethrown, so it adds no issue and does not mark
            // the item failed.
            if (error is OperationCanceledException) throw;
            job.AddIssue(new JobIssue(IssueSeverity.Error, source, error.Message, outcome) { Cause = ErrorText.Classify(error) });
            job.ItemFailed();
            job.RootFailed(0);
        }
        finally { job.SetCurrent(null); }
    }
}
