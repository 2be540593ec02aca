namespace LanteZo.Archives.Writing;

/// <summary>
/// How the LZX encoder chooses its tokens: Optimal prices every path through the frame with the
/// previous pass's code lengths, Greedy takes the longest match at each position, and Literals
/// sends every byte as a literal.
/// </summary>
internal enum CabLzxParse
{
    Optimal,
    Greedy,
    Literals,
}
