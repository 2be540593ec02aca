/*
 * Computes section-scoped fingerprints of permission snapshots. Read writes the snapshot's model,
 * the chosen section set, any server state and each selected observation to a binary stream, then
 * hashes it with SHA-256 into uppercase hex. Two revisions are equal only when both their section
 * sets and their digests match, so two reads of the same sections can be compared directly.
 * PermissionTreeEntry places a subject, its binding, a revision named Before and a draft in a tree
 * by parent index and depth, and PermissionTreeSummary holds counters for a whole tree.
 */
using System.Collections.Immutable;
using System.Text;

namespace LanteZo.Core.Permissions;

/// <summary>
/// Equality, hashing, ToString and Deconstruct are written by hand and compare only the section set
/// and the digest.
/// </summary>
internal readonly struct PermissionRevision : IEquatable<PermissionRevision>
{
    private readonly PermissionSections sections; /// <summary>Gets the revision domain covered by the digest.</summary>
    public PermissionSections Sections { get => sections; init => sections = value; }
    private readonly string digest; /// <summary>Gets a digest over exactly <see cref="Sections"/>.</summary>
    public string Digest { get => digest; init => digest = value; }
    /// <summary>Initializes a value-equal section-scoped revision.</summary>
    public PermissionRevision(PermissionSections Sections, string Digest)
    { this.sections = Sections; this.digest = Digest; }
    /// <summary>
    /// Returns null when there is neither a binding nor a server state, or when sections is None or
    /// has bits outside Everything. It also returns null when a selected observation is missing,
    /// has a status other than Present or Absent, or is Present without a value. Malformed ACL data
    /// throws InvalidDataException instead of returning null.
    /// </summary>
    internal static PermissionRevision? Read(PermissionSnapshot snapshot, PermissionSections sections)
    {
        // Because && binds tighter than ||, this reads as "both are null, or None, or unknown
        // bits".
        if (snapshot.Binding is null && snapshot.ServerState is null ||
            sections == PermissionSections.None || (sections & ~PermissionSections.Everything) != 0) return null;
        using MemoryStream stream = new();
        // The writer leaves the stream open so the stream can still be hashed after the writer is
        // disposed and flushed.
        using (BinaryWriter writer = new(stream, Encoding.UTF8, true))
        {
            // The model and the section set are hashed first, so identical payloads under a
            // different model or section set give different digests.
            writer.Write((int)snapshot.Model);
            writer.Write((int)sections);
            if (snapshot.ServerState is not null)
            {
                writer.Write(snapshot.ServerState.Target.Digest);
                writer.Write(snapshot.ServerState.Flags);
                writer.Write(snapshot.ServerState.NativeMode);
                writer.Write(snapshot.ServerState.Size);
                writer.Write(snapshot.ServerState.ModifiedUtcTicks);
            }
            // A section that was not requested adds nothing and succeeds. A requested section
            // writes its status, a has-value flag and then its payload, so Absent without a value
            // still changes the digest.
            bool Permission<T>(PermissionSections section, PermissionObservation<T>? observation, Action<T> value) where T : struct
            {
                if ((sections & section) == 0) return true;
                if (observation is null || observation.Status is not (PermissionReadStatus.Present or PermissionReadStatus.Absent) ||
                    observation.Status == PermissionReadStatus.Present && observation.Value is null) return false;
                writer.Write((int)observation.Status);
                writer.Write(observation.Value.HasValue);
                if (observation.Value is { } typed) value(typed);
                return true;
            }
            // A principal is hashed by its kind, id and authority.
            void Principal(LanteZo.Core.FileSystem.Principal principal) {
                writer.Write((int)principal.Kind);
                writer.Write(principal.Id);
                writer.Write(principal.Authority);
            }
            void Acl(PermissionAclValue value)
            {
                ReadOnlySpan<byte> bytes;
                // Each ACL type writes its own tag byte (0 to 4), so the same bytes under
                // different types never hash alike.
                if (value.Acl is WindowsDacl windows)
                {
                    writer.Write((byte)0);
                    writer.Write((int)windows.Form);
                    // Only the Entries form hashes descriptor bytes. Any other form returns after
                    // writing the form, with no length prefix.
                    if (windows.Form != WindowsDaclForm.Entries) return;
                    ImmutableArray<byte> descriptor = windows.SecurityDescriptor; bytes = descriptor.AsSpan();
                    // A self-relative security descriptor has a 20-byte header, and its DACL
                    // offset is the little-endian uint at byte 16.
                    if (bytes.Length < 20) throw new InvalidDataException("The bound descriptor is incomplete.");
                    uint offset = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes[16..]);
                    // Requiring offset ≤ length − 8 keeps the full 8-byte ACL header in range, so
                    // the size read at offset + 2 cannot overrun. For example, offset 20 in a
                    // 28-byte descriptor passes.
                    if (offset < 20 || offset > bytes.Length - 8) throw new InvalidDataException("The bound ACL offset is invalid.");
                    ushort size = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(bytes[(int)(offset + 2)..]);
                    // The ACL must fit between its offset and the end. In the 28-byte example,
                    // only a size of exactly 8 is accepted.
                    if (size < 8 || size > bytes.Length - offset) throw new InvalidDataException("The bound ACL size is invalid.");
                    // Only the DACL bytes are hashed, not the owner, group or SACL parts of the
                    // descriptor.
                    bytes = bytes.Slice((int)offset, size);
                }
                else if (value.Acl is PosixAcl posix)
                {
                    writer.Write((byte)1);
                    ImmutableArray<byte> descriptor = posix.Bytes; bytes = descriptor.AsSpan();
                }
                else if (value.Acl is WindowsSacl integrity)
                {
                    // The integrity form also hashes its presence flag and control fields,
                    // including whether a resource manager control byte exists.
                    writer.Write((byte)4);
                    writer.Write(integrity.Present);
                    writer.Write(integrity.Control.Flags);
                    writer.Write(integrity.Control.DescriptorRevision);
                    writer.Write(integrity.Control.ResourceManagerControl.HasValue);
                    if (integrity.Control.ResourceManagerControl is { } resourceManagerControl)
                        writer.Write(resourceManagerControl);
                    ImmutableArray<byte> descriptor = integrity.Bytes; bytes = descriptor.AsSpan();
                }
                else if (value.Acl is OpaquePermissionAcl opaque)
                {
                    writer.Write((byte)2);
                    ImmutableArray<byte> descriptor = opaque.Bytes; bytes = descriptor.AsSpan();
                }
                else if (value.Acl is DarwinAcl darwin)
                {
                    writer.Write((byte)3);
                    ImmutableArray<byte> descriptor = darwin.FileSecurity; bytes = descriptor.AsSpan();
                }
                else throw new InvalidDataException("This ACL does not have revision evidence.");
                // The limit is 1 << 20, or 1,048,576 bytes per ACL.
                if (bytes.Length > 1 << 20) throw new InvalidDataException("The ACL exceeds the revision budget.");
                // The length prefix keeps one section's bytes from running into the next section's
                // bytes.
                writer.Write(bytes.Length); writer.Write(bytes);
            }
            void Control(WindowsAclControl value) {
                // Only the DACL-related control bits and SelfRelative are hashed, so changes to
                // other control bits leave the digest unchanged.
                writer.Write(unchecked((ushort)(value.Flags & (WindowsAclControlFlags.DaclProtected | WindowsAclControlFlags.DaclAutoInherited | WindowsAclControlFlags.DaclDefaulted |
                        WindowsAclControlFlags.DaclAutoInheritRequired | WindowsAclControlFlags.DaclPresent |
                        WindowsAclControlFlags.SelfRelative))));
                writer.Write(value.DescriptorRevision);
            }
            // Bits outside KnownBits are masked out, so unknown flag values do not affect the
            // digest.
            void Flags(PermissionFlagsValue value) { writer.Write(value.KnownBits); writer.Write(value.Bits & value.KnownBits); }
            void Volume(PermissionVolumePolicy value) => writer.Write(value.HonorsOwnership);
            // A missing time is written as −1, which keeps it distinct from any real tick count.
            void Times(PermissionTimesValue value) { writer.Write(value.Modified is { } modified ? modified.UtcTicks : -1L); writer.Write(value.Created is { } created ? created.UtcTicks : -1L); }
            void Capabilities(PermissionFileCapabilities value) { writer.Write(value.Bytes.Length); writer.Write(value.Bytes.AsSpan()); }
            // Sections are hashed in this fixed order, so reordering these calls changes every
            // digest. Short-circuiting stops at the first unreadable section and returns null.
            if (!Permission(PermissionSections.Owner, snapshot.Owner, Principal) ||
                !Permission(PermissionSections.Group, snapshot.Group, Principal) ||
                !Permission(PermissionSections.Mode, snapshot.Mode, writer.Write) ||
                !Permission(PermissionSections.Access, snapshot.Access, Acl) ||
                !Permission(PermissionSections.Defaults, snapshot.Defaults, Acl) ||
                !Permission(PermissionSections.Inheritance, snapshot.Inheritance, Control) ||
                !Permission(PermissionSections.Audit, snapshot.Audit, Acl) ||
                !Permission(PermissionSections.Flags, snapshot.Flags, Flags) ||
                !Permission(PermissionSections.VolumePolicy, snapshot.VolumePolicy, Volume) ||
                !Permission(PermissionSections.Times, snapshot.Times, Times) ||
                !Permission(PermissionSections.FileCapabilities, snapshot.FileCapabilities, Capabilities)) return null;
        }
        // GetBuffer can be longer than the data written, so only Length bytes are hashed. The
        // checked cast throws if the length exceeds int.
        return new(sections, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            stream.GetBuffer().AsSpan(0, checked((int)stream.Length)))));
    }
    /// <summary>
    /// Produces a record-style string such as "PermissionRevision { Sections = Owner, Digest = …
    /// }".
    /// </summary>
    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append("PermissionRevision");
        builder.Append(" { ");
        if (PrintMembers(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Sections = ").Append(Sections.ToString());
        builder.Append(", Digest = ").Append((object)Digest);
        return true;
    }
    public static bool operator ==(PermissionRevision left, PermissionRevision right) => left.Equals(right);
    public static bool operator !=(PermissionRevision left, PermissionRevision right) => !(left == right);
    /// <summary>
    /// Combines the two member hashes with a multiplier, the same way as the equality check.
    /// </summary>
    public override int GetHashCode() =>
        EqualityComparer<PermissionSections>.Default.GetHashCode(sections) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(digest);
    public override bool Equals(object? obj) => obj is PermissionRevision other && Equals(other);
    public bool Equals(PermissionRevision other) =>
        EqualityComparer<PermissionSections>.Default.Equals(sections, other.sections) && EqualityComparer<string>.Default.Equals(digest, other.digest);
    public void Deconstruct(out PermissionSections Sections, out string Digest)
    { Sections = this.Sections; Digest = this.Digest; }
}

/// <summary>
/// ParentIndex and Depth place the entry inside a flat list of entries. VisitOnly is an extra
/// init-only flag that is not part of the positional parameters.
/// </summary>
internal sealed record PermissionTreeEntry(
    int ParentIndex, int Depth, PermissionSubject Subject, PermissionBinding Binding,
    PermissionRevision Before, PermissionDraft Draft) { internal bool VisitOnly { get; init; } }
/// <summary>Aggregate, allocation-free tree counters.</summary>
internal readonly record struct PermissionTreeSummary(
    int Roots, int InaccessibleBranches, int ExcludedEntries, int Aliases,
    int ProtectedEntries = 0);
