/*
 * Lists interrupted permission jobs in a journal directory and compares one retained local source
 * with its live state. Both entry points throw PlatformNotSupportedException off Windows. Scan
 * returns an empty list when no permissions folder exists and otherwise hands it to the shared
 * PermissionJournalRecovery scan. InspectCurrent inspects the source path through
 * WindowsPermissionService. It then checks the retained calls for that source against the live
 * identity digest and, when that matches, the live security revision against the last owner call's
 * digests.
 */
namespace LanteZo.Platform.Windows.Permissions;
using System.Collections.Immutable;
using LanteZo.Core.Jobs;
using LanteZo.Core.Permissions;

/// Reopens retained native permission reviews without restoring, repairing, or writing resources.
public static class WindowsPermissionJournalRecovery
{
    /// Lists committed reviews left by interrupted Windows permission jobs.
    public static IReadOnlyList<InterruptedJob> Scan(string journalDirectory,
        CancellationToken cancellation = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("NTFS permission history requires Windows.");
        }

        // A missing subfolder yields an empty list before any directory owner is opened.
        var root = System.IO.Path.Join(journalDirectory, "permissions");
        if (!Directory.Exists(root))
        {
            return Array.Empty<InterruptedJob>();
        }

        // The owner is disposed when Scan returns, after the shared scan has finished with root.
        using var owner = new WindowsAnalysisPrivateDirectory(journalDirectory, "permissions");
        return PermissionJournalRecovery.Scan(owner, root, cancellation);
    }

    /// Reads current observable fields without restoring or mutating the live resource.
    public static PermissionCurrentObservation InspectCurrent(InterruptedJob job, int sourceIndex,
        CancellationToken cancellation = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Current NTFS ACL inspection requires Windows.");
        }

        // Only permission jobs whose review is not a server path are accepted, and sourceIndex
        // must name one of job.Sources.
        if (!job.IsPermissions || job.PermissionReview is not { ServerPath: false } review ||
            sourceIndex < 0 || sourceIndex >= job.Sources.Count)
        {
            throw new ArgumentException("Select a retained local permissions source.", nameof(job));
        }

        var path = job.Sources[sourceIndex];
        // The subject comes from the recorded path alone, with a local authority, an Unknown
        // object kind and links allowed.
        var subject = new PermissionSubject(Core.Resources.Location.FileSystem(path),
            path, path, new PermissionAuthority(PermissionAuthorityKind.Local, "local", 0),
            PermissionObjectKind.Unknown, PermissionLinkPolicy.Allow);
        using var inspection = new WindowsPermissionService().Inspect(subject,
            PermissionSections.Identity | PermissionSections.Access |
            PermissionSections.Owner | PermissionSections.Audit | PermissionSections.Review,
            cancellation);
        var current = inspection.Snapshot;
        var access = current.Access;
        var dacl = access.Value?.Acl as WindowsDacl;
        // With no binding there is no identity to compare, so only access status, DACL form,
        // entries, owner id and the first available problem text are returned.
        if (current.Binding is null)
        {
            return new PermissionCurrentObservation(path, null, null, null,
                current.BindingProblem ?? access.Reason ?? "The current NTFS path could not be bound.")
            { AccessStatus = access.Status, WindowsAclForm = dacl?.Form,
                WindowsAccessEntries = dacl?.Entries ?? ImmutableArray<WindowsAce>.Empty,
                OwnerId = current.Owner.Value?.Id };
        }

        // Calls are limited to this source and put in step order so LastOrDefault picks the latest
        // owner call.
        var calls = review.Calls.Where(call => call.Target == sourceIndex).OrderBy(call => call.Step).ToArray();
        var identities = calls.Select(call => call.IdentityDigest).Distinct(StringComparer.Ordinal).ToArray();
        // Identity is compared only when the retained calls hold exactly one distinct digest;
        // digests A, A compare, while A, B or none leave it null.
        var sameIdentity = identities.Length == 1
            ? identities[0] == PermissionJournalNames.IdentityDigest(current.Binding.Identity)
            : (bool?)null;
        // The recorded call is provenance, not live truth; revisions decide whether it is still current.
        var sameOwner = sameIdentity == true
            ? calls.LastOrDefault(call => call.Section == PermissionSections.Owner)
            : null;
        string? relation = null;
        // Owner calls count only when the live identity matches; otherwise relation stays null.
        if (sameOwner is not null)
        {
            string? digest;
            try
            {
                digest = PermissionRevision.Read(current, PermissionSections.Identity |
                    PermissionSections.Access | PermissionSections.Owner | PermissionSections.Audit |
                    PermissionSections.Review)?.Digest;
            }
            catch (Exception exception) when (exception is InvalidDataException or NotSupportedException)
            {
                // A revision that cannot be read for these two reasons is reported as unavailable
                // instead of failing the observation.
                digest = null;
            }

            // Expected is checked before observed and before, so a digest equal to several of them
            // reports the first match.
            relation = digest is null ? "Current security revision is unavailable"
                : digest == sameOwner.Expected ? "Matches the last retained expected security revision"
                : digest == sameOwner.Observed ? "Matches the last retained observed security revision"
                : digest == sameOwner.Before ? "Matches the last retained before security revision"
                : "Differs from the last retained before and expected security revisions";
        }

        // When the calls disagree on identity, sameIdentity is null and the problem text names the
        // disagreement.
        return new PermissionCurrentObservation(path, null, current.Binding.Identity, sameIdentity,
            identities.Length > 1 ? "The retained calls disagree on the original identity." : null)
        { AccessStatus = access.Status, WindowsAclForm = dacl?.Form,
            WindowsAccessEntries = dacl?.Entries ?? ImmutableArray<WindowsAce>.Empty,
            OwnerId = current.Owner.Value?.Id, SecurityRevisionRelation = relation };
    }
}
