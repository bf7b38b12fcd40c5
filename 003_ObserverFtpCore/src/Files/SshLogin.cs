using Renci.SshNet;
using Renci.SshNet.Common;
using ObserverFtp.Core.Sites;

namespace ObserverFtp.Core.Files;

/// <summary>
/// The logon both the SFTP file channel and the shell terminal use — the same server and
/// the same account. Building the connection once keeps the key and password behaviour
/// identical between them.
/// </summary>
public static class SshLogin
{
    public static ConnectionInfo Connection(string host, int port, string username,
        string? password, string? keyFile, string? keyPassphrase)
    {
        // The methods are tried in the order they are added.
        var methods = new List<AuthenticationMethod>();

        // A private key first, where the site names one; the password is what falls back
        // to.
        if (!string.IsNullOrEmpty(keyFile))
            methods.Add(new PrivateKeyAuthenticationMethod(username,
                new PrivateKeyFile(keyFile,
                    string.IsNullOrEmpty(keyPassphrase) ? null : keyPassphrase)));

        // With neither a key nor a password, an empty password is still offered, so the list is
        // never empty.
        if (!string.IsNullOrEmpty(password) || methods.Count == 0)
        {
            methods.Add(new PasswordAuthenticationMethod(username, password ?? ""));

            // Many servers will not accept plain password authentication, and offer the
            // same password through keyboard-interactive instead. Every prompt the server
            // asks is answered with the password.
            var kb = new KeyboardInteractiveAuthenticationMethod(username);
            kb.AuthenticationPrompt += (_, e) =>
            {
                foreach (AuthenticationPrompt prompt in e.Prompts)
                    prompt.Response = password ?? "";
            };
            methods.Add(kb);
        }

        // The 15-second timeout covers connecting and the handshake, and is separate from the
        // per-operation timeout set by each client.
        return new ConnectionInfo(host, port, username, methods.ToArray())
        {
            Timeout = TimeSpan.FromSeconds(15),
        };
    }

    /// <summary>
    /// The actual trust decision, which the session and the shell both need. SSH.NET holds
    /// the handshake open until the HostKeyReceived handler returns, so the verdict has to
    /// be recorded while the handler runs; the caller files the rejection for connect to
    /// report once the handshake has failed.
    /// </summary>
    public static UntrustedServerException? CheckHostKey(HostKeyEventArgs e, TrustedServers trust,
        string host, int port)
    {
        // The recorded value has to be stored in exactly this form, key type plus " SHA256:" plus
        // the fingerprint, for the equality test below to match.
        string presented = e.HostKeyName + " SHA256:" + e.FingerPrintSHA256;
        // The trust key is always filed under "sftp", so the shell and the file channel share one
        // entry whenever the ports are the same.
        string key = TrustedServers.Key("sftp", host, port);
        string? recorded = trust.Get(key);
        // If there is no recorded entry, recorded is null and never equal, so an unknown server is
        // always refused.
        e.CanTrust = recorded == presented;
        return e.CanTrust ? null : new UntrustedServerException(key, presented, recorded, host);
    }
}
