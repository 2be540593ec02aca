using System.Globalization;
using System.Numerics;
using Avalonia.Controls;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private static partial class AnalysisCleanupReviewDialog
    {
        /// <summary>A cleanup total to the byte, e.g. "1,234,567 bytes"; totals are summed as BigInteger and may exceed UInt128.</summary>
        private static string ExactBytes(BigInteger bytes) =>
            bytes == BigInteger.One ? "1 byte" : bytes.ToString("N0", CultureInfo.CurrentCulture) + " bytes";
    }
}
