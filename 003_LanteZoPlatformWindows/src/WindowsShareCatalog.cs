/*
 * Records holding share and discovered-host details for display, and an access exception that also
 * carries a server name.
 */
using LanteZo.Core.Network;
using LanteZo.Core.Resources;

namespace LanteZo.Platform.Windows;

public sealed record ShareTag(string Server, string Share, string Remark, bool IsSpecial);

public sealed record NetworkHostTag(NetworkHost Host) : IDisplayDetails
{
    /// <summary>
    /// Maps the host's discovery source to a label, with "Server" for any other source.
    /// </summary>
    public string KindText => Host.Source switch
    {
        "WS-Discovery" => "Computer",
        "Bonjour" => "File server",
        _ => "Server",
    };

    /// <summary>
    /// Joins the non-empty parts with a middle dot: detail "NAS", no address and source "Bonjour"
    /// give "NAS · announced by Bonjour".
    /// </summary>
    public string DetailsText => string.Join(" · ",
        new[]
        {
            Host.Detail,
            Host.Address?.ToString(),
            Host.Source == "known" ? "reached before" : "announced by " + Host.Source,
        }.Where(s => !string.IsNullOrEmpty(s)));
}

public sealed class NetworkAuthenticationRequiredException : UnauthorizedAccessException
{
    public string Server { get; }

    public NetworkAuthenticationRequiredException() { }

    public NetworkAuthenticationRequiredException(string server, string message) : base(message)
    {
        Server = server;
    }
}
