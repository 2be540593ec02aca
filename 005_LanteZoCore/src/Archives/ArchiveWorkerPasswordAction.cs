namespace LanteZo.Core.Archives;

/// <summary>
/// Uses a granted archive password once. The characters are wiped when the call returns, so the
/// consumer must copy what it needs and keep no reference to them.
/// </summary>
public delegate TResult ArchiveWorkerPasswordAction<out TResult>(ReadOnlySpan<char> password);
