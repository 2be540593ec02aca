namespace LanteZo.Core.Archives;

/// <summary>
/// The local files and directories captured for one archive write, each held open (files) or
/// observed (directories) under the id the plan names it by. The set is filled, then sealed; only
/// a sealed set plans a write. A borrowed subset shares the owner's files and never disposes them.
/// </summary>
internal sealed class ArchiveCapturedInputs : IDisposable
{
    private const int MaximumEntries = 100000;
    private readonly object gate = new();
    private readonly Dictionary<int, ArchiveRetainedBinding> bindings = new();
    private readonly Dictionary<int, ArchiveCapturedDirectory> directories = new();
    private readonly ArchiveCapturedInputs? borrowedFrom;
    private Action<string, string, IReadOnlySet<string>, CancellationToken>? destinationReview;
    private long metadataBytes, heapBytes, nameChars;
    private bool sealedSet;
    private bool disposed;

    internal ArchiveCapturedInputs() { }

    private ArchiveCapturedInputs(ArchiveCapturedInputs owner)
    {
        borrowedFrom = owner;
        destinationReview = owner.destinationReview;
        CabEdit = owner.CabEdit;
    }

    /// <summary>The captured files by input id, each with the observation it was captured at.</summary>
    internal IReadOnlyDictionary<int, ArchiveRetainedBinding> Bindings
    {
        get { lock (gate) { Live(); return new Dictionary<int, ArchiveRetainedBinding>(bindings); } }
    }

    internal IReadOnlyDictionary<int, ArchiveCapturedDirectory> Directories
    {
        get { lock (gate) { Live(); return new Dictionary<int, ArchiveCapturedDirectory>(directories); } }
    }

    /// <summary>The metadata, heap and name cost everything captured so far retains.</summary>
    internal ArchiveCapturedInputCost Cost
    {
        get { lock (gate) return new(metadataBytes, heapBytes, nameChars); }
    }

    /// <summary>The planned CAB replacement the selection was captured for, if any.</summary>
    internal ArchiveCabEditDescriptor? CabEdit { get; private set; }

    internal void SetCabEditDescriptor(ArchiveCabEditDescriptor? descriptor)
    {
        lock (gate) { Open(); CabEdit = descriptor; }
    }

    /// <summary>Lets the selection tree the inputs come from refuse a destination inside them.</summary>
    internal void SetDestinationReview(Action<string, string, IReadOnlySet<string>, CancellationToken> review)
    {
        ArgumentNullException.ThrowIfNull(review);
        lock (gate) { Open(); destinationReview = review; }
    }

    /// <summary>Opens and observes one local file under a new id; the set keeps it open until disposed.</summary>
    internal void Capture<T>(int id, Func<T> open, CancellationToken ct) where T : class, IArchiveRetainedFile
    {
        ArgumentNullException.ThrowIfNull(open);
        ct.ThrowIfCancellationRequested();
        lock (gate) { Open(); RequireNewId(id); }
        var file = open();
        try
        {
            var reviewed = file.Observe(ct);
            lock (gate)
            {
                Open(); RequireNewId(id);
                Charge(checked(256L + reviewed.MetadataDigest.Length), checked(512L + 2L * (reviewed.LeafName.Length + reviewed.ParentIdentity.Length)),
                    reviewed.LeafName.Length);
                bindings.Add(id, new ArchiveRetainedBinding(file, reviewed));
            }
        }
        catch
        {
            (file as IDisposable)?.Dispose();
            throw;
        }
    }

    /// <summary>Observes one local directory under a new id; later reviews observe it again.</summary>
    internal void CaptureDirectory(int id, Func<CancellationToken, ArchiveDirectoryObservation> observe, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(observe);
        ct.ThrowIfCancellationRequested();
        lock (gate) { Open(); RequireNewId(id); }
        var reviewed = observe(ct);
        lock (gate)
        {
            Open(); RequireNewId(id);
            Charge(checked(256L + reviewed.MetadataDigest.Length), checked(512L + 2L * (reviewed.LeafName.Length + reviewed.ParentIdentity.Length)),
                reviewed.LeafName.Length);
            directories.Add(id, new ArchiveCapturedDirectory(this, id, observe, reviewed));
        }
    }

    /// <summary>Charges names and heap the selection retains beside the captured objects.</summary>
    internal void RetainSelection(long names, long heap)
    {
        if (names < 0 || heap < 0) throw ArchiveWriteBudget.Limit();
        lock (gate) { Live(); Charge(0, heap, names); }
    }

    /// <summary>The addition that writes the captured directory id under name.</summary>
    internal ArchiveTransformAddition DirectoryAddition(string name, int id)
    {
        lock (gate)
        {
            Live();
            return directories.TryGetValue(id, out var directory)
                ? ArchiveTransformAddition.FromCapturedDirectory(name, directory)
                : throw Invalid();
        }
    }

    /// <summary>Observes the directory again; any difference from the captured observation is a change.</summary>
    internal void ReviewDirectory(Func<CancellationToken, ArchiveDirectoryObservation> observe,
        ArchiveDirectoryObservation reviewed, CancellationToken ct)
    {
        lock (gate) Live();
        if (!observe(ct).Matches(reviewed)) throw Changed();
    }

    internal void RequireBorrowedFrom(ArchiveCapturedInputs owner)
    {
        if (!ReferenceEquals(borrowedFrom, owner)) throw Invalid();
    }

    /// <summary>Reviews every captured object once more and closes the set to further capture.</summary>
    internal void Seal(CancellationToken ct)
    {
        ArchiveRetainedBinding[] files;
        ArchiveCapturedDirectory[] folders;
        lock (gate) { Live(); files = [.. bindings.Values]; folders = [.. directories.Values]; }
        foreach (var binding in files)
        {
            ct.ThrowIfCancellationRequested();
            binding.File.Review(binding.Reviewed, ct);
        }
        foreach (var directory in folders)
        {
            ct.ThrowIfCancellationRequested();
            directory.Review(ct);
        }
        lock (gate) { Live(); sealedSet = true; }
    }

    /// <summary>
    /// Refuses a stage folder the captured directories contain, through the selection tree that
    /// can tell; without one, a stage folder that is itself a captured directory is refused.
    /// </summary>
    internal void ReviewSelectionDestination(string? path, string identity, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentException.ThrowIfNullOrEmpty(identity);
        Action<string, string, IReadOnlySet<string>, CancellationToken>? review;
        HashSet<string> selected;
        lock (gate)
        {
            Live();
            review = destinationReview;
            selected = directories.Values.Select(directory => directory.Reviewed.Version.Identity).ToHashSet(StringComparer.Ordinal);
        }
        if (selected.Contains(identity)) throw Changed();
        review?.Invoke(path, identity, selected, ct);
    }

    /// <summary>
    /// A sealed view of some of the captured ids. It reviews and plans through the same objects
    /// and never disposes them.
    /// </summary>
    internal ArchiveCapturedInputs BorrowSubset(IReadOnlySet<int> inputs, IReadOnlySet<int> folders, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(folders);
        ct.ThrowIfCancellationRequested();
        lock (gate)
        {
            Live();
            if (!sealedSet) throw Invalid();
            var view = new ArchiveCapturedInputs(this);
            foreach (var id in inputs)
            {
                if (!bindings.TryGetValue(id, out var binding)) throw Invalid();
                var file = binding.File is IArchiveCapturedInputFile owned ? owned.BorrowFor(view) : binding.File;
                view.bindings.Add(id, binding with { File = file });
            }
            foreach (var id in folders)
            {
                if (!directories.TryGetValue(id, out var directory)) throw Invalid();
                view.directories.Add(id, directory.BorrowFor(view));
            }
            // The view retains its share of the owner's cost, at least the part its own objects need.
            long count = Math.Max(1, bindings.Count + directories.Count);
            long part = view.bindings.Count + view.directories.Count;
            view.metadataBytes = metadataBytes * part / count;
            view.heapBytes = heapBytes * part / count;
            view.nameChars = nameChars * part / count;
            view.sealedSet = true;
            return view;
        }
    }

    /// <summary>Plans the write of the sealed set over source with the given edits and additions.</summary>
    internal ArchiveContainerTransformPlan CreatePlan(ArchiveWriteProfile profile, ArchiveAssessment? source,
        IReadOnlyList<ArchiveTransformEdit> edits, IReadOnlyList<ArchiveTransformAddition> additions,
        CancellationToken ct, IReadOnlyList<ArchiveCapturedDirectoryMerge>? merges = null, long retainedHeapBytes = 0)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArchiveTransformInput[] inputs;
        ArchiveCapturedInputCost cost;
        lock (gate)
        {
            Live();
            if (!sealedSet) throw Invalid();
            inputs = bindings.OrderBy(pair => pair.Key).Select(pair => pair.Value.Reviewed.Input(pair.Key)).ToArray();
            cost = new(metadataBytes, heapBytes, nameChars);
        }
        return profile.Format switch
        {
            ArchiveWriteFormat.Zip => ArchiveZipTransformPlan.CreateCaptured(profile, source, inputs, edits, additions,
                cost, ct, this, merges, retainedHeapBytes),
            ArchiveWriteFormat.Tar or ArchiveWriteFormat.TarGzip or ArchiveWriteFormat.TarBzip2 or ArchiveWriteFormat.TarZstd
                or ArchiveWriteFormat.TarXz => ArchiveTarTransformPlan.CreateCaptured(profile, source!, inputs, edits, additions,
                cost, ct, this, merges, retainedHeapBytes),
            ArchiveWriteFormat.SevenZip => ArchiveSevenZipTransformPlan.CreateCaptured(profile, source!, inputs, edits, additions,
                cost, ct, this, merges, retainedHeapBytes),
            ArchiveWriteFormat.Rar5 => ArchiveRar5TransformPlan.CreateCaptured(profile, source!, inputs, edits, additions,
                cost, ct, this, merges, retainedHeapBytes),
            ArchiveWriteFormat.Cab => ArchiveCabTransformPlan.CreateCaptured(profile, source, inputs, edits, additions,
                cost, ct, this, merges, retainedHeapBytes),
            _ when ArchiveStandalone.IsStandalone(profile.Format) => merges is { Count: > 0 }
                ? throw Invalid()
                : ArchiveStandaloneTransformPlan.CreateCaptured(profile, source, inputs, edits, additions, cost, ct, this),
            _ => throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature,
                "This archive format cannot be written from captured inputs."),
        };
    }

    /// <summary>
    /// Requires that a plan was built over exactly these captured files and charged their cost.
    /// </summary>
    internal static void RequirePlanCost(ArchiveContainerTransformPlan plan,
        IReadOnlyDictionary<int, ArchiveRetainedBinding> captured)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(captured);
        if (plan.CaptureOwner is not { } owner)
        {
            if (captured.Count != 0 || plan.CaptureCost != default) throw Invalid();
            return;
        }
        var bindings = owner.Bindings;
        if (plan.CaptureCost != owner.Cost || captured.Count != bindings.Count) throw Invalid();
        foreach (var (id, binding) in captured)
        {
            if (!bindings.TryGetValue(id, out var own) || !ReferenceEquals(own.File, binding.File)
                || !own.Reviewed.Matches(binding.Reviewed) || !plan.Inputs.ContainsKey(id)) throw Invalid();
        }
    }

    public void Dispose()
    {
        IArchiveRetainedFile[] files;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            files = borrowedFrom is null ? [.. bindings.Values.Select(binding => binding.File)] : [];
            bindings.Clear();
            directories.Clear();
        }
        List<Exception>? failures = null;
        foreach (var file in files)
        {
            try { (file as IDisposable)?.Dispose(); }
            catch (Exception exception) { (failures ??= []).Add(exception); }
        }
        if (failures is not null) throw new AggregateException(failures);
    }

    private void Charge(long metadata, long heap, long names)
    {
        var total = new ArchiveWriteBudget();
        total.RetainCapturedInputs(new(checked(metadataBytes + metadata), checked(heapBytes + heap), checked(nameChars + names)));
        metadataBytes += metadata;
        heapBytes += heap;
        nameChars += names;
    }

    private void RequireNewId(int id)
    {
        if (id <= 0 || bindings.ContainsKey(id) || directories.ContainsKey(id)) throw Invalid();
        if (bindings.Count + directories.Count >= MaximumEntries) throw ArchiveWriteBudget.Limit();
    }

    private void Open()
    {
        Live();
        if (sealedSet || borrowedFrom is not null) throw Invalid();
    }

    private void Live() => ObjectDisposedException.ThrowIf(disposed, this);

    private static ArchiveWriteException Invalid() => new(ArchiveWriteReason.InvalidRequest,
        "The captured archive inputs do not match this request.");

    private static ArchiveWriteException Changed() => new(ArchiveWriteReason.SourceChanged,
        "A captured archive source changed after it was reviewed.");
}
