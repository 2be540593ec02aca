using System.Runtime.CompilerServices;

// The tests reach the D-Bus client and the permissions broker's client side.
[assembly: InternalsVisibleTo("LanteZo.Tests")]
