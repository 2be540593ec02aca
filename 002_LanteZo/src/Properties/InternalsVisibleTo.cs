using System.Runtime.CompilerServices;

// The tests reach the copy destination's parse and resolve rules.
[assembly: InternalsVisibleTo("LanteZo.Tests")]
