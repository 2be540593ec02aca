/*
 * Declares the libc mkdirat and openat calls, which create or open a leaf relative to an open
 * directory descriptor and record the error code on failure.
 */
using System.Runtime.InteropServices;

namespace LanteZo.Core.State;

public sealed partial class AccountMutationCoordinator
{
    [LibraryImport("libc", EntryPoint = "mkdirat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int MkdirAt(int directory, string leaf, uint mode);

    [LibraryImport("libc", EntryPoint = "openat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int OpenAt(int directory, string leaf, int flags, uint mode);
}
