using Renci.SshNet;
using Renci.SshNet.Common;
using ObserverFtp.Core.Sites;

namespace ObserverFtp.Core.Files;

/// <summary>
/// An interactive shell on the account over an SSH channel. The window is whatever
/// control the interface draws — everything the server sends is the session's output,
/// and everything the user types is its input.
/// </summary>
public sealed class SshShell : IAsyncDisposable
{
    private readonly SshClient _client;
    private readonly Site _site;
    private readonly TrustedServers _trust;
    private ShellStream? _stream;
    private UntrustedServerException? _rejected;
    /// <summary>
    /// A value of 0 means still open. It becomes 1 on the first close report, through Interlocked.
    /// </summary>
    private int _closed;

    public SshShell(Site site, string? password, string? keyPassphrase, TrustedServers trust)
    {
        _site = site;
        _trust = trust;
        _client = new SshClient(SshLogin.Connection(site.Host, site.EffectiveSshPort,
            site.EffectiveSshUsername, password, site.KeyFile, keyPassphrase));
        _client.KeepAliveInterval = TimeSpan.FromSeconds(30);
        _client.HostKeyReceived += (_, e) =>
            _rejected = SshLogin.CheckHostKey(e, _trust, _site.Host, _site.EffectiveSshPort) ?? _rejected;
    }

    /// <summary>What the terminal draws, in the order it arrived.</summary>
    public event Action<byte[]>? Output;

    /// <summary>
    /// Raised once the channel is gone, whether by the server's choice or a dropped
    /// connection.
    /// </summary>
    public event Action<string?>? Closed;

    /// <summary>
    /// The stream is only set after a successful connect, so a client that connected but has no
    /// shell still counts as disconnected.
    /// </summary>
    public bool IsConnected => _client.IsConnected && _stream is not null;

    /// <summary>What the status bar names the endpoint as.</summary>
    public string Describe => $"{_site.EffectiveSshUsername}@{_site.Host}:{_site.EffectiveSshPort}";

    public async Task ConnectAsync(int columns, int rows, CancellationToken ct = default)
    {
        _rejected = null;
        try { await _client.ConnectAsync(ct); }
        catch (Exception) when (_rejected is not null) { throw _rejected; }

        // One shell stream per connection.
        _stream = _client.CreateShellStream("xterm-256color", (uint)columns, (uint)rows,
            0, 0, bufferSize: 64 * 1024);
        // The data is passed on in the order it arrived, without being buffered or decoded.
        _stream.DataReceived += (_, e) => Output?.Invoke(e.Data);

        // Either end of the channel going raises the same event once.
        _stream.Closed += (_, _) => RaiseClosed(null);
        // Stream errors and client errors both count as a close and carry the message as the
        // reason.
        _stream.ErrorOccurred += (_, e) => RaiseClosed(e.Exception.Message);
        _client.ErrorOccurred += (_, e) => RaiseClosed(e.Exception.Message);
    }

    /// <summary>Bytes typed by the user, exactly as a terminal emulator sends them.</summary>
    public void Send(byte[] data)
    {
        // Nothing is sent before the shell exists, or for an empty input.
        if (_stream is null || data.Length == 0) return;
        try { _stream.Write(data, 0, data.Length); _stream.Flush(); }
        catch (Exception ex) when (ex is ObjectDisposedException
            or SshConnectionException or System.IO.IOException) { RaiseClosed(ex.Message); }
    }

    /// <summary>
    /// Fires Closed once, whichever way the channel went — SSH.NET can report the same
    /// ending through both the stream and the client.
    /// </summary>
    private void RaiseClosed(string? reason)
    {
        // The first caller on any thread wins; any later report is dropped.
        if (Interlocked.Exchange(ref _closed, 1) == 0) Closed?.Invoke(reason);
    }

    public void Resize(int columns, int rows)
    {
        // Resizing before the connect, or after the channel has gone, does nothing.
        try { _stream?.ChangeWindowSize((uint)columns, (uint)rows, 0, 0); }
        catch (Exception ex) when (ex is ObjectDisposedException or SshConnectionException) { }
    }

    public ValueTask DisposeAsync()
    {
        try
        {
            // The stream is disposed before the client disconnects, so the channel closes before
            // the connection does.
            _stream?.Dispose();
            if (_client.IsConnected) _client.Disconnect();
        }
        catch { }
        _client.Dispose();
        return ValueTask.CompletedTask;
    }
}
