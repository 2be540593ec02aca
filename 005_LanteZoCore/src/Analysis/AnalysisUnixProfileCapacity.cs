/*
 * Manages a per-user pool of 32 capacity units shared between processes through one four-member
 * System V semaphore set. The constructor derives a key from the domain and effective user id,
 * then opens or creates the set and checks its ownership and state. It then initializes the pool
 * on first use and registers this process as a user, all under a lock held in member 0. SetUnits
 * takes or returns units against the shared Available counter without blocking, and Dispose
 * returns held units, unregisters, and removes the set when the last user leaves. Any failure is
 * kept in _failure and rethrown as a close-unconfirmed error on every later call.
 */
using System;
using System.Buffers.Binary;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace LanteZo.Core.Analysis;

internal sealed partial class AnalysisUnixProfileCapacity : IDisposable
{
    /// <summary>
    /// Member indices: 0 is the lock, 1 holds free units, 2 holds Marker once the pool is set up,
    /// and 3 counts registered users.
    /// </summary>
    private const int Count = 4;
    private const int Available = 1;
    private const int Initialized = 2;
    private const int Users = 3;
    private const int Marker = 17987;
    private const int Capacity = 32;
    private const short Nowait = 2048;
    private const short Undo = 4096;

    private const int IPC_RMID = 0;
    private const int GETVAL = 12;
    private const int GETVAL_MACOS = 5;
    private const int GETALL = 13;
    private const int GETALL_MACOS = 6;
    private const int EINTR = 4;
    private const int EAGAIN = 11;
    private const int EAGAIN_MACOS = 35;

    private readonly uint _owner;
    private readonly IDisposable _native;
    private readonly bool _mac = OperatingSystem.IsMacOS();
    private int _id = -1;
    /// <summary>
    /// Units this instance has currently taken from Available; returned by SetUnits changes and by
    /// Dispose.
    /// </summary>
    private int _units;
    private bool _registered;
    private bool _disposed;
    private Exception? _failure;

    [LibraryImport("libc", EntryPoint = "geteuid")]
    private static partial uint GetEuid();

    [LibraryImport("libc", EntryPoint = "semget", SetLastError = true)]
    private static partial int SemGet(int key, int count, int flags);

    [LibraryImport("libc", EntryPoint = "semop", SetLastError = true)]
    private static unsafe partial int SemOp(
        int id,
        Operation* operations,
        nuint count);

    [LibraryImport("libc", EntryPoint = "semctl", SetLastError = true)]
    private static partial int ControlUnix(
        int id,
        int number,
        int command,
        nint argument);

    [LibraryImport("libc", EntryPoint = "semctl$UNIX2003", SetLastError = true)]
    private static partial int ControlMac(
        int id,
        int number,
        int command,
        nint argument);

    /// <summary>
    /// On Arm64 macOS the five zero fillers push argument into the ninth position, so the same
    /// variadic entry point receives it after them.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "semctl", SetLastError = true)]
    private static partial int ControlMacArm64(
        int id,
        int number,
        int command,
        int unused3,
        int unused4,
        int unused5,
        int unused6,
        int unused7,
        nint argument);

    /// <summary>
    /// Pack 2 with three 16-bit fields gives the 6-byte element layout semop expects for its
    /// operation array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private readonly struct Operation(ushort number, short delta, short flags)
    {
        internal readonly ushort Number = number;
        internal readonly short Delta = delta;
        internal readonly short Flags = flags;
    }

    internal int Units => _units;

    internal AnalysisUnixProfileCapacity(string domain)
    {
        if ((!_mac && !OperatingSystem.IsLinux()) || IntPtr.Size != 8)
        {
            throw new PlatformNotSupportedException(
                "No qualified profile capacity ABI is available.");
        }

        _owner = GetEuid();
        _native = AnalysisNativeHandles.Acquire();
        // The first four bytes of the hash, read little-endian and masked with int.MaxValue,
        // become a non-negative key; for example raw 0xFFFFFFFF becomes 0x7FFFFFFF.
        uint hashed = BinaryPrimitives.ReadUInt32LittleEndian(
            SHA256.HashData(Encoding.ASCII.GetBytes(
                domain + ".uid=" + _owner.ToString(
                    CultureInfo.InvariantCulture)))) &
            int.MaxValue;
        int key = checked((int)hashed);
        // Zero is replaced by 1, so the key passed to SemGet is never zero.
        if (key == 0) key = 1;
        bool locked = false;
        bool identified = false;
        bool verified = false;
        try
        {
            // identified is true only when this first call succeeds. When the fallback call opens
            // the set instead, the stricter state check below applies.
            _id = SemGet(key, Count, 1920);
            identified = _id >= 0;
            if (_id < 0 &&
                Marshal.GetLastPInvokeError() == 17)
            {
                _id = SemGet(key, Count, 384);
            }

            if (_id < 0) throw Error(
                "The private profile capacity set could not be opened.");
            Verify();
            verified = true;
            var (available, initialized, users) = State();
            // An opened set must already carry Marker, must not report more than Capacity free
            // units, and with no users must have all 32 units free.
            if (!identified && (initialized != Marker ||
                available > Capacity ||
                (users == 0 && available != Capacity)))
            {
                throw new IOException(
                    "The profile capacity namespace is uninitialized, " +
                    "inconsistent or belongs to another protocol.");
            }

            Lock();
            locked = true;
            int state = Value(Initialized);
            if (state == 0)
            {
                // An unmarked set must be all zeros. The grant then sets Available to 32 and
                // Initialized to Marker in one atomic semop.
                if (Value(Available) != 0 || Value(Users) != 0)
                    throw Invalid();
                Operation[] grant = [new(Available, Capacity, Nowait),
                    new(Initialized, Marker, Nowait)];
                Operate(grant);
            }
            else if (state != Marker)
            {
                throw Invalid();
            }

            // Registrations are capped at Capacity * 32, that is 1024 users.
            if (Value(Users) >= Capacity * 32)
                throw new IOException("The profile capacity registration " +
                    "limit was reached.");
            Operation[] registration = [new(Users, 1, Nowait | Undo)];
            Operate(registration);
            _registered = true;
            Unlock();
            locked = false;
        }
        catch (Exception error)
        {
            // If the set was created but never verified, it is left untouched and the failure is
            // retained rather than removing something whose ownership was not confirmed.
            if (AnalysisCloseUnconfirmedException.IsPresent(error) ||
                identified && !verified)
            {
                RetainFailure(error);
                throw AnalysisCloseUnconfirmedException.From(error);
            }

            try
            {
                if (!locked && identified)
                {
                    Lock();
                    locked = true;
                }

                if (locked)
                {
                    if (_registered)
                    {
                        Operation[] release = [new(Users, -1, Nowait | Undo)];
                        Operate(release);
                        _registered = false;
                    }

                    if (identified || Value(Initialized) == Marker)
                    {
                        if (Value(Users) == 0)
                        {
                            // Removing the set also destroys the lock in member 0, so locked is
                            // cleared and no Unlock follows.
                            if (Control(0, IPC_RMID, 0) < 0)
                                throw Error(
                                    "Private profile capacity cleanup failed.");
                            locked = false;
                        }
                    }

                    if (locked) Unlock();
                }
            }
            catch (Exception cleanup)
            {
                RetainFailure(cleanup);
                throw AnalysisCloseUnconfirmedException.From(new AggregateException(
                    error, cleanup));
            }

            // Native handles are released only when cleanup finished; the original exception is
            // then rethrown unchanged.
            _native.Dispose();
            throw;
        }
    }

    internal bool SetUnits(int required)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (required is < 0 or > Capacity) throw new ArgumentOutOfRangeException(
            nameof(required));
        if (_failure != null) throw AnalysisCloseUnconfirmedException.From(
            _failure);

        try
        {
            Verify();
            var (available, initialized, users) = State();
            if (initialized != Marker || users < 1 ||
                available > Capacity) throw Invalid();
            // The delta is what gets added to Available. Going from 0 to 5 units gives -5, which
            // succeeds only if at least 5 are free; going from 5 to 2 gives +3, which returns
            // them.
            short adjustment = checked((short)(_units - required));
            if (adjustment != 0)
            {
                Operation[] decrement = [new(Available, adjustment, Nowait | Undo)];
                // Nowait makes a shortfall fail at once, so false means not enough free units and
                // _units stays unchanged.
                if (!TryOperate(decrement)) return false;
            }

            _units = required;
            return true;
        }
        catch (Exception error)
        {
            RetainFailure(error);
            throw AnalysisCloseUnconfirmedException.From(error);
        }
    }

    private unsafe void Verify()
    {
        // Status is read into a zeroed 512-byte buffer; owner and creator ids sit at different
        // offsets on macOS and Linux, and the mode is 16-bit on macOS and 32-bit on Linux.
        Span<byte> buffer = stackalloc byte[512];
        buffer.Clear();
        fixed (byte* address = &MemoryMarshal.GetReference(buffer))
        {
            if (Control(0, 2, (nint)address) < 0)
                throw Error("Profile capacity ownership could not be verified.");
        }

        int offset = _mac ? 0 : 4;
        uint owner = BinaryPrimitives.ReadUInt32LittleEndian(
            buffer[offset..]);
        uint creator = BinaryPrimitives.ReadUInt32LittleEndian(
            buffer[(offset + 8)..]);
        uint mode = _mac
            ? BinaryPrimitives.ReadUInt16LittleEndian(buffer[16..])
            : BinaryPrimitives.ReadUInt32LittleEndian(buffer[20..]);
        if (owner != _owner || creator != _owner || (mode & 511) != 384)
            throw new IOException(
                "Profile capacity is not private to the ordinary owner.");
        // Reading member index Count must fail with error 22; a successful read would mean the set
        // has more than Count members.
        if (Control(Count, _mac ? GETVAL_MACOS : GETVAL, 0) != -1 ||
            Marshal.GetLastPInvokeError() != 22)
        {
            throw Invalid();
        }
    }

    private int Value(int number)
    {
        int value = Control(number, _mac ? GETVAL_MACOS : GETVAL, 0);
        if (value < 0)
            throw Error("Profile capacity state is unavailable.");
        return value;
    }

    private unsafe (int Available, int Initialized, int Users) State()
    {
        // One GETALL call reads all four members together, so the three counters come from a
        // single consistent snapshot; member 0, the lock, is dropped.
        ushort* values = stackalloc ushort[4];
        if (Control(0, _mac ? GETALL_MACOS : GETALL, (nint)values) < 0)
        {
            throw Error(
                "Profile capacity state could not be captured atomically.");
        }

        return (values[1], values[2], values[3]);
    }

    private void Lock()
    {
        for (int attempt = 0; attempt < 128; attempt++)
        {
            // Both steps run as one semop: wait until member 0 is zero, then raise it to 1. With
            // Nowait a held lock fails at once, and the loop yields and retries up to 128 times.
            Operation[] operation =
            [
                new(0, 0, Nowait),
                new(0, 1, Nowait | Undo)
            ];
            if (TryOperate(operation)) return;
            Thread.Yield();
        }

        throw new IOException(
            "Another process is updating profile capacity. " +
            "Wait before starting new scratch work.");
    }

    private void Unlock()
    {
        try
        {
            // A failed unlock leaves the lock state unknown, so it is reported as
            // close-unconfirmed.
            Operation[] operation = [new(0, -1, Nowait | Undo)];
            Operate(operation);
        }
        catch (Exception error)
        {
            throw AnalysisCloseUnconfirmedException.From(error);
        }
    }

    private void Operate(ReadOnlySpan<Operation> operations)
    {
        if (!TryOperate(operations))
        {
            throw new IOException(
                "The private profile capacity update could not " +
                "complete immediately.");
        }
    }

    private unsafe bool TryOperate(ReadOnlySpan<Operation> operations)
    {
        // Interrupted calls (EINTR) are retried up to 8 times, EAGAIN means the operation would
        // have to wait and returns false, and any other errno throws.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            fixed (Operation* address = &MemoryMarshal.GetReference(operations))
            {
                if (SemOp(_id, address, (nuint)operations.Length) == 0)
                    return true;
            }

            int error = Marshal.GetLastPInvokeError();
            if (error == (_mac ? EAGAIN_MACOS : EAGAIN)) return false;
            if (error != EINTR)
                throw Error("The private profile capacity update failed.");
        }

        throw new IOException(
            "Profile capacity updates were repeatedly interrupted.");
    }

    private void RetainFailure(Exception error)
    {
        // Only the first failure is kept, so later calls report the root cause; the instance is
        // also passed to the shared quarantine.
        _failure ??= error;
        AnalysisResourceQuarantine.Shared.Hold(this);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            // A repeated Dispose is a no-op after success but rethrows a retained failure.
            if (_failure != null) throw AnalysisCloseUnconfirmedException
                .From(_failure);
            return;
        }

        _disposed = true;
        if (_failure != null) throw AnalysisCloseUnconfirmedException.From(
            _failure);

        try
        {
            Verify();
            Lock();
            if (_units == 0)
            {
                Operation[] registration = [new(Users, -1, Nowait | Undo)];
                Operate(registration);
            }
            else
            {
                // Held units are returned and the registration dropped in one semop, so no other
                // process sees one change without the other.
                Operation[] remaining =
                [
                    new(Available, checked((short)_units), Nowait | Undo),
                    new(Users, -1, Nowait | Undo)
                ];
                Operate(remaining);
            }

            // When this was the last user, every unit must be back before the set is removed;
            // removal also releases the lock.
            if (Value(Users) == 0)
            {
                if (Value(Available) != Capacity ||
                    Control(0, IPC_RMID, 0) < 0)
                {
                    throw Error(
                        "The idle private profile capacity set could not be " +
                        "retired.");
                }
            }
            else
            {
                Unlock();
            }

            _units = 0;
            _registered = false;
            _native.Dispose();
        }
        catch (Exception error)
        {
            RetainFailure(error);
            throw AnalysisCloseUnconfirmedException.From(error);
        }
    }

    private int Control(
        int number,
        int command,
        nint argument) =>
        _mac && RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? ControlMacArm64(_id, number, command, 0, 0, 0, 0, 0, argument)
            : _mac
                ? ControlMac(_id, number, command, argument)
                : ControlUnix(_id, number, command, argument);

    /// <summary>
    /// Captures errno from the last P/Invoke as the inner exception, so it must be called before
    /// any other native call.
    /// </summary>
    private static IOException Error(string message) =>
        new(message, new Win32Exception(Marshal.GetLastPInvokeError()));

    private static IOException Invalid() =>
        new("The private profile capacity state is inconsistent.");
}
