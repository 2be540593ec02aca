/*
 * Moves items to the Recycle Bin one at a time and restores them by moving the bin's item back.
 * RecycleIdentified walks the list, records items reached after cancellation as aborted, refuses
 * items with no identity, and passes the rest to RecycleIdentifiedOne with
 * BeforeIdentifiedRecycle.Value. RecycleOne builds a shell item for the path, runs a single
 * delete, and reads the outcome from a RecycleSink advised on the operation; the sink records the
 * HRESULT and the bin path. TryRestoreRecycled moves that bin path back without overwriting, then
 * deletes the matching record file.
 */
using System.Runtime.InteropServices;
using LanteZo.Core.FileSystem;

namespace LanteZo.Platform.Windows;

/// <summary>
/// The Recycle Bin through the shell's file operation (IFileOperation): one item is deleted with
/// undo allowed, and the progress sink reports where the shell placed it in the bin.
/// </summary>
public partial class WindowsFileOperations
{
    public override IReadOnlyList<RecycleResult>? RecycleIdentified(
        IReadOnlyList<(string Path, string? ExpectedIdentity)> items, Action<string>? itemStarted, CancellationToken ct)
    {
        // Off Windows the answer is null. On Windows every input item gets exactly one result, in
        // input order.
        if (!OperatingSystem.IsWindows()) return null;
        var results = new List<RecycleResult>(items.Count);
        foreach (var (path, identity) in items)
        {
            // Cancellation is checked before each item, never during one; after a cancel, each
            // remaining item is recorded as Aborted, so the result count still equals items.Count.
            if (ct.IsCancellationRequested)
            {
                results.Add(new(path, RecycleOutcome.Aborted, null, "Cancelled before this item was moved."));
                continue;
            }
            // Raised for every item not skipped by cancellation, including one then refused for a
            // missing identity.
            itemStarted?.Invoke(path);
            // An item whose identity could not be read at review is not moved: the check after the
            // move would have nothing to compare with.
            results.Add(identity is null
                ? new(path, RecycleOutcome.ReviewRequired, null, "The item has no readable identity; nothing was moved.")
                : RecycleIdentifiedOne(path, identity, BeforeIdentifiedRecycle.Value));
        }
        return results;
    }

    /// <summary>Moves the Recycle Bin item back to its original name, never replacing an object there,
    /// and removes the bin's record of it.</summary>
    public override bool TryRestoreRecycled(string recycledId, string originalPath, out string? error)
    {
        error = null;
        try
        {
            // Directory.Exists chooses the move kind; Directory.Move also fails when the
            // destination exists, matching File.Move with overwrite false.
            if (Directory.Exists(recycledId)) Directory.Move(recycledId, originalPath);
            else File.Move(recycledId, originalPath, overwrite: false);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            // A failed move leaves the bin item and its record untouched.
            error = failure.Message;
            return false;
        }
        // The bin keeps each item as $R<suffix> with its record $I<suffix> beside it.
        string leaf = Path.GetFileName(recycledId);
        // Example: …\$RAB12CD.txt gives the record …\$IAB12CD.txt, since leaf[2..] drops the
        // two-character prefix. A leaf without $R is restored without touching any record, and a
        // failed record delete is ignored because the item has already been restored.
        if (leaf.StartsWith("$R", StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(Path.Combine(Path.GetDirectoryName(recycledId)!, "$I" + leaf[2..])); }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { }
        }
        return true;
    }

    private static RecycleResult RecycleOne(string path)
    {
        if (!OperatingSystem.IsWindows())
            return new(path, RecycleOutcome.Failed, null, "The Recycle Bin is available only on Windows.");
        IFileOperation? operation = null;
        IShellItem? item = null;
        // A fresh sink per call, so Result and Recycled describe only this one delete.
        var sink = new RecycleSink();
        uint cookie = 0;
        try
        {
            // A negative HRESULT means no shell item could be made for the path; it becomes a
            // Failed result before any operation object exists.
            int hr = SHCreateItemFromParsingName(path, 0, typeof(IShellItem).GUID, out item);
            if (hr < 0) return new(path, RecycleOutcome.Failed, null, Marshal.GetExceptionForHR(hr)!.Message);
            // Creates the shell COM class by CLSID and casts it to the declared IFileOperation;
            // the true argument throws if the class is not registered.
            operation = (IFileOperation)Activator.CreateInstance(
                Type.GetTypeFromCLSID(new Guid("3AD05575-8857-4850-9277-11B85BDB8E09"), true)!)!;
            // FOF_SILENT | FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_NOERRORUI | FOFX_RECYCLEONDELETE:
            // the item goes to the bin or the operation fails, never a permanent delete.
            operation.SetOperationFlags(0x0004 | 0x0010 | 0x0040 | 0x0400 | 0x00080000);
            // Advised before DeleteItem so the sink receives the delete callbacks; cookie stays 0
            // if Advise throws, and the finally unadvises only a nonzero cookie.
            operation.Advise(sink, out cookie);
            operation.DeleteItem(item, null);
            operation.PerformOperations();
            // Checked before the sink result, so a cancelled operation reports Aborted even if an
            // error was also recorded.
            operation.GetAnyOperationsAborted(out bool aborted);
            if (aborted) return new(path, RecycleOutcome.Aborted, null, "The move to the Recycle Bin was cancelled.");
            // The delete's own HRESULT, or a failing FinishOperations result when the delete
            // itself reported success.
            if (sink.Result < 0)
                return new(path, RecycleOutcome.Failed, null, Marshal.GetExceptionForHR(sink.Result)!.Message);
            // Without the bin's new item there is nothing to verify or restore.
            return sink.Recycled is { } placed
                ? new(path, RecycleOutcome.Recycled, placed, null)
                : new(path, RecycleOutcome.ReviewRequired, null,
                    "Windows did not report where the item was placed in the Recycle Bin.");
        }
        catch (COMException failure)
        {
            // Interop failures raised as COMException become Failed results; any other exception
            // propagates after the finally has run.
            return new(path, RecycleOutcome.Failed, null, failure.Message);
        }
        finally
        {
            if (operation is not null)
            {
                // Unadvised before the release so the operation drops its reference to the sink
                // first.
                if (cookie != 0) operation.Unadvise(cookie);
                Marshal.ReleaseComObject(operation);
            }
            if (item is not null) Marshal.ReleaseComObject(item);
        }
    }

    /// <summary>
    /// PreserveSig returns the HRESULT as a value, which RecycleOne tests instead of catching an
    /// exception.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    private static extern int SHCreateItemFromParsingName(string path, nint bindContext,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItem item);

    /// <summary>Records the result of the one delete and the item the shell created in the bin.</summary>
    private sealed class RecycleSink : IFileOperationProgressSink
    {
        /// <summary>
        /// Starts at 0, meaning success, and is written by the callbacks while PerformOperations
        /// runs.
        /// </summary>
        internal int Result;
        internal string? Recycled;

        public void PostDeleteItem(uint flags, IShellItem item, int result, IShellItem? created)
        {
            Result = result;
            // SIGDN_FILESYSPATH
            if (created is not null && created.GetDisplayName(0x80058000, out string placed) >= 0) Recycled = placed;
        }

        public void StartOperations() { }
        /// <summary>
        /// Keeps the first failure: an error already recorded by the delete is not overwritten by
        /// the overall result.
        /// </summary>
        public void FinishOperations(int result) { if (result < 0 && Result >= 0) Result = result; }
        /// <summary>
        /// The remaining callbacks are required by the interface and do nothing.
        /// </summary>
        public void PreRenameItem(uint flags, IShellItem item, string? newName) { }
        public void PostRenameItem(uint flags, IShellItem item, string newName, int result, IShellItem? created) { }
        public void PreMoveItem(uint flags, IShellItem item, IShellItem destination, string? newName) { }
        public void PostMoveItem(uint flags, IShellItem item, IShellItem destination, string? newName, int result, IShellItem? created) { }
        public void PreCopyItem(uint flags, IShellItem item, IShellItem destination, string? newName) { }
        public void PostCopyItem(uint flags, IShellItem item, IShellItem destination, string? newName, int result, IShellItem? created) { }
        public void PreDeleteItem(uint flags, IShellItem item) { }
        public void PreNewItem(uint flags, IShellItem destination, string? newName) { }
        public void PostNewItem(uint flags, IShellItem destination, string? newName, string? template, uint attributes, int result, IShellItem? created) { }
        public void UpdateProgress(uint total, uint sofar) { }
        public void ResetTimer() { }
        public void PauseTimer() { }
        public void ResumeTimer() { }
    }

    /// <summary>
    /// Members are declared in COM vtable order; each one, used or not, must stay in sequence so
    /// the later slots line up.
    /// </summary>
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(nint bindContext, in Guid handler, in Guid riid, out nint result);
        void GetParent(out IShellItem parent);
        /// <summary>
        /// PreserveSig, so a failure comes back as an HRESULT that the sink checks.
        /// </summary>
        [PreserveSig] int GetDisplayName(uint form, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }

    /// <summary>
    /// Declared in full and in vtable order so the shell's callbacks reach the right RecycleSink
    /// methods.
    /// </summary>
    [ComImport, Guid("04B0F1A7-9490-44BC-96E1-4296A31252E2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOperationProgressSink
    {
        void StartOperations();
        void FinishOperations(int result);
        void PreRenameItem(uint flags, IShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string? newName);
        void PostRenameItem(uint flags, IShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string newName, int result, IShellItem? created);
        void PreMoveItem(uint flags, IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? newName);
        void PostMoveItem(uint flags, IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? newName, int result, IShellItem? created);
        void PreCopyItem(uint flags, IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? newName);
        void PostCopyItem(uint flags, IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? newName, int result, IShellItem? created);
        void PreDeleteItem(uint flags, IShellItem item);
        void PostDeleteItem(uint flags, IShellItem item, int result, IShellItem? created);
        void PreNewItem(uint flags, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? newName);
        void PostNewItem(uint flags, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? newName,
            [MarshalAs(UnmanagedType.LPWStr)] string? template, uint attributes, int result, IShellItem? created);
        void UpdateProgress(uint total, uint sofar);
        void ResetTimer();
        void PauseTimer();
        void ResumeTimer();
    }

    /// <summary>
    /// The full IFileOperation method sequence; only Advise, Unadvise, SetOperationFlags,
    /// DeleteItem, PerformOperations and GetAnyOperationsAborted are called.
    /// </summary>
    [ComImport, Guid("947AAB5F-0A5C-4C13-B4D6-4BF7836FC9F8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOperation
    {
        void Advise(IFileOperationProgressSink sink, out uint cookie);
        void Unadvise(uint cookie);
        void SetOperationFlags(uint flags);
        void SetProgressMessage([MarshalAs(UnmanagedType.LPWStr)] string message);
        void SetProgressDialog(nint dialog);
        void SetProperties(nint properties);
        void SetOwnerWindow(nint owner);
        void ApplyPropertiesToItem(IShellItem item);
        void ApplyPropertiesToItems(nint items);
        void RenameItem(IShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string newName, IFileOperationProgressSink? sink);
        void RenameItems(nint items, [MarshalAs(UnmanagedType.LPWStr)] string newName);
        void MoveItem(IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? newName, IFileOperationProgressSink? sink);
        void MoveItems(nint items, IShellItem destination);
        void CopyItem(IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? newName, IFileOperationProgressSink? sink);
        void CopyItems(nint items, IShellItem destination);
        void DeleteItem(IShellItem item, IFileOperationProgressSink? sink);
        void DeleteItems(nint items);
        void NewItem(IShellItem destination, uint attributes, [MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string? template, IFileOperationProgressSink? sink);
        void PerformOperations();
        /// <summary>
        /// The BOOL out value is marshalled to a C# bool.
        /// </summary>
        void GetAnyOperationsAborted([MarshalAs(UnmanagedType.Bool)] out bool aborted);
    }
}
