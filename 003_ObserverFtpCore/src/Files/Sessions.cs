using ObserverFtp.Core.Sites;

namespace ObserverFtp.Core.Files;

/// <summary>
/// The only place the protocol picks the session type: SFTP goes to SSH and every other protocol
/// goes to FTP.
/// </summary>
public static class Sessions
{
    /// <summary>
    /// The session a site is spoken to through — by whoever owns its browser's
    /// lifetime: something has to dispose of the connection when the pane goes,
    /// and transfers borrowing one must not be the thing that decides.
    /// </summary>
    public static IRemoteSession Open(Site site, SiteStore store, TrustedServers trust) =>
        site.Protocol == Protocol.Sftp
            ? new SftpSession(site, store.GetPassword(site.Id), store.GetKeyPassphrase(site.Id), trust)
            : new FtpSession(site, store.GetPassword(site.Id), trust);
}
