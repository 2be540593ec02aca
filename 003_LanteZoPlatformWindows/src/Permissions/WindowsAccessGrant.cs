using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using LanteZo.Core.Jobs;
using LanteZo.Core.Permissions;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Records;
using LanteZo.Core.Resources;

namespace LanteZo.Platform.Windows.Permissions;

/// <summary>
/// One access rule to withdraw, chosen only from the numbered list that the
/// consumer was shown. <para>The choice carries the rule's contents as well as
/// its place, so the patch is built from the rule the consumer actually read —
/// and is refused, rather than guessed at, when the place now holds a different
/// rule or the access rules themselves have changed.</para></summary>
/// <param name="Number">The 1-based place in the numbered list that was shown.</param>
/// <param name="Sid">The trustee's SID.</param>
/// <param name="Mask">The rights mask.</param>
/// <param name="Flags">The access-control flags. Always zero from this module.</param>
/// <param name="Ordinal">
/// Which of the identical rules, from first to last, is the one shown at that place.
/// </param>
/// <param name="Identical">
/// How many entries in the whole list are byte-for-byte the rule that was shown.
/// </param>
/// <param name="DaclDigest">
/// The digest of the access rules the list was read from, and only that.
/// </param>
public sealed record WindowsRuleChoice(
    int Number,
    string Sid,
    uint Mask,
    byte Flags,
    int Ordinal,
    int Identical,
    string DaclDigest);

/// <summary>
/// One grant or one withdrawal of a single access rule on a Windows object, from
/// start to finish.
/// </summary>
/// <remarks>
/// <para>
/// <b>Grant.</b> The trustee is typed as a SID, like every other permission edit
/// here. A SID that already holds an explicit allow rule is refused.
/// </para>
/// <para>
/// <b>Remove.</b> The rule is chosen by <em>place</em>, not by identity. What is
/// submitted is a check against the place's contents plus a plan to delete that
/// rule. Where the two disagree, or the access rules no longer match the digest
/// the list was read from, the submission is refused and the refusal is the whole
/// message.
/// </para>
/// <para>
/// In either direction the change itself is one AddWindowsAce or ChangeWindowsAce,
/// prepared against the captured observation and submitted as one job.
/// </para>
/// </remarks>
public sealed class WindowsAccessGrantReview : IDisposable
{
    private readonly ItemRef _source;
    private PermissionInspection? _inspection;
    private ReviewedPermissionOperation? _prepared;

    /// <summary>
    /// Whether changing a rule on this object can be reviewed here at all, and why
    /// not when it cannot.
    /// </summary>
    public static string? GrantRefusal(PermissionSnapshot snapshot)
    {
        // Folders go through the folder-only check, and everything else through the general edit
        // refusal with no qualified writes allowed. A non-null message from either ends the check
        // before the DACL form is examined.
        string? refusal = snapshot.Binding?.Identity.Kind == PermissionObjectKind.Folder
            ? new WindowsPermissionService().CanReviewFolderOnly(snapshot)
                ? null
                : "A folder-only grant requires a simple, unprotected DACL on a writable local NTFS directory."
            : WindowsPermissionService.EditRefusal(snapshot, WindowsQualifiedWrites.None);
        if (refusal is not null)
            return refusal;
        // Even when the edit checks pass, only a DACL held as a security descriptor with revision
        // 2 or 4 can be reviewed. Any other form or revision yields this refusal.
        return snapshot.Access.Value?.Acl is WindowsDacl { Form: WindowsDaclForm.SecurityDescriptor, Revision: 2 or 4 }
            ? null
            : "This object has no reviewable NTFS access-rule list.";
    }

    /// <summary>The observation the review was captured from.</summary>
    public PermissionSnapshot Snapshot { get; }
    /// <summary>The permissions the prepared edit is expected to leave.</summary>
    public PermissionSnapshot? Expected { get; private set; }
    /// <summary>Why this object cannot be reviewed here, or <c>null</c> where it can.</summary>
    public string? Refusal { get; }

    /// <summary>The trustee the submitted edit grants or withdraws, as a SID.</summary>
    public string? GrantedSid { get; private set; }
    /// <summary>The preset the submitted edit grants, or <c>null</c> for a removal.</summary>
    public WindowsGrantPreset? GrantedRights { get; private set; }
    /// <summary>The effective rights mask the submitted edit grants or withdraws.</summary>
    public uint? GrantedMask { get; private set; }
    /// <summary>Whether the submitted edit withdraws a rule rather than granting one.</summary>
    public bool IsRemoval { get; private set; }

    /// <summary>Whether an edit has been prepared for submission.</summary>
    public bool IsPrepared => _prepared is not null;
    /// <summary>Whether the original observation still backs the review.</summary>
    public bool IsCaptured => _inspection is not null;

    /// <summary>How many access rules the object had before the edit.</summary>
    public int BeforeRuleCount => BeforeDacl?.Entries.Length ?? 0;
    /// <summary>How many access rules the object will have after the edit.</summary>
    public int? ExpectedRuleCount => ExpectedDacl?.Entries.Length;

    /// <summary>The signed-in account's SID.</summary>
    public static string? CurrentAccountSid =>
        OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().User?.Value : null;

    /// <summary>The observed access rules the edit is built on.</summary>
    public WindowsDacl? BeforeDacl =>
        Snapshot.Access.Value?.Acl as WindowsDacl;

    /// <summary>The access rules the edit intends to leave in force.</summary>
    public WindowsDacl? ExpectedDacl =>
        Expected?.Access.Value?.Acl as WindowsDacl;

    /// <summary>
    /// The digest of the observed access rules, or <c>null</c> where they could
    /// not be read.
    /// </summary>
    public string? DaclDigest { get; }

    /// <summary>The access rule the edit withdraws, once prepared.</summary>
    public WindowsRuleChoice? Removal { get; private set; }

    /// <summary>The exact rule whose withdrawal was submitted, once prepared.</summary>
    public WindowsAce? RemovedEntry { get; private set; }

    /// <summary>
    /// The SHA-256 digest, as hexadecimal, of the DACL bytes inside the object's
    /// security descriptor, or <c>null</c> where there is no readable access
    /// rule list at all.
    /// </summary>
    public static string? DigestOf(PermissionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The digest covers only a DACL held inside a security descriptor. Any other form, or no
        // ACL at all, gives null.
        if (snapshot.Access.Value?.Acl is not WindowsDacl { Form: WindowsDaclForm.SecurityDescriptor } acl)
            return null;
        ReadOnlySpan<byte> descriptor = acl.SecurityDescriptor.AsSpan();
        // 20 bytes is the fixed self-relative descriptor header, and the 4-byte DACL offset sits
        // at byte 16.
        if (descriptor.Length < 20)
            return null;
        uint offset = BinaryPrimitives.ReadUInt32LittleEndian(descriptor[16..]);
        // An offset of zero means the descriptor has no DACL, and it fails the lower bound. The
        // upper bound leaves room for the 8-byte ACL header.
        if (offset < 20 || offset > descriptor.Length - 8)
            return null;
        // The ACL size is the 16-bit field two bytes into that header. Only those bytes are
        // hashed, so a change to the owner, group or SACL leaves the digest as it was.
        int length = BinaryPrimitives.ReadUInt16LittleEndian(descriptor[(int)(offset + 2)..]);
        return length < 8 || length > descriptor.Length - (int)offset
            ? null
            : Convert.ToHexString(SHA256.HashData(descriptor.Slice((int)offset, length)));
    }

    /// <summary>
    /// Whether one entry of the observed access rules is an explicit allow rule
    /// this tool can withdraw — an ordinary allow entry with no access-control
    /// flags, a rights mask and a trustee.
    /// </summary>
    public static bool IsRemovable(WindowsAce entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Type 0 is the allow type. Zero flags rules out both inherited entries and entries that
        // propagate to children.
        return entry is { Kind: WindowsAceKind.Ordinary, Type: 0, Flags: 0, Mask: not null, Principal: not null };
    }

    /// <summary>
    /// Chooses the access rule to withdraw by its place in the numbered list,
    /// and reports where that place and the rest of its rule would land — its
    /// ordinal among the rules identical to it, and how many of the whole list
    /// are identical to it byte for byte.
    /// </summary>
    /// <remarks>
    /// A rule that is not removable, or a number outside the list, is refused.
    /// A rule that is no longer where its own contents say it is surfaces as a
    /// refusal at <see cref="PrepareRemove"/>.
    /// </remarks>
    public WindowsRuleChoice Choose(int number) =>
        BeforeDacl is { Form: WindowsDaclForm.SecurityDescriptor } acl &&
            DaclDigest is { } digest
                ? Choose(acl, digest, number)
                : throw new NotSupportedException("The original DACL could not be read.");

    internal static WindowsRuleChoice Choose(WindowsDacl acl, string digest, int number)
    {
        // The number is 1-based, so zero, negatives and anything past the last entry are refused
        // before indexing.
        if (number < 1 || number > acl.Entries.Length)
            throw new NotSupportedException(
                "Enter a rule number shown in the bound NTFS permissions list.");
        WindowsAce entry = acl.Entries[number - 1];
        if (!IsRemovable(entry))
            throw new NotSupportedException(
                "Only one explicit non-inheriting ALLOW rule can be removed here.");
        // ordinal counts the identical entries up to and including the chosen one, and identical
        // counts them across the whole list. For example, identical entries at indexes 1, 4 and 6
        // with number 5 give ordinal 2 and identical 3.
        int ordinal = 0, identical = 0;
        for (int index = 0; index < acl.Entries.Length; index++)
        {
            if (!Identical(acl.Entries[index], entry))
                continue;
            identical++;
            // index is 0-based and number is 1-based, so index < number includes the chosen entry
            // itself.
            if (index < number)
                ordinal = identical;
        }
        return new WindowsRuleChoice(
            number, entry.Principal!.Value.Id, entry.Mask!.Value, entry.Flags, ordinal, identical, digest);
    }

    /// <summary>
    /// Two entries are identical only when their raw bytes match as well as their parsed fields.
    /// </summary>
    private static bool Identical(WindowsAce entry, WindowsAce other) =>
        entry.Kind == other.Kind && entry.Type == other.Type && entry.Flags == other.Flags &&
        entry.Mask == other.Mask && entry.Principal == other.Principal &&
        entry.Bytes.AsSpan().SequenceEqual(other.Bytes.AsSpan());

    /// <summary>
    /// The index in the observed access rules of the rule this choice means, or
    /// -1 where the number of matching rules no longer agrees with the choice.
    /// </summary>
    internal static int Resolve(WindowsDacl acl, WindowsRuleChoice choice)
    {
        // Matching here uses type, flags, mask and SID. The && chain stops before the increment on
        // any mismatch, so ordinal ends as the total number of matches, and found is the match
        // whose count equals choice.Ordinal.
        int found = -1, ordinal = 0;
        for (int index = 0; index < acl.Entries.Length; index++)
        {
            WindowsAce? entry = acl.Entries[index];
            if (entry is not null && entry.Kind == WindowsAceKind.Ordinary &&
                entry.Type == 0 && entry.Flags == choice.Flags &&
                entry.Mask == choice.Mask &&
                string.Equals(entry.Principal?.Id, choice.Sid, StringComparison.Ordinal) &&
                ++ordinal == choice.Ordinal)
                found = index;
        }
        // A total other than choice.Identical gives -1, even where the ordinal-th match was found.
        if (ordinal != choice.Identical)
            return -1;
        return found;
    }

    /// <summary>Reads the object's rules and reserves them for a review.</summary>
    public static WindowsAccessGrantReview Capture(
        ItemRef source, FileDetailsSnapshot properties, CancellationToken cancellation)
    {
        // Folders are read in folder-only mode, matching the folder-only preparation used for them
        // below.
        PermissionInspection inspection = WindowsTerminalPermissionReader.Inspect(
            source, properties, cancellation, folderOnly: source.Kind == EntryKind.Folder);
        // If construction throws, the inspection is released here. Once the review is constructed,
        // it owns the inspection and releases it in Prepare, PrepareRemove or Dispose.
        try { return new WindowsAccessGrantReview(source, inspection); }
        catch { inspection.Dispose(); throw; }
    }

    private WindowsAccessGrantReview(ItemRef source, PermissionInspection inspection)
    {
        _source = source;
        _inspection = inspection;
        Snapshot = inspection.Snapshot;
        // Refusal and digest are computed once, from the captured snapshot. Later changes to the
        // object are not reflected in either.
        Refusal = GrantRefusal(Snapshot);
        DaclDigest = DigestOf(Snapshot);
    }

    /// <summary>Builds a patch that grants this SID one preset of rights.</summary>
    public void Prepare(string sid, WindowsGrantPreset preset, CancellationToken cancellation)
    {
        // A review prepares only once. After a failed attempt, a retry also throws, because the
        // inspection has already been released.
        if (_prepared is not null)
            throw new InvalidOperationException("This access rule was already prepared.");
        if (Refusal is not null)
            throw new NotSupportedException(Refusal);
        PermissionInspection inspection = _inspection ??
            throw new InvalidOperationException(
                "The original binding was released. Reopen its permissions.");
        PermissionSnapshot before = Snapshot;
        Principal trustee;
        try
        {
            // Surrounding whitespace is trimmed, and the SID is bound to the snapshot subject's
            // authority. Parse failures of the three listed kinds become a NotSupportedException
            // carrying a usage hint.
            trustee = new Principal(PrincipalKind.Sid, sid.Trim(), before.Subject.Authority.Id);
        }
        catch (Exception exception) when (
            exception is ArgumentException or FormatException or OverflowException)
        {
            throw new NotSupportedException(
                "Enter a complete Windows SID, such as S-1-5-4.", exception);
        }
        WindowsDacl? beforeAcl = before.Access.Value?.Acl as WindowsDacl;
        if (beforeAcl is null)
            throw new NotSupportedException("The original DACL could not be read.");
        // A SID that already holds an explicit (not inherited) allow rule is refused.
        if (beforeAcl.Entries.Any(entry =>
            entry.Kind == WindowsAceKind.Ordinary &&
            entry.Principal == trustee &&
            (entry.Flags & 0x10) == 0))
            throw new NotSupportedException(
                "This SID already has an explicit allow rule. Review that rule in the desktop editor.");
        IsRemoval = false;
        // Unknown preset values throw ArgumentOutOfRangeException rather than the user-facing
        // NotSupportedException.
        WindowsFileAccessPreset filePreset = preset switch
        {
            WindowsGrantPreset.Read => WindowsFileAccessPreset.Read,
            WindowsGrantPreset.ReadAndExecute => WindowsFileAccessPreset.ReadAndExecute,
            WindowsGrantPreset.Modify => WindowsFileAccessPreset.Modify,
            WindowsGrantPreset.FullControl => WindowsFileAccessPreset.FullControl,
            _ => throw new ArgumentOutOfRangeException(nameof(preset))
        };
        // The proposed entry carries the preset's effective mask with no generic bits, and that
        // mask is what GrantedMask reports.
        WindowsAce proposed = WindowsPermissionAclPatch.SimpleEntry(
            WindowsAceKind.Ordinary, trustee, WindowsFileAccessRights.PresetMask(filePreset));
        try
        {
            // The draft holds exactly one delta, applied at the binding root.
            var draft = new PermissionDraft(PermissionScope.BindingRoot, ImmutableCollectionsMarshal.AsImmutableArray<PermissionDelta>([new AddWindowsAce(proposed)]));
            (ReviewedPermissionOperation prepared, PermissionSnapshot expected) = _source.Kind == EntryKind.Folder
                    ? new WindowsPermissionService().PrepareFolderOnly(inspection, _source, draft, cancellation)
                    : WindowsPermissionService.Prepare(inspection, _source, draft, cancellation);
            _prepared = prepared;
            Expected = expected;
            GrantedSid = trustee.Id;
            GrantedRights = preset;
            GrantedMask = proposed.Mask;
        }
        catch
        {
            // The inspection is released on failure as well as on success, so any attempt ends the
            // capture and a retry needs a fresh Capture.
            inspection.Dispose();
            _inspection = null;
            throw;
        }
        inspection.Dispose();
        _inspection = null;
    }

    /// <summary>Builds a patch that withdraws the one rule the choice names.</summary>
    /// <remarks>
    /// Everything about the place is re-established here against the rules this
    /// review captured: the access rules still have the digest the choice was read
    /// from, and the rule at that place is still that rule. A mismatch is,
    /// deliberately, refused: re-choosing the nearest matching rule would be a
    /// silent pick, which is exactly what a numbered list cannot license.
    /// </remarks>
    public void PrepareRemove(WindowsRuleChoice choice, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(choice);
        if (_prepared is not null)
            throw new InvalidOperationException("This access rule was already prepared.");
        if (Refusal is not null)
            throw new NotSupportedException(Refusal);
        PermissionInspection inspection = _inspection ??
            throw new InvalidOperationException(
                "The original binding was released. Reopen its permissions.");
        PermissionSnapshot before = Snapshot;
        WindowsDacl? beforeAcl = before.Access.Value?.Acl as WindowsDacl;
        if (beforeAcl is not { Form: WindowsDaclForm.SecurityDescriptor } ||
            DaclDigest is not { } digest)
            throw new NotSupportedException("The original DACL could not be read.");
        // The hex digests are compared ordinally, so any change to the DACL bytes between the list
        // and this review refuses the removal.
        if (!string.Equals(choice.DaclDigest, digest, StringComparison.Ordinal))
            throw new NotSupportedException(
                "The access rules changed after the list was read, so nothing was removed. Read them again and choose again.");
        int index = Resolve(beforeAcl, choice);
        // The resolved entry must sit exactly at the shown place and still be removable; otherwise
        // nothing is prepared.
        if (index < 0 || index + 1 != choice.Number || !IsRemovable(beforeAcl.Entries[index]))
            throw new NotSupportedException(
                "The chosen rule is not where the list showed it, so nothing was removed.");
        WindowsAce current = beforeAcl.Entries[index];
        // This flag is set before preparation and stays set if preparation throws.
        IsRemoval = true;
        try
        {
            // The withdrawal is expressed as a change at that index, carrying the entry read there
            // and null in place of a replacement.
            var draft = new PermissionDraft(PermissionScope.BindingRoot, ImmutableCollectionsMarshal.AsImmutableArray<PermissionDelta>([new ChangeWindowsAce(index, current, null)]));
            (ReviewedPermissionOperation prepared, PermissionSnapshot expected) = _source.Kind == EntryKind.Folder
                    ? new WindowsPermissionService().PrepareFolderOnly(inspection, _source, draft, cancellation)
                    : WindowsPermissionService.Prepare(inspection, _source, draft, cancellation);
            _prepared = prepared;
            Expected = expected;
            GrantedSid = current.Principal!.Value.Id;
            GrantedMask = current.Mask;
            RemovedEntry = current;
            Removal = choice;
        }
        catch
        {
            inspection.Dispose();
            _inspection = null;
            throw;
        }
        inspection.Dispose();
        _inspection = null;
    }

    /// <summary>Submits the prepared edit. One job, one apply.</summary>
    public Job Submit(JobManager jobs)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        // The exchange takes the prepared operation atomically, so only one caller can submit it.
        // Any later call finds null and throws.
        ReviewedPermissionOperation operation = Interlocked.Exchange(ref _prepared, null) ??
            throw new InvalidOperationException("Review the proposed access rule before applying it.");
        // The operation is disposed whether submission returns or throws, so a failed submit needs
        // a new review.
        try { return jobs.SubmitPermissions(operation); }
        finally { operation.Dispose(); }
    }

    /// <summary>Releases the captured observation and any unsubmitted review.</summary>
    public void Dispose()
    {
        // Each exchange leaves its field null, so Dispose can be repeated and disposes each object
        // at most once.
        Interlocked.Exchange(ref _prepared, null)?.Dispose();
        Interlocked.Exchange(ref _inspection, null)?.Dispose();
    }
}
