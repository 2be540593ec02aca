/*
 * Inspects the current user's EFS certificates in the CurrentUser My store and whether their
 * private keys can be opened. ProbeAssociatedCertificate opens a key silently and classifies it as
 * healthy, needing interaction, or unavailable. Access opens it again with an owner window so
 * Windows may prompt, and BackUpAssociatedCertificate runs the certificate export wizard.
 * Certificates are found by SHA-1 thumbprint, and the provider kind is read from the certificate's
 * key provider property. Acquire calls CryptAcquireCertificatePrivateKey and frees any key handle
 * it receives. The interactive paths first require that the association lists the invoker with
 * that thumbprint, and they can run the native call through an optional owner-thread callback.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;

namespace LanteZo.Platform.Windows;

/// <summary>
/// The invoking user's EFS certificates and private keys in the current user's "My" store: whether a key can
/// serve EFS without interaction, access to a key that needs it, and the Windows export wizard for a backup.
/// </summary>
internal sealed partial class WindowsEfsKeys
{
    /// <summary>Shows the Windows certificate export wizard for one certificate; true when Windows reported the export finished.</summary>
    internal delegate bool InvokeBackupWizard(nint ownerWindow, nint certificateContext);

    /// <summary>What a backup came to: Windows' reported export, or why there was none (null for a cancel).</summary>
    internal sealed record BackupResult(StorageEfsBackupCompletion? Completion, StorageProblem? Problem);

    /// <summary>
    /// Flags for CryptAcquireCertificatePrivateKey. NcryptKeySpec is the key-spec value returned
    /// for a CNG key handle, which Acquire uses to tell CNG from CAPI.
    /// </summary>
    private const uint AcquireSilent = 0x40, AcquireWindowHandle = 0x80,
        AcquireAllowNcrypt = 0x10000, AcquireOnlyNcrypt = 0x40000, NcryptKeySpec = 0xFFFFFFFF;
    /// <summary>
    /// SilentContext is the acquire error that ProbeAssociatedCertificate maps to
    /// InteractionRequired; KeyProviderInfo is the certificate property id read by ProviderOf.
    /// </summary>
    private const int SilentContext = unchecked((int)0x80090022), KeyProviderInfo = 2;

    /// <summary>Whether the user can be asked for access to this key (it needs interaction, and certificate and provider are there).</summary>
    internal static bool CanRequestKeyAccess(StorageEfsKeyEvidence key) =>
        key.State == StorageEfsKeyState.InteractionRequired && key.CertificatePresent == true && key.ProviderAssociationPresent == true;

    /// <summary>The evidence of one associated certificate of <paramref name="sid"/>, probed without any prompt.</summary>
    internal StorageEfsKeyEvidence ProbeAssociatedCertificate(string sid, string certificateSha1, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Another account's keys are not probed from this store: the evidence is Unknown with null
        // certificate and provider flags. A null current SID also lands here for every sid.
        if (CurrentSid() != sid)
            return Evidence(sid, certificateSha1, null, null, StorageEfsKeyState.Unknown, StorageEfsKeyProvider.Unknown, null,
                WindowsStorageTransforms.Problem(StorageReasonKind.Unsupported, "efs-other-account",
                    "This certificate belongs to another Windows account; its key cannot be checked from here."));
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        // ReadOnly with OpenExistingOnly opens the store without changing or creating it.
        store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        var certificate = Find(store, certificateSha1);
        if (certificate is null)
            return Evidence(sid, certificateSha1, false, null, StorageEfsKeyState.Unknown, StorageEfsKeyProvider.Unknown, null,
                WindowsStorageTransforms.Problem(StorageReasonKind.Missing, "efs-certificate-missing",
                    "The EFS certificate is not in this account's personal certificate store."));
        using (certificate)
        {
            // A null name means the certificate has no key provider property, which is reported as
            // a missing key with the NoKey backup problem.
            var (providerName, provider) = ProviderOf(certificate);
            if (providerName is null)
                return Evidence(sid, certificateSha1, true, false, StorageEfsKeyState.Unknown, StorageEfsKeyProvider.Unknown, null,
                    WindowsStorageTransforms.Problem(StorageReasonKind.Missing, "efs-key-missing",
                        "The EFS certificate has no private key in this account."), certificate.Subject, NoKey(), null);
            // Silent and CNG-allowed: the key is opened without any UI or the call fails. On
            // success the family comes from the returned key spec; on failure the evidence uses
            // the kind read from the property.
            int error = Acquire(certificate, AcquireSilent | AcquireAllowNcrypt, 0, out var family);
            ct.ThrowIfCancellationRequested();
            // Example: an acquire that returns SilentContext gives InteractionRequired and keeps
            // the error code; any other nonzero code gives Unknown, with the code shown as eight
            // hex digits such as 0x8009000D.
            return error switch
            {
                0 => Evidence(sid, certificateSha1, true, true, StorageEfsKeyState.Healthy, family, null, null,
                    certificate.Subject, null, providerName),
                SilentContext => Evidence(sid, certificateSha1, true, true, StorageEfsKeyState.InteractionRequired, provider, error,
                    WindowsStorageTransforms.Problem(StorageReasonKind.Prerequisite, "efs-key-interaction",
                        "Windows must ask for access to this key (for example a smart card or key password)."),
                    certificate.Subject, null, providerName),
                _ => Evidence(sid, certificateSha1, true, true, StorageEfsKeyState.Unknown, provider, error,
                    WindowsStorageTransforms.Problem(StorageReasonKind.Unavailable, "efs-key-unavailable",
                        $"Windows could not open this EFS key (error 0x{error:X8})."),
                    certificate.Subject, null, providerName),
            };
        }
    }

    /// <summary>Opens a CAPI key with the prompt Windows needs, owned by <paramref name="ownerWindow"/>.</summary>
    internal StorageEfsKeyEvidence AccessReviewedCapiKey(StorageEfsAssociationSnapshot association, string certificateSha1,
        nint ownerWindow, bool retainedForReview, CancellationToken ct) =>
        Access(association, certificateSha1, ownerWindow, AcquireWindowHandle, StorageEfsKeyProvider.CapiBacked, retainedForReview, ct, null);

    /// <summary>Opens a CNG key with the prompt Windows needs, on the provider's owner thread when one is given.</summary>
    internal StorageEfsKeyEvidence AccessReviewedCngKey(StorageEfsAssociationSnapshot association, string certificateSha1,
        nint ownerWindow, bool retainedForReview, CancellationToken ct, Action<Action>? invokeProviderOwner) =>
        Access(association, certificateSha1, ownerWindow, AcquireWindowHandle | AcquireOnlyNcrypt, StorageEfsKeyProvider.CngBacked,
            retainedForReview, ct, invokeProviderOwner);

    /// <summary>
    /// Shows the Windows export wizard for an associated certificate of the invoker; only a finished export
    /// counts as a completion.
    /// </summary>
    internal BackupResult BackUpAssociatedCertificate(StorageEfsAssociationSnapshot association, string certificateSha1,
        nint ownerWindow, bool retainedForReview, CancellationToken ct, InvokeBackupWizard? invokeWizard,
        Action<Action>? invokeProviderOwner)
    {
        // Refuses before the store is opened unless the association lists the invoker with this
        // thumbprint, compared case-insensitively.
        RequireAssociated(association, certificateSha1);
        ct.ThrowIfCancellationRequested();
        // A zero owner window is returned as a prerequisite problem, so the wizard is shown only
        // with an owning window.
        if (ownerWindow == 0)
            return new(null, WindowsStorageTransforms.Problem(StorageReasonKind.Prerequisite, "efs-backup-owner",
                "Open the Windows backup wizard from a visible LanteZo window."));
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        using var certificate = Find(store, certificateSha1);
        if (certificate is null)
            return new(null, WindowsStorageTransforms.Problem(StorageReasonKind.Missing, "efs-certificate-missing",
                "The EFS certificate is not in this account's personal certificate store."));
        // A supplied invokeWizard replaces the real export wizard; its true or false is taken as
        // the wizard's answer.
        var wizard = invokeWizard ?? ExportWizard;
        bool exported = false;
        // Run is declared while certificate is in scope. invokeProviderOwner must call Run before
        // returning: if it does not, exported stays false and the result reads as a cancel.
        void Run() => exported = wizard(ownerWindow, certificate.Handle);
        if (invokeProviderOwner is not null) invokeProviderOwner(Run); else Run();
        ct.ThrowIfCancellationRequested();
        // A reviewed association stays the basis of the completion even when the wizard ran for it later.
        _ = retainedForReview;
        // Only a true from the wizard yields a completion, keyed to the association identity,
        // invoker SID and thumbprint; false leaves both parts null, the cancel case.
        return exported
            ? new(new StorageEfsBackupCompletion(association.Identity, association.InvokerSid, certificateSha1), null)
            : new(null, null);
    }

    private StorageEfsKeyEvidence Access(StorageEfsAssociationSnapshot association, string certificateSha1, nint ownerWindow,
        uint flags, StorageEfsKeyProvider expected, bool retainedForReview, CancellationToken ct, Action<Action>? invokeProviderOwner)
    {
        // Association and cancellation are checked before the store is opened, as in the backup
        // path.
        RequireAssociated(association, certificateSha1);
        ct.ThrowIfCancellationRequested();
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        using var certificate = Find(store, certificateSha1);
        if (certificate is null)
            return Evidence(association.InvokerSid, certificateSha1, false, null, StorageEfsKeyState.Unknown, expected, null,
                WindowsStorageTransforms.Problem(StorageReasonKind.Missing, "efs-certificate-missing",
                    "The EFS certificate is not in this account's personal certificate store."));
        // error and family are written by Run, possibly on the provider owner thread, and are read
        // only after the callback has returned.
        int error = 0;
        var family = StorageEfsKeyProvider.Unknown;
        void Run() => error = Acquire(certificate, flags, ownerWindow, out family);
        if (invokeProviderOwner is not null) invokeProviderOwner(Run); else Run();
        ct.ThrowIfCancellationRequested();
        _ = retainedForReview;
        // A null provider name sets the provider-present flag to false in the failure evidence.
        var (providerName, _) = ProviderOf(certificate);
        // Healthy needs both success and the expected family. A success with a different family
        // still gives InteractionRequired, with the other-provider message and no error code.
        return error == 0 && family == expected
            ? Evidence(association.InvokerSid, certificateSha1, true, true, StorageEfsKeyState.Healthy, family, null, null,
                certificate.Subject, null, providerName)
            : Evidence(association.InvokerSid, certificateSha1, true, providerName is not null, StorageEfsKeyState.InteractionRequired,
                expected, error == 0 ? null : error,
                WindowsStorageTransforms.Problem(StorageReasonKind.Denied, "efs-key-access",
                    error == 0 ? "The key is held by another kind of provider than reviewed." : $"Windows did not grant access to this EFS key (error 0x{error:X8})."),
                certificate.Subject, null, providerName);
    }

    private static void RequireAssociated(StorageEfsAssociationSnapshot association, string certificateSha1)
    {
        // An empty Users list, or one with no entry for the invoker and this thumbprint, throws
        // the refusal.
        if (!association.Users.Any(user => user.Sid == association.InvokerSid &&
                string.Equals(user.CertificateSha1, certificateSha1, StringComparison.OrdinalIgnoreCase)))
            throw WindowsStorageTransforms.Refuse("efs-key-association",
                "Choose a certificate this account's EFS association actually lists.");
    }

    private static X509Certificate2? Find(X509Store store, string certificateSha1)
    {
        // validOnly false also finds expired or untrusted certificates; when several match, the
        // first is taken.
        var found = store.Certificates.Find(X509FindType.FindByThumbprint, certificateSha1, validOnly: false);
        return found.Count == 0 ? null : found[0];
    }

    private static string? CurrentSid()
    {
        using var current = WindowsIdentity.GetCurrent();
        // Null when the process identity has no user SID.
        return current.User?.Value;
    }

    private static StorageProblem NoKey() => WindowsStorageTransforms.Problem(StorageReasonKind.Missing, "efs-backup-no-key",
        "There is no private key to back up with this certificate.");

    private static StorageEfsKeyEvidence Evidence(string sid, string certificateSha1, bool? certificate, bool? provider,
        StorageEfsKeyState state, StorageEfsKeyProvider family, int? error, StorageProblem? problem,
        string? subject = null, StorageProblem? backupProblem = null, string? providerName = null) =>
        new(sid, certificateSha1.ToLowerInvariant(), certificate, provider, state, family, DateTime.UtcNow, error, problem)
        {
            Subject = subject,
            BackupProblem = backupProblem,
            ProviderName = providerName,
        };

    /// <summary>The provider named by the certificate's key property (CERT_KEY_PROV_INFO_PROP_ID): type 0 is CNG.</summary>
    private static unsafe (string? Name, StorageEfsKeyProvider Provider) ProviderOf(X509Certificate2 certificate)
    {
        uint size = 0;
        // The first call, with null data, only asks for the size; a failure or a zero size means
        // the property is absent.
        if (!CertGetCertificateContextProperty(certificate.Handle, KeyProviderInfo, null, ref size) || size == 0)
            return (null, StorageEfsKeyProvider.Unknown);
        // The buffer holds the structure and the strings it points into, so the name pointer is
        // read while the buffer is still pinned.
        var buffer = new byte[size];
        fixed (byte* data = buffer)
        {
            if (!CertGetCertificateContextProperty(certificate.Handle, KeyProviderInfo, data, ref size))
                return (null, StorageEfsKeyProvider.Unknown);
            var info = (KeyProviderInfoData*)data;
            // A null name pointer gives an empty string, not null, so callers still count the
            // provider as present.
            string name = info->ProviderName == null ? "" : new string(info->ProviderName);
            // Provider type 0 is read as CNG, and any other type as CAPI.
            return (name, info->ProviderType == 0 ? StorageEfsKeyProvider.CngBacked : StorageEfsKeyProvider.CapiBacked);
        }
    }

    /// <summary>Opens the certificate's private key with <paramref name="flags"/>; 0, or the HRESULT of the failure.</summary>
    private static unsafe int Acquire(X509Certificate2 certificate, uint flags, nint ownerWindow, out StorageEfsKeyProvider family)
    {
        family = StorageEfsKeyProvider.Unknown;
        nint window = ownerWindow;
        // The owner window is passed by pointer only when AcquireWindowHandle is set; the local
        // keeps that address valid for the call.
        void* parameters = (flags & AcquireWindowHandle) != 0 ? &window : null;
        if (!CryptAcquireCertificatePrivateKey(certificate.Handle, flags, parameters, out var key, out var keySpec, out var free))
            return Marshal.GetHRForLastWin32Error();
        family = keySpec == NcryptKeySpec ? StorageEfsKeyProvider.CngBacked : StorageEfsKeyProvider.CapiBacked;
        // When callerFree is true the handle belongs to this code and is released with the
        // matching API for its key spec; otherwise it is left alone. The key itself is never used,
        // only whether it opens.
        if (free)
        {
            if (keySpec == NcryptKeySpec) NCryptFreeObject(key);
            else CryptReleaseContext(key, 0);
        }
        return 0;
    }

    /// <summary>The Windows certificate export wizard (CryptUIWizExport) for one certificate context.</summary>
    private static unsafe bool ExportWizard(nint ownerWindow, nint certificateContext)
    {
        // Size is the struct's own size; every field not set stays zero, so no file name or extra
        // stores are supplied.
        var info = new ExportInfo { Size = (uint)sizeof(ExportInfo), SubjectChoice = 1 /* CRYPTUI_WIZ_EXPORT_CERT_CONTEXT */, Context = certificateContext };
        // Flags 0 and a null title; the call's success is what the callers take as a finished
        // export.
        return CryptUIWizExport(0, ownerWindow, null, &info, null);
    }

    /// <summary>
    /// Matches the CRYPT_KEY_PROV_INFO layout read from the property buffer, so the field order and
    /// the types must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct KeyProviderInfoData
    {
        public char* ContainerName;
        public char* ProviderName;
        public uint ProviderType;
        public uint Flags;
        public uint ParameterCount;
        public nint Parameters;
        public uint KeySpec;
    }

    /// <summary>
    /// Sequential layout read by CryptUIWizExport; the pointer-sized fields keep the padding right
    /// on 64-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ExportInfo
    {
        public uint Size;
        public nint FileName;
        public uint SubjectChoice;
        public nint Context;
        public uint StoreCount;
        public nint Stores;
    }

    [LibraryImport("crypt32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool CertGetCertificateContextProperty(nint context, int property, byte* data, ref uint size);

    [LibraryImport("crypt32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool CryptAcquireCertificatePrivateKey(nint context, uint flags, void* parameters,
        out nint key, out uint keySpec, [MarshalAs(UnmanagedType.Bool)] out bool callerFree);

    /// <summary>
    /// The returned status is ignored by Acquire.
    /// </summary>
    [LibraryImport("ncrypt.dll")]
    private static partial int NCryptFreeObject(nint handle);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CryptReleaseContext(nint provider, uint flags);

    [LibraryImport("cryptui.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool CryptUIWizExport(uint flags, nint parent, char* title, ExportInfo* info, void* reserved);
}
