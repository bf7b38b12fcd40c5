using System.Text.Json.Serialization;

namespace ObserverFtp.Core.Sites;

/// <summary>
/// A saved connection: a file site, or an SSH server the terminal opens. Secrets are never kept
/// here; SiteStore keeps them in the password store under the site's Id.
/// </summary>
public sealed class Site
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>Null when the site is in no group.</summary>
    public string? Group { get; set; }
    public SiteKind Kind { get; set; } = SiteKind.Files;
    public Protocol Protocol { get; set; }
    public string Host { get; set; } = "";
    /// <summary>0 means the protocol's default, so changing the protocol picks up its own.</summary>
    public int Port { get; set; }
    public string Username { get; set; } = "";
    public string? KeyFile { get; set; }
    /// <summary>"" when unset; the CLI then needs --local.</summary>
    public string LocalFolder { get; set; } = "";
    /// <summary>"" when unset; the CLI then needs --remote.</summary>
    public string RemoteFolder { get; set; } = "";
    public bool LinkFolders { get; set; } = true;
    /// <summary>Off until the person turns it on, so the command line can't use a site unasked.</summary>
    public bool AllowAutomation { get; set; }
    /// <summary>Null follows ExcludeRules.Suggested for the local folder.</summary>
    public List<string>? Excludes { get; set; }
    /// <summary>The terminal's login where it differs from the file login.</summary>
    public string? SshUsername { get; set; }
    public int SshPort { get; set; }
    public DateTimeOffset? LastConnected { get; set; }

    [JsonIgnore]
    public int EffectivePort => Port > 0 ? Port : DefaultPort(Protocol);

    /// <summary>An SFTP site's terminal shares its file port unless told otherwise.</summary>
    [JsonIgnore]
    public int EffectiveSshPort => SshPort > 0 ? SshPort : Protocol == Protocol.Sftp ? EffectivePort : 22;

    [JsonIgnore]
    public string EffectiveSshUsername => string.IsNullOrEmpty(SshUsername) ? Username : SshUsername;

    public static int DefaultPort(Protocol protocol) => protocol switch
    {
        Protocol.FtpsImplicit => 990,
        Protocol.Sftp => 22,
        _ => 21,
    };

    /// <summary>A separate copy, so an edit can be thrown away without touching this one.</summary>
    public Site Clone()
    {
        var copy = (Site)MemberwiseClone();
        copy.Excludes = Excludes?.ToList();
        return copy;
    }
}
