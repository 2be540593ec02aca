using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Principal;
using LanteZo.Core.FileSystem;

namespace LanteZo.Platform.Windows;

/// <summary>The users an EFS-encrypted item is associated with (QueryUsersOnEncryptedFile) and the invoker's own keys.</summary>
internal static partial class WindowsEfsAssociations
{
    /// <summary>
    /// Reads the certificate hashes of the users who can open the encrypted item at <paramref name="apiPath"/>
    /// and probes the invoker's own associated keys. <paramref name="validate"/> runs before and after the
    /// query, so the snapshot belongs to the held object throughout.
    /// </summary>
    internal static unsafe StorageEfsAssociationSnapshot Read(string apiPath, StorageObjectIdentity identity, string? invokerSid,
        WindowsEfsKeys keys, Action<CancellationToken> validate, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(invokerSid))
            throw WindowsStorageTransforms.Refuse("efs-invoker", "The invoking Windows account has no SID.");
        validate(ct);
        var users = ImmutableArray.CreateBuilder<StorageEfsUser>();
        int error = QueryUsersOnEncryptedFile(apiPath, out var list);
        if (error != 0) throw WindowsStorageTransforms.NativeFailure(error, "Read the EFS users of the item");
        try
        {
            if (list != null)
                for (uint i = 0; i < list->Count; i++)
                {
                    var user = list->Users[i];
                    if (user == null || user->Hash == null) continue;
                    var hash = new ReadOnlySpan<byte>(user->Hash->Data, (int)user->Hash->Length);
                    string? sid = user->Sid == 0 ? null : new SecurityIdentifier(user->Sid).Value;
                    users.Add(new StorageEfsUser(sid, Convert.ToHexString(hash).ToLowerInvariant()));
                }
        }
        finally { if (list != null) FreeEncryptionCertificateHashList(list); }
        ct.ThrowIfCancellationRequested();
        var own = users.Where(user => user.Sid == invokerSid).Select(user => user.CertificateSha1)
            .Distinct(StringComparer.Ordinal)
            .Select(hash => keys.ProbeAssociatedCertificate(invokerSid, hash, ct))
            .ToImmutableArray();
        validate(ct);
        return new StorageEfsAssociationSnapshot(identity, invokerSid, users.ToImmutable(), own);
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct HashBlob { public uint Length; public byte* Data; }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct CertificateHash { public uint TotalLength; public nint Sid; public HashBlob* Hash; public char* Display; }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct CertificateHashList { public uint Count; public CertificateHash** Users; }

    [LibraryImport("advapi32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static unsafe partial int QueryUsersOnEncryptedFile(string path, out CertificateHashList* users);

    [LibraryImport("advapi32.dll")]
    private static unsafe partial void FreeEncryptionCertificateHashList(CertificateHashList* users);
}
