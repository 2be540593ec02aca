using System.Collections.Immutable;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.FileSystem;

/// <summary>
/// Collects what every input of one output was observed to be: the held objects that contributed
/// and whether any of them carried EFS protection. Unix objects carry none; an object whose
/// identity cannot be read makes the input unknown.
/// </summary>
public sealed class OutputEfsObservation
{
    private readonly object _gate = new();
    private readonly List<Contributor> _contributors = [];
    private OutputProtection _protection = OutputProtection.None;
    private bool _unknown;

    /// <summary>Whether the output carries protection taken from its inputs.</summary>
    public enum OutputProtection
    {
        None,
        Efs,
        Unknown,
    }

    /// <summary>One held input, by the identity it had when it was read.</summary>
    public sealed record Contributor(FileIdentity Identity);

    /// <summary>What the output was built from, fixed when it is taken.</summary>
    public sealed record Receipt(ImmutableArray<Contributor> Contributors, OutputProtection Protection, bool HasUnknownInput);

    /// <summary>Records a held Linux descriptor as an input; Linux has no EFS.</summary>
    public void ObserveOpenedLinux(SafeFileHandle file) => ObserveUnix(file);

    /// <summary>Records a held macOS descriptor as an input; macOS has no EFS.</summary>
    public void ObserveOpenedMac(SafeFileHandle file) => ObserveUnix(file);

    /// <summary>The inputs observed so far.</summary>
    public Receipt Current
    {
        get
        {
            lock (_gate)
                return new Receipt([.. _contributors], _unknown ? OutputProtection.Unknown : _protection, _unknown);
        }
    }

    private void ObserveUnix(SafeFileHandle file)
    {
        var identity = UnixFiles.Stat(file)?.Identity;
        lock (_gate)
        {
            if (identity is not { } known) { _unknown = true; return; }
            // The same object observed before and after a read counts once.
            if (!_contributors.Any(c => c.Identity == known)) _contributors.Add(new Contributor(known));
        }
    }
}
