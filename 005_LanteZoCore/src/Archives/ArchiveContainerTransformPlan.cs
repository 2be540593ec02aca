/*
 * Defines the read-only shape of a container transform plan: its source assessment, inputs keyed
 * by id, edits, additions and expected manifest. It also holds internal capture cost, owner and
 * directory data.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Archives;

public abstract class ArchiveContainerTransformPlan
{
    /// <summary>The committed base captured when native selection or CAB handling began.</summary>
    public abstract ArchiveAssessment Source { get; }
    public abstract IReadOnlyDictionary<int, ArchiveTransformInput> Inputs { get; }
    public abstract IReadOnlyList<ArchiveTransformEdit> Edits { get; }
    public abstract IReadOnlyList<ArchiveTransformAddition> Additions { get; }
    public abstract ArchiveWriteManifest Expected { get; }

    /// <summary>
    /// Shared empty read-only map that plans without captured directories can return.
    /// </summary>
    internal static readonly IReadOnlyDictionary<int, ArchiveCapturedDirectory> NoDirectories =
        new System.Collections.ObjectModel.ReadOnlyDictionary<int, ArchiveCapturedDirectory>(
            new Dictionary<int, ArchiveCapturedDirectory>());

    /// <summary>
    /// A private protected constructor limits subclasses to derived types within this assembly.
    /// </summary>
    private protected ArchiveContainerTransformPlan() { }

    internal abstract ArchiveCapturedInputCost CaptureCost { get; }
    internal abstract ArchiveCapturedInputs CaptureOwner { get; }
    internal abstract IReadOnlyDictionary<int, ArchiveCapturedDirectory> Directories { get; }
}
