using System.Text.Json.Serialization;

namespace ObserverFtp.Core.Sites;

/// <summary>
/// How a site is reached.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum Protocol
{
    Ftp,
    /// <summary>
    /// Apparently FTP with no encryption at all, set apart from Ftp.
    /// </summary>
    FtpPlain,
    FtpsExplicit,
    FtpsImplicit,
    Sftp,
}

public enum SiteKind
{
    /// <summary>
    /// Moves files between two places.
    /// </summary>
    Files,

    /// <summary>
    /// Runs commands on the site over ssh.
    /// </summary>
    Ssh,
}
