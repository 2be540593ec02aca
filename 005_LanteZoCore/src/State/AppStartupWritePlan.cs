using System.Linq;

namespace LanteZo.Core.State;

/// <summary>
/// The folders startup may write to, each paired with its purpose, derived from the candidate
/// locations plus the optional root-session, portable-probe and runtime temporary folders.
/// </summary>
public sealed class AppStartupWritePlan
{
    private AppStartupWritePlan(IReadOnlyList<AppPaths> candidates, string runtimeTemp, string? rootSessionParent, string? portableProbe)
    {
        // Every process-reachable filesystem colocation touchpoint is named here.
        var folders = new List<(string Purpose, string Folder)>();
        // Candidate folders come first, in candidate order; the runtime temporary folder is always
        // added last.
        foreach (var candidate in candidates) folders.AddRange(candidate.WriteFolders);
        if (rootSessionParent is not null) folders.Add(("private root-session allocation", rootSessionParent));
        if (portableProbe is not null) folders.Add(("portable data write probe", portableProbe));
        // Account mutations coordinate on this namespace.
        if (OperatingSystem.IsLinux())
            folders.Add(("account mutation coordination", AccountMutationCoordinator.InstalledLinuxRoot));
        folders.Add(("runtime temporary files and native helper scratch", runtimeTemp));
        Candidates = candidates;
        // Distinct drops only pairs equal in both purpose and folder, compared ordinally; the
        // first occurrence keeps its place, so one folder listed under two purposes appears twice.
        WriteFolders = folders.Distinct().ToArray();
        RuntimeTemporaryDirectory = runtimeTemp;
        RootSessionParent = rootSessionParent;
        PortableWriteProbeDirectory = portableProbe;
    }

    /// <summary>
    /// Only this factory can add root-session and portable-probe folders; the temporary folder is
    /// used exactly as passed.
    /// </summary>
    internal static AppStartupWritePlan ForCandidates(IReadOnlyList<AppPaths> candidates, string runtimeTemp, string? rootSessionParent, string? portableProbe) =>
        new(candidates, runtimeTemp, rootSessionParent, portableProbe);

    /// <summary>A plan for one selected location, without root-session or portable-probe folders.</summary>
    public static AppStartupWritePlan ForSelected(AppPaths paths) =>
        new([paths ?? throw new ArgumentNullException(nameof(paths))],
            Path.GetFullPath(Path.GetTempPath()),
            rootSessionParent: null, portableProbe: null);

    public IReadOnlyList<AppPaths> Candidates { get; }
    /// <summary>The ordered, de-duplicated write folders with their purposes.</summary>
    public IReadOnlyList<(string Purpose, string Folder)> WriteFolders { get; }
    public string RuntimeTemporaryDirectory { get; }
    public string? RootSessionParent { get; }
    public string? PortableWriteProbeDirectory { get; }
}
