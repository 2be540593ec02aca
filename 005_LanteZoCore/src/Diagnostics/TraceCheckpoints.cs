using System.Diagnostics;

namespace LanteZo.Core.Diagnostics;

/// <summary>
/// Named checkpoints for test builds; calls are compiled away unless <c>LANTEZO_TEST_HOOKS</c> is defined.
/// </summary>
public static class TraceCheckpoints {
    /// <summary>
    /// Call sites and their argument expressions are dropped unless the symbol is defined.
    /// </summary>
    [Conditional("LANTEZO_TEST_HOOKS")]
    public static void Pass(string name) { }

    [Conditional("LANTEZO_TEST_HOOKS")]
    public static void Record(string what) { }
}
