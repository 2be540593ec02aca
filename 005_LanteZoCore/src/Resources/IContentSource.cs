namespace LanteZo.Core.Resources;

/// <summary>Random-access bytes of one item, opened by a provider. Disposing closes it.</summary>
public interface IContentSource : IDisposable
{
    string DisplayName { get; }

    long Length { get; }

    bool CanSeek { get; }

    /// <summary>The local path when the content is a local file, otherwise null.</summary>
    string? LocalPath { get; }

    /// <summary>Reads at <paramref name="offset"/>; returns fewer bytes than asked near the end, 0 at the end.</summary>
    int Read(long offset, Span<byte> buffer);

    /// <summary>The revision read, or null when the source cannot tell one.</summary>
    ContentRevision? GetRevision();
}

/// <summary>Content held open by its handle, which can tell whether its name still leads to it.</summary>
public interface IHeldContentSource : IContentSource
{
    bool IsStillNamed();
}
