/*
 * Starts a native Windows OLE drag of files from an Avalonia pointer press. Start builds a shell
 * data object through CreateDataObject, which stores a CF_HDROP file list and, when a token is
 * given, the token bytes under a registered format; each payload goes into a global memory block
 * via SetGlobalData. DoDragDrop then runs a modal loop driven by DropSource until the left button
 * is released or the drag is cancelled. COM and Win32 failures surface as IOException.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Avalonia.Input;
using Avalonia.Threading;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace LanteZo.App.Services;

internal static partial class WindowsFileDrag
{
    private const short CfHdrop = 15;
    /// <summary>
    /// Movable, zero-initialised, shareable memory; the zero fill also supplies the null
    /// terminators that SetFileList never writes.
    /// </summary>
    private const uint GlobalMemoryFlags = 0x0002 | 0x0040 | 0x2000;
    private const int Dropped = unchecked((int)0x00040100);
    private const int Cancelled = unchecked((int)0x00040101);
    private const int UseDefaultCursors = unchecked((int)0x00040102);

    [DllImport("shell32.dll", ExactSpelling = true)]
    private static extern int SHCreateDataObject(
        nint parent,
        uint count,
        nint children,
        nint inner,
        in Guid iid,
        out IDataObject data);

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern int DoDragDrop(IDataObject data, IDropSource source, uint allowed, out uint effect);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern int GlobalUnlock(nint memory);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern nint GlobalFree(nint memory);

    internal static DragDropEffects Start(
        PointerPressedEventArgs press,
        IReadOnlyList<string> paths,
        byte[] token,
        DragDropEffects allowed)
    {
        // Throws unless called on the UI thread, since the pointer capture and the modal drag loop
        // both belong to that thread.
        Dispatcher.UIThread.VerifyAccess();
        try
        {
            IDataObject data = CreateDataObject(paths, token);
            try
            {
                // The final mouse-up must be observed by the drop target after native dragging ends.
                press.Pointer.Capture(null);
                var dropSource = new DropSource();
                int hr = DoDragDrop(data, dropSource, (uint)allowed, out uint effect);
                // Success codes such as Dropped and Cancelled are positive, so only failure
                // HRESULTs throw here.
                Marshal.ThrowExceptionForHR(hr);
                // A cancelled drag reports None, and the target's effect is masked so it never
                // exceeds what the caller allowed.
                return hr == Dropped ? (DragDropEffects)effect & allowed : DragDropEffects.None;
            }
            finally
            {
                _ = Marshal.ReleaseComObject(data);
            }
        }
        catch (Exception ex) when (ex is COMException or Win32Exception)
        {
            throw new IOException(ex.Message, ex);
        }
    }

    internal static unsafe IDataObject CreateDataObject(IReadOnlyList<string> paths, byte[]? token)
    {
        var interfaceId = typeof(IDataObject).GUID;
        // No shell items are passed, so this yields an empty data object that the formats below
        // fill in.
        Marshal.ThrowExceptionForHR(SHCreateDataObject(0, 0, 0, 0, in interfaceId, out IDataObject data));
        try
        {
            SetFileList(data, paths);
            if (token is not null)
            {
                // Zero means registration failed, and the last error explains why.
                uint formatId = RegisterClipboardFormat(DragExport.OwnedDragFormat.Identifier);
                if (formatId == 0)
                {
                    throw new Win32Exception(Marshal.GetLastPInvokeError());
                }

                SetGlobalData(data, (short)formatId, token.Length, pointer => Marshal.Copy(token, 0, pointer, token.Length));
            }

            return data;
        }
        catch
        {
            // The data object is released here only on failure; on success the caller owns it.
            _ = Marshal.ReleaseComObject(data);
            throw;
        }
    }

    private static unsafe void SetFileList(IDataObject data, IReadOnlyList<string> paths)
    {
        // One terminator per path plus one for the whole list; for "a.txt" and "b" that gives 6 +
        // 2 + 1 = 9 characters, and an empty list still gets a single terminator.
        int characters = checked(paths.Sum(static path => checked(path.Length + 1)) + 1);
        // The header is five ints (20 bytes), so the example above needs 20 + 9 × 2 = 38 bytes.
        int dataLength = checked(sizeof(DropFiles) + (characters * sizeof(char)));
        SetGlobalData(data, CfHdrop, dataLength, pointer =>
        {
            // Only the offset and the wide flag are set; X, Y and NonClient stay zero.
            var header = (DropFiles*)pointer;
            *header = new DropFiles
            {
                FilesOffset = sizeof(DropFiles),
                Wide = 1
            };

            Span<char> destination = new((void*)(pointer + sizeof(DropFiles)), characters);
            foreach (string path in paths)
            {
                path.AsSpan().CopyTo(destination);
                // The slice skips one extra character, leaving the zeroed terminator after each
                // path in place.
                destination = destination[(path.Length + 1)..];
            }
        });
    }

    private static void SetGlobalData(IDataObject data, short formatId, int length, Action<nint> fill)
    {
        nint memory = GlobalAlloc(GlobalMemoryFlags, (nuint)length);
        if (memory == 0)
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        try
        {
            nint pointer = GlobalLock(memory);
            if (pointer == 0)
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }

            try
            {
                fill(pointer);
            }
            finally
            {
                _ = GlobalUnlock(memory);
            }

            var format = new FORMATETC
            {
                cfFormat = formatId,
                dwAspect = DVASPECT.DVASPECT_CONTENT,
                lindex = -1,
                tymed = TYMED.TYMED_HGLOBAL
            };
            var medium = new STGMEDIUM
            {
                tymed = TYMED.TYMED_HGLOBAL,
                unionmember = memory
            };
            // With release set to true, the data object takes ownership of the block, so memory is
            // cleared and the finally block frees it only if SetData throws.
            data.SetData(ref format, ref medium, true);
            memory = 0;
        }
        finally
        {
            if (memory != 0)
            {
                _ = GlobalFree(memory);
            }
        }
    }

    [LibraryImport("user32.dll", EntryPoint = "RegisterClipboardFormatW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint RegisterClipboardFormat(string name);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial nint GlobalAlloc(uint flags, nuint length);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial nint GlobalLock(nint memory);

    private sealed class DropSource : IDropSource
    {
        public int QueryContinueDrag(int escapePressed, uint keyState)
        {
            // Escape, or a right or middle button pressed during the drag, cancels it.
            if (escapePressed != 0 || (keyState & 0x0012) != 0)
            {
                return Cancelled;
            }

            // Releasing the left button drops; zero keeps the drag going.
            return (keyState & 0x0001) == 0 ? Dropped : 0;
        }

        /// <summary>
        /// Leaves cursor feedback to the system default cursors.
        /// </summary>
        public int GiveFeedback(uint effect) => UseDefaultCursors;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DropFiles
    {
        /// <summary>
        /// Equal to the header size, so the path list starts right after this struct.
        /// </summary>
        public int FilesOffset;
        public int X;
        public int Y;
        public int NonClient;
        public int Wide;
    }

    [ComImport]
    [Guid("00000121-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDropSource
    {
        /// <summary>
        /// PreserveSig lets these status codes reach OLE as plain return values instead of being
        /// turned into exceptions.
        /// </summary>
        [PreserveSig]
        int QueryContinueDrag(int escapePressed, uint keyState);

        [PreserveSig]
        int GiveFeedback(uint effect);
    }
}
