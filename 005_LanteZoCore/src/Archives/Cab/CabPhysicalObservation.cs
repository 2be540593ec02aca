namespace LanteZo.Core.Archives.Cab;

/// <summary>Physical observation after plan-time geometry checks have run.</summary>
internal sealed record CabPhysicalObservation(
	CabHeader Header, IReadOnlyList<ArchiveCabFolderWitness> Witnesses,
	IReadOnlyList<(long Start, long Length)> Runs);
