/*
 * Rebuilds a container archive into a stage file and proves the result before returning it. The
 * bindings are first checked against the frozen plan, and each retained source is reviewed on a
 * worker thread before the transform invocation is prepared. The rebuild then streams the sources
 * into the stage, which is sealed, optionally has its metadata finalized, and is fully decoded by
 * the verifier. Every source is then reviewed again before a verified stage is returned. Optional
 * hooks run at fixed points, and stage writes are stopped on every exit path.
 */
namespace LanteZo.Core.Archives;

/// <summary>
/// A stopped generated sibling output and its ordinary verifier acceptance.
/// </summary>
internal sealed class ArchiveVerifiedNativeStage(ArchiveFileObservation stage, ArchiveVerificationResult verification, ArchiveFileObservation? original, Dictionary<int, ArchiveFileObservation> inputs, IReadOnlyDictionary<int, ArchiveCapturedDirectory>? directories = null)
{
    internal ArchiveFileObservation Stage { get; } = stage;
    internal ArchiveVerificationResult Verification { get; } = verification;
    internal ArchiveFileObservation? Original { get; } = original;
    /// <summary>
    /// The wrapper is read-only but not a copy; the pipeline hands it a dictionary it built itself.
    /// </summary>
    internal IReadOnlyDictionary<int, ArchiveFileObservation> Inputs { get; } = new System.Collections.ObjectModel.ReadOnlyDictionary<int, ArchiveFileObservation>(inputs);
    /// <summary>
    /// A null directory map becomes the plan's shared empty map.
    /// </summary>
    internal IReadOnlyDictionary<int, ArchiveCapturedDirectory> Directories { get; } = directories ?? ArchiveContainerTransformPlan.NoDirectories;
}

internal static class ArchiveRetainedContainerPipeline
{
    internal static async Task<ArchiveVerifiedNativeStage> RebuildAndVerifyAsync(
        ArchiveContainerTransformPlan plan, ArchiveRetainedBinding? original, IReadOnlyDictionary<int, ArchiveRetainedBinding> captured, IArchiveRetainedStage stage, ArchiveTransformClient transform, ArchiveVerificationClient verifier, CancellationToken ct,
        Action? beforeRebuild = null, Action<ArchiveFileObservation>? beforeVerification = null, Action? beforeFinalizing = null, Func<ArchiveFileObservation, ArchiveFileObservation>? finalizeMetadata = null, ArchiveJobPassword? password = null, Action<string>? reading = null)
    {
        ArgumentNullException.ThrowIfNull(plan); ArgumentNullException.ThrowIfNull(captured); ArgumentNullException.ThrowIfNull(stage); ArgumentNullException.ThrowIfNull(transform); ArgumentNullException.ThrowIfNull(verifier);
        try
        {
            // Password and protocol rules are enforced before any file is opened.
            ct.ThrowIfCancellationRequested(); RequirePassword(plan, transform, verifier, password);
            // The counts must agree, at most 100000 inputs are accepted, and an original must be
            // given exactly when the plan has a source.
            if (captured.Count != plan.Inputs.Count || captured.Count > 100000 || (original is null) != (plan.Source is null)) throw Invalid();
            ArchiveCapturedInputs.RequirePlanCost(plan, captured);
            var inputs = captured.ToDictionary();
            var invocation = await Task.Run(() =>
            {
                // Seeding the set with the stage's identity means no original, input or directory
                // may be the stage itself or alias one another; any repeated identity throws
                // SourceChanged.
                var identities = new HashSet<string>(StringComparer.Ordinal) { stage.ObjectIdentity };
                if (original is not null)
                {
                    // The original must match the plan's recorded source length and SHA-256.
                    if (!identities.Add(original.Reviewed.Version.Identity) || original.Reviewed.Version.Length != plan.Source!.SourceLength ||
                        original.Reviewed.Version.Sha256 != plan.Source.SourceSha256) throw Changed();
                    original.File.Review(original.Reviewed, ct);
                }
                foreach (var (id, binding) in inputs)
                {
                    ct.ThrowIfCancellationRequested();
                    if (binding is null || !plan.Inputs.TryGetValue(id, out var expected) || !identities.Add(binding.Reviewed.Version.Identity)) throw Changed();
                    // The reviewed observation, converted with its id, must equal the plan's
                    // expected input exactly.
                    if (binding.Reviewed.Input(id) != expected) throw Changed();
                    binding.File.Review(binding.Reviewed, ct);
                }
                foreach (var directory in plan.Directories.Values) { ct.ThrowIfCancellationRequested(); if (!identities.Add(directory.Reviewed.Version.Identity)) throw Changed(); directory.Review(ct); }
                return ArchiveTransformWire.Prepare(plan, ct);
            }, ct).ConfigureAwait(false);
            // The output is opened with the length bound from the prepared request, after the
            // optional hook has run on the same worker.
            var output = await Task.Run(() => { beforeRebuild?.Invoke(); return stage.BeginRebuild(invocation.Request.OutputLengthBound, ct); }, ct).ConfigureAwait(false);
            // The input opener reports the leaf name before opening each view, and a fresh
            // password grant is created for this call.
            await transform.RebuildAsync(invocation, output, () => original!.File.OpenReadView(original.Reviewed, ct), id => { reading?.Invoke(inputs[id].Reviewed.LeafName); return inputs[id].File.OpenReadView(inputs[id].Reviewed, ct); }, ct, password?.CreateGrant()).ConfigureAwait(false);
            if (beforeFinalizing is not null) await Task.Run(beforeFinalizing, ct).ConfigureAwait(false);
            var sealed_ = await Task.Run(() => stage.SealForVerification(ct), ct).ConfigureAwait(false);
            if (finalizeMetadata is not null)
            {
                var final = await Task.Run(() => finalizeMetadata(sealed_), ct).ConfigureAwait(false);
                // Only the original's own attestation-checked metadata may change after seal;
                // identity, content, parent and object remain the rebuilt immutable version.
                if (final.Version != sealed_.Version || final.ParentIdentity != sealed_.ParentIdentity ||
                    final.LeafName != sealed_.LeafName || final.MemberModified != sealed_.MemberModified || final.MemberMode != sealed_.MemberMode) throw Changed();
                sealed_ = final;
            }
            if (beforeVerification is not null) await Task.Run(() => beforeVerification(sealed_), ct).ConfigureAwait(false);
            // Only a CAB plan carries witnesses, encoded folders and a proof; for other plans all
            // three are null.
            ArchiveCabTransformPlan? cab = plan as ArchiveCabTransformPlan;
            // A selected encoded folder is authenticated against both its content
            // and the exact source-folder multiplicity its compound couples need;
            // ordinary directories retain the existing zero-witness proof shape.
            ArchiveCabVerificationProof? cabProof = cab is null
                ? null
                : ArchiveCabVerificationProof.ForTransform(original, cab.Folders.Select((folder, index) => (folder, index)).Where(item => item.folder.Raw).Select(item => (item.index, item.folder.SourceFolder)).ToArray());
            // End-to-end decode is mandatory even without ForcedVerification.
            var verified = await verifier.VerifyAsync(sealed_.Version, invocation.Expected, () => stage.OpenReadView(sealed_, ct), ct, password?.CreateGrant(), cab?.RequiredWitnesses, cab?.EncodedFolders, cabProof).ConfigureAwait(false);
            // The same Review calls are repeated after verification, so a source that changed
            // during the rebuild or decode can still fail the call before the result is built.
            await Task.Run(() => { stage.Review(sealed_, ct); original?.File.Review(original.Reviewed, ct); foreach (var binding in inputs.Values) { ct.ThrowIfCancellationRequested(); binding.File.Review(binding.Reviewed, ct); } foreach (var directory in plan.Directories.Values) directory.Review(ct); }, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // Bindings are reduced to their reviewed observations in the returned stage.
            return new(sealed_, verified, original?.Reviewed, inputs.ToDictionary(p => p.Key, p => p.Value.Reviewed), plan.Directories);
        }
        finally { stage.StopWrites(); }
    }
    internal static void RequirePassword(ArchiveContainerTransformPlan plan, ArchiveTransformClient transform, ArchiveVerificationClient verifier, ArchiveJobPassword? password)
    {
        // A password must be present or absent as the profile requires, and a present one needs
        // both clients to use the secret protocol.
        ArchiveJobPassword.Require(plan.Expected.Profile, password);
        if (password is not null && (!transform.UsesSecretProtocol || !verifier.UsesSecretProtocol)) throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature, "Password-bearing archive preparation requires fixed protocol-2 worker factories.");
    }
    private static ArchiveWriteException Invalid() => new(ArchiveWriteReason.InvalidRequest, "The retained container bindings do not match the frozen plan.");
    private static ArchiveWriteException Changed() => new(ArchiveWriteReason.SourceChanged, "A retained archive input is stale, aliased or differs from its reviewed plan.");
}
