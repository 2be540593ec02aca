/*
 * Opens the Windows permission grant or removal form for a bound NTFS file or folder. If the
 * object, the grant review, the current rules or the properties don't allow it, a message goes
 * into _windowsPermissionProblem and nothing else changes. Otherwise the form state is reset and a
 * cancellable async capture is started under a new generation.
 */
namespace LanteZo.Terminal;
using LanteZo.Core.Inspect;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Permissions;
using LanteZo.Platform.Windows.Permissions;

internal sealed partial class LocalTerminalSession
{
    private void OpenWindowsAccessGrant(bool remove = false)
    {
        var snapshot = _windowsPermission;
        if (snapshot?.Binding?.Identity is not { Kind: PermissionObjectKind.File or PermissionObjectKind.Directory })
        {
            _windowsPermissionProblem = "Grant review needs a bound local NTFS file or folder.";
            return;
        }
        var refusal = WindowsAccessGrantReview.GrantRefusal(snapshot);
        if (refusal is not null)
        {
            _windowsPermissionProblem = refusal;
            return;
        }
        // Removal is refused only when a WindowsDacl was read and none of its entries is
        // removable.
        if (remove && snapshot.Access.Value?.Acl is WindowsDacl current &&
            !current.Entries.Any(WindowsAccessGrantReview.IsRemovable))
        {
            _windowsPermissionProblem = "No explicit non-inheriting ALLOW rule is available on this object.";
            return;
        }
        // The source, summary and path from the last properties read are required for the capture.
        if (_windowsProperties?.Summary is not { } summary || _propertiesSource is not { } source || _propertiesPath is not { } path)
        {
            _windowsPermissionProblem = "Read this object's current properties again before reviewing a grant.";
            return;
        }

        CloseWindowsAccessGrant();
        _page = Page.PermissionGrantForm;
        _detailOffset = 0;
        _windowsGrantPreset = WindowsGrantPreset.ReadOnly;
        _windowsGrantRemoving = remove;
        if (remove)
        {
            // Removal records the digest and rule count of the snapshot the form opened from; the
            // count is 0 when the ACL is not a WindowsDacl.
            _windowsRemovalReadDigest = WindowsAccessGrantReview.DigestOf(snapshot);
            _windowsRemovalReadRules = snapshot.Access.Value?.Acl is WindowsDacl acl ? acl.Entries.Length : 0;
        }
        var ownerSid = WindowsAccessGrantReview.CurrentAccountSid ?? "";
        // A grant starts with the current account SID filled in and the cursor after it, or an
        // empty field if no SID is known; a removal starts empty.
        if (remove) _field.Set("", 4, 0, 0);
        else _field.Set(ownerSid, 184, 0, ownerSid.Length);
        _windowsGrantBusy = true;
        // The new generation and stop source set this capture apart from any earlier one.
        var generation = ++_windowsGrantGeneration;

        var stop = _windowsGrantStop = new CancellationTokenSource();
        CaptureWindowsGrantAsync(source, summary, path, generation, stop);
    }
}
