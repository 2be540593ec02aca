using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("LanteZo.Tests")]
