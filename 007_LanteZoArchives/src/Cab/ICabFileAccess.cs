namespace LanteZo.Archives.Cab;

/// <summary>
/// How a cabinet reader reaches the files of a cabinet set. OpenRead with followFinalLink opens
/// the named cabinet itself; without it, only a neighbour in the listed directory is opened.
/// ListNames lists a directory's names, and ObserveLeaf reports one listed name's state.
/// </summary>
internal interface ICabFileAccess
{
    Stream OpenRead(string path, bool followFinalLink);

    IReadOnlyList<string> ListNames(string directory);

    CabLeafState ObserveLeaf(string leaf);
}
