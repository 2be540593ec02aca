/*
 * Turns inspection results for one item into an observation of whether a requested storage action
 * is eligible, and keeps the item's file handles open while that observation is used. A Pin lease
 * holds the leaf handle and replaces its inspection-and-action pair with a single reference swap,
 * so Observation always recomputes eligibility from one consistent snapshot. Held ties a file
 * handle to an optional allowance charge and releases both together. NativePath is a chain of
 * opened nodes that owns handles only from OwnedFrom onward, which lets a child path borrow its
 * parent's ancestors.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;

namespace LanteZo.Platform.Windows;

internal sealed partial class WindowsStorageTransforms : IStorageTransforms, IStorageEfsSetup
{
    // ReadOnly, SparseFile and Size are evaluated against the requested action in For().
    private sealed partial record Inspection
    {
        internal StorageObservation For(StorageAction? action)
        {
            // With no action, or a problem already recorded, Basic is returned as is. Checks run
            // in order: the EFS conflict first, then read-only, then size, so a read-only
            // 40,000,000,000-byte file being compressed reports read-only-file. Directories, and
            // items already in the requested state, get no problem.
            if (Basic.Ineligible is not null || action is not { } a) return Basic;

            // Compression cannot be enabled on an item that is already encrypted with EFS.
            StorageProblem? ineligible = a is StorageAction.Compress && Basic.Efs == StorageObservationState.Yes
                ? Problem(StorageReasonKind.Unsupported, "efs-conflict",
                    "This item is encrypted with EFS. Compression cannot remove that protection.")
                : NeedsChange(a is StorageAction.Encrypt or StorageAction.Decrypt
                    ? Basic.Efs : Basic.Compression, a) && !Basic.IsDirectory
                    ? ReadOnly
                        ? Problem(StorageReasonKind.ReadOnly, "read-only-file",
                            "The file is read-only; its attributes will not be cleared.")
                        : a is StorageAction.Compress && Size > 30_000_000_000L
                        ? Problem(StorageReasonKind.Unsupported, "enable-size-limit",
                            "This file exceeds LanteZo's qualified 30,000,000,000-byte compression-enable limit.")
                        : a is StorageAction.RemoveCompression && SparseFile && Size >= FirstUnqualifiedSparseRemovalLength
                        ? Problem(StorageReasonKind.Unsupported, "large-sparse-removal",
                            "Windows can allocate space in sparse holes when removing compression. LanteZo does not remove compression from sparse files larger than 30,000,000,000 bytes.")
                        : null
                    : null;
            // The with-expression copies Basic and replaces only Ineligible; a null value means
            // the action is eligible.
            return Basic with { Ineligible = ineligible };
        }
    }

    private sealed class Pin(
        WindowsStorageTransforms adapter,
        StorageTarget target,
        Inspection inspection,
        StorageAction? action,
        Held handle,
        string? invokerSid = null)
        : IStorageReviewLease, IDisposable
    {
        /// <summary>
        /// Inspection and action live in one immutable record, so a single reference swap replaces
        /// them together.
        /// </summary>
        private State _state = new(inspection, action);

        internal WindowsStorageTransforms Adapter => adapter;
        internal Held Handle => handle;
        internal string? InvokerSid => invokerSid;
        internal StorageAction? Action => Volatile.Read(ref _state).Action;

        public StorageTarget Target => target;

        public StorageObservation Observation
        {
            get
            {
                var state = Volatile.Read(ref _state);
                // The snapshot is read once, so the facts and the action always come from the same
                // update.
                return state.Inspection.For(state.Action);
            }
        }

        /// <summary>
        /// The current facts are kept and only the requested action changes.
        /// </summary>
        internal StorageObservation Reframe(StorageAction? requested) =>
            Update(Volatile.Read(ref _state).Inspection, requested);

        internal StorageObservation Update(Inspection facts, StorageAction? requested)
        {
            Interlocked.Exchange(ref _state, new State(facts, requested));
            // The result is computed from the arguments rather than by re-reading _state, so a
            // concurrent update cannot change what this call returns.
            return facts.For(requested);
        }

        /// <summary>
        /// This becomes false once the handle is closed, for example after Dispose.
        /// </summary>
        public bool IsAlive => !handle.File.IsClosed && !handle.File.IsInvalid;

        public void Dispose() => handle.Dispose();

        private sealed record State(Inspection Inspection, StorageAction? Action);
    }

    private sealed class Held(SafeFileHandle file, IDisposable? charge) : IDisposable
    {
        private IDisposable? _charge = charge;

        internal SafeFileHandle File => file;

        internal void AdoptTraversalCharge()
        {
            var claimed = StorageNativeAllowance.RequireCurrent().ClaimTraversal();
            // Any charge held before is swapped out and disposed, so only the newest traversal
            // claim stays attached to this handle.
            Interlocked.Exchange(ref _charge, claimed)?.Dispose();
        }

        public void Dispose()
        {
            try
            {
                file.Dispose();
            }
            finally
            {
                // The charge is released even if closing the file throws; swapping in null means a
                // second Dispose does not release it again.
                Interlocked.Exchange(ref _charge, null)?.Dispose();
            }
        }
    }

    // Every STMA-relevant fact for one component, captured from its held handle.
    internal sealed partial record NodeFacts(
        StorageObjectIdentity Identity,
        uint Attributes,
        uint Links,
        long Size,
        bool IsDirectory,
        bool DeletePending,
        uint CaseFlags);

    internal sealed record VolumeFacts(
        string Binding,
        uint Flags,
        ulong AllocationUnit);

    // Capture one node from its held handle.
    private sealed record Node(Held Handle, NodeFacts Facts)
    {
        /// <summary>The component name the node was opened by; empty for a volume root.</summary>
        internal string Name { get; init; } = "";
    }

    private sealed class NativePath(List<Node> nodes, VolumeFacts volume, int ownedFrom = 0)
        : IDisposable
    {
        internal List<Node> Nodes => nodes;
        internal VolumeFacts Volume => volume;
        internal int OwnedFrom => ownedFrom;
        internal Held Leaf => nodes[^1].Handle;
        internal NodeFacts LeafFacts => nodes[^1].Facts;

        // Transfer leaf handle-ownership to the caller.
        internal Held TakeLeaf()
        {
            // Once the leaf is removed from the list, this path's Dispose no longer closes it, and
            // the caller becomes responsible for disposing it.
            var leaf = Leaf;
            nodes.RemoveAt(nodes.Count - 1);
            return leaf;
        }

        // The ancestors are borrowed from this chain; the new path owns only
        // the appended child.
        internal NativePath BorrowAncestorsAndAppend(Node child)
        {
            // A new list is built, so the original chain is unchanged. From three nodes, the
            // result has four nodes with ownedFrom 3, and its Dispose closes only the child.
            List<Node> chain = [.. nodes, child];
            return new NativePath(chain, volume, nodes.Count);
        }

        public void Dispose()
        {
            // Only the handles this path owns are disposed, in reverse order.
            for (int i = nodes.Count - 1; i >= ownedFrom; i--) nodes[i].Handle.Dispose();
            // Only this path's own list is cleared; the lender's list keeps its nodes, and a
            // second Dispose finds nothing to close.
            nodes.Clear();
        }
    }
}
