using System.Runtime.CompilerServices;

// The tests drive a session over the private fixture paths.
[assembly: InternalsVisibleTo("LanteZo.Tests")]
