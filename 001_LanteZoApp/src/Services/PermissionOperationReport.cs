/*
 * Turns permission and ownership results into readable report text. Write streams a live report
 * through a caller-supplied line callback: a header, then scope notes and verdict counts, then one
 * block per result with its components. Interrupted rebuilds a similar report as a single string
 * from a journaled job's review. Both reports share TreeScopeLines for scope wording and
 * PermissionWords for verdict terms.
 */
using System.Text;
using LanteZo.Core.Jobs;
using LanteZo.Core.Permissions;

namespace LanteZo.App.Services;

internal static class PermissionOperationReport
{
    /// <summary>
    /// Interrupted appends this for a propagation journal that is damaged or has a call that did
    /// not settle.
    /// </summary>
    internal const string DescendantsUnverified = "Descendant effects are unverified.";
    /// <summary>
    /// This text serves as a scope note and also as DescribePropagation's text before any root
    /// result exists.
    /// </summary>
    internal const string PropagationScope = "Windows may update inheriting descendants. LanteZo verifies the selected root.";

    /// <summary>
    /// Detail lines appear only when a tree is passed. The tree and the template are optional.
    /// </summary>
    internal static void Write(
        JobState state,
        PermissionScope? scope,
        int planned,
        IReadOnlyList<PermissionResult> results,
        Action<string> line,
        PermissionTreeSummary? tree = null,
        string? treeTemplate = null,
        bool serverPath = false)
    {
        line("LanteZo permissions and ownership");
        line("Operation state · " + state.Describe());
        if (serverPath)
        {
            line("Verification · SFTP server path");
        }
        // Propagation reports on the selected root only, so the tree scope lines and per-verdict
        // counts are skipped.
        var propagation = scope == PermissionScope.PropagateInheritanceToRenamedDescendants;
        if (propagation)
        {
            line("Scope · Windows inheritance propagation");
            line(PropagationScope);
            if (results.Count == 0)
            {
                line("Awaiting the selected root result.");
            }
        }
        else
        {
            if (tree is { } summary)
            {
                foreach (var scopeLine in TreeScopeLines(summary, scope, treeTemplate))
                {
                    line(scopeLine);
                }
            }
            line($"Reviewed objects · {planned:N0}");
            // Each distinct verdict gets one count line, in the order it first appears in results.
            foreach (var group in results.GroupBy(result => result.Verdict))
            {
                line($"{Describe(group.Key)} · {group.Count():N0}");
            }
            // With 10 planned and 7 results, the report adds the line Awaiting a result · 3.
            if (results.Count < planned)
            {
                line($"Awaiting a result · {planned - results.Count:N0}");
            }
        }
        foreach (var result in results)
        {
            line(string.Empty);
            // SourceIndex is zero-based, so index 0 prints as Object 1.
            line(propagation ? DescribePropagation(result) : $"Object {result.SourceIndex + 1} · {Describe(result.Verdict)}");
            if (tree is not null && result.Detail is { Length: > 0 } subject)
            {
                line(Formatters.SafeName(subject));
            }
            foreach (var component in result.Components)
            {
                line($"{component.Section} · {Describe(component.Verdict)} · {Verification(component.Verification, propagation)}" +
                     (component.NativeError is { } code ? $" · native code {code}" : string.Empty));
                // A component detail identical to the object's detail is skipped, so the same path
                // is not printed twice.
                if (tree is not null && component.Detail is { Length: > 0 } componentDetail && componentDetail != result.Detail)
                {
                    line(Formatters.SafeName(componentDetail));
                }
            }
        }
    }

    internal static string Interrupted(InterruptedJob job)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Interrupted permissions and ownership");
        builder.AppendLine($"Journal started {job.CreatedUtc.ToLocalTime():g}");
        builder.AppendLine("Inspect the object's current permissions before preparing a new change.");
        var review = job.PermissionReview;
        // Without a review, only the three header lines are returned.
        if (review is null)
        {
            return builder.ToString();
        }
        if (review.ServerPath)
        {
            builder.AppendLine("Verification · SFTP server path. Reopen the item through its original SFTP connection for a fresh review.");
        }
        // A damaged journal still lists whatever verdicts and calls could be read.
        if (review.Damaged)
        {
            builder.AppendLine("The journal contains incomplete or damaged evidence. Only the readable prefix is shown.");
        }
        var propagation = review.Scope == PermissionScope.PropagateInheritanceToRenamedDescendants;
        if (propagation)
        {
            builder.AppendLine("Scope · Windows inheritance propagation");
            builder.AppendLine(PropagationScope);
            // The note is added if the journal is damaged, or if any call lacks an outcome or
            // ended as Pending, Failed, Denied or Unverified.
            if (review.Damaged || review.Calls.Any(call => call.Outcome is null or PermissionVerdict.Pending or PermissionVerdict.Failed or PermissionVerdict.Denied or PermissionVerdict.Unverified))
            {
                builder.AppendLine(DescendantsUnverified);
            }
        }
        else if (review.Scope is null)
        {
            builder.AppendLine("The verification scope could not be recovered.");
        }
        else
        {
            if (review.Tree is { } tree)
            {
                foreach (var scopeLine in TreeScopeLines(tree, review.Scope, review.TreeTemplate))
                {
                    builder.AppendLine(scopeLine);
                }
            }
            builder.AppendLine($"Reviewed objects · {job.SourceCount:N0}");
        }
        // In propagation mode every index reads Selected root; otherwise index 2 reads Object 3.
        string Subject(int index)
            => propagation ? "Selected root" : $"Object {index + 1}";
        // Entries are ordered by key, so objects print in ascending index order whatever order the
        // journal holds them in.
        foreach (var entry in review.ObjectVerdicts.OrderBy(entry => entry.Key))
        {
            builder.AppendLine($"{Subject(entry.Key)} · {Describe(entry.Value)}");
        }
        // Calls follow in journal order, and a call with no recorded outcome reads Call outcome
        // unknown.
        foreach (var call in review.Calls)
        {
            builder.AppendLine($"{Subject(call.Target)} · {call.Section} · " +
                (call.Outcome is { } outcome ? Describe(outcome) : "Call outcome unknown") +
                (call.NativeError is { } code ? $" · native code {code}" : string.Empty));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Exactly one scope line comes first, then an ACL source line if a template is given, then
    /// count lines only for counts above zero.
    /// </summary>
    internal static IEnumerable<string> TreeScopeLines(
        PermissionTreeSummary tree,
        PermissionScope? scope = null,
        string? template = null)
    {
        // The refresh wording needs a template; a refresh scope without one falls through to the
        // generic captured-tree line with its root count.
        if (scope == PermissionScope.ResetAccessControlListsOnDescendants)
        {
            yield return "Scope · Reset access ACLs on captured descendants";
        }
        else if (scope == PermissionScope.RefreshInheritedAccessRulesOnDescendants && template is not null)
        {
            yield return "Scope · Refresh inherited access rules on captured descendants";
        }
        else
        {
            yield return "Scope · Captured tree · " + Formatters.Plural(tree.Roots, "root", "roots");
        }
        if (template is not null)
        {
            yield return "ACL source · " + Formatters.SafeName(template);
        }
        if (tree.InaccessibleBranches > 0)
        {
            yield return $"Unreadable or unverified entries and branches · {tree.InaccessibleBranches:N0}";
        }
        if (tree.ExcludedEntries > 0)
        {
            yield return $"Excluded links, special files and mount points · {tree.ExcludedEntries:N0}";
        }
        if (tree.Aliases > 0)
        {
            yield return $"Additional captured hard-link names · {tree.Aliases:N0}";
        }
        if (tree.ProtectedEntries > 0)
        {
            yield return $"Protected entries and branches excluded · {tree.ProtectedEntries:N0}";
        }
    }

    /// <summary>
    /// With no root result yet, this returns the general propagation note. Otherwise it gives the
    /// root's verdict, plus the unverified-descendants sentence when any component records a native
    /// call.
    /// </summary>
    internal static string DescribePropagation(PermissionResult? root)
    {
        if (root is null)
        {
            return PropagationScope;
        }
        var text = "Selected root · " + Describe(root.Verdict);
        return root.Components.Any(component => component.NativeCall is not null)
            ? text + ". Descendant effects are unverified."
            : text;
    }

    /// <summary>
    /// Both word helpers delegate to PermissionWords, so the live and interrupted reports use the
    /// same terms.
    /// </summary>
    internal static string Describe(PermissionVerdict verdict)
    {
        return PermissionWords.Verdict(verdict);
    }

    private static string Verification(PermissionVerification verification, bool propagation)
    {
        return PermissionWords.Verification(verification, propagation);
    }
}
