namespace ObserverFtp.Core.Sites;

/// <summary>
/// The servers whose identity the person approved, in trusted-servers.json in the data folder:
/// one JSON object whose names come from <see cref="Key"/> and whose values are the approved
/// fingerprint exactly as the session presents it, for example
/// <code>
/// {
///   "sftp:example.com:22": "ssh-ed25519 SHA256:q3f1...",
///   "ftps:example.com:21": "SHA256:0A1B2C..."
/// }
/// </code>
/// The desktop app's approval step writes it; the sessions only read it.
/// </summary>
public sealed class TrustedServers
{
    private readonly string _file;

    public TrustedServers(AppPaths paths) => _file = Path.Combine(paths.DataDir, "trusted-servers.json");

    /// <summary>
    /// Host names are compared without case, as DNS does. Kind is "sftp" (the shell shares it)
    /// or "ftps".
    /// </summary>
    public static string Key(string kind, string host, int port) => $"{kind}:{host.ToLowerInvariant()}:{port}";

    /// <summary>
    /// The approved fingerprint, or null when none is. Read from the file each time, so an
    /// approval made in another copy of Observer FTP counts at once.
    /// </summary>
    public string? Get(string key) =>
        SharedFile.Read<Dictionary<string, string>>(_file)?.GetValueOrDefault(key);
}
