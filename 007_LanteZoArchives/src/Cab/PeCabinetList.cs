namespace LanteZo.Archives.Cab;
/// <summary>
/// Information about cabinet files embedded in a PE image.
/// </summary>
/// <param name="Cabinets">One or more cabinet files embedded in a PE image.</param>
/// <param name="Cut">A value that indicates whether cabinet information was cut from the file, indicating extraction is required to view them.</param>
internal sealed record PeCabinetList(IReadOnlyList<HostCabinet> Cabinets, bool Cut);
