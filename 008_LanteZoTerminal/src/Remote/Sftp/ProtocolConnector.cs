using LanteZo.Remote.Ftp;

namespace LanteZo.Remote.Sftp;

/// <summary>Hands each profile to the client of its protocol: SSH for sftp, FTP for the rest.</summary>
public sealed class ProtocolConnector(SshNetConnector ssh, FluentFtpConnector ftp) : ISftpConnector
{
    public IRemoteSession Connect(RemoteProfile profile, RemoteSignIn signIn, CancellationToken ct) =>
        profile.IsSftp ? ssh.Connect(profile, signIn, ct) : ftp.Connect(profile, signIn, ct);
}
