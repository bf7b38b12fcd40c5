using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Helpers;
using ObserverFtp.Core.Sites;
using System.Net.Security;
using System.Security.Cryptography;

namespace ObserverFtp.Core.Files;

/// <summary>
/// <see cref="IRemoteSession"/> over FTP and FTPS, wrapping `FluentFTP`
/// rather than writing one — the FTP protocol and its TLS handshake are somebody
/// else's hard problem, and already solved.
///
/// Everything here is serialised behind a gate. FTP has one data connection per
/// command, so two transfers on this session interleaving would corrupt both; the
/// queue above runs sessions side by side (two panes idling on the same site), so
/// the discipline lives here rather than being left to every caller to remember.
/// </summary>
public sealed class FtpSession : IRemoteSession
{
    private readonly AsyncFtpClient _client;
    private readonly Site _site;
    private readonly TrustedServers _trust;
    private UntrustedServerException? _rejected;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FtpSession(Site site, string password, TrustedServers trust)
    {
        _site = site;
        _trust = trust;

        _client = new AsyncFtpClient(site.Host, site.Username, password ?? "", site.EffectivePort);
        _client.Config.EncryptionMode = site.Protocol switch
        {
            Protocol.FtpPlain => FtpEncryptionMode.None,
            Protocol.FtpsExplicit => FtpEncryptionMode.Explicit,
            Protocol.FtpsImplicit => FtpEncryptionMode.Implicit,
            _ => FtpEncryptionMode.Auto
        };
        // Passive mode, so the client opens the data connection itself.
        _client.Config.DataConnectionType = FtpDataConnectionType.PASV;
        // Binary on every channel, so file bytes arrive unchanged by line-ending conversion.
        _client.Config.UploadDataType = FtpDataType.Binary;
        _client.Config.DownloadDataType = FtpDataType.Binary;
        _client.Config.ListingDataType = FtpDataType.Binary;
        // Listings and modified times are read as UTC, which is what the SpecifyKind calls below
        // rely on.
        _client.Config.TimeConversion = FtpDate.UTC;
        _client.Config.ConnectTimeout = 15_000;
        _client.Config.ReadTimeout = 30_000;
        _client.Config.DataConnectionConnectTimeout = 15_000;
        _client.Config.DataConnectionReadTimeout = 30_000;
        _client.Config.SocketKeepAlive = true;

        _client.ValidateCertificate += OnValidateCertificate;
    }

    public string ProtocolLabel => _client.IsEncrypted ? "FTPS" : "FTP";
    public bool IsConnected => _client.IsConnected;

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // Cleared before each attempt so a rejection left over from an earlier connect can't be
        // rethrown for a failure that had nothing to do with the certificate.
        _rejected = null;
        try
        {
            // The certificate callback runs inside Connect, so by the time Connect throws,
            // _rejected already says whether the cause was an untrusted certificate.
            await Locked(() => _client.Connect(ct), ct);
        }
        catch when (_rejected != null)
        {
            // The library's own handshake error is swapped for the rejection, which carries the
            // key and fingerprint a caller needs to ask the user and pin.
            throw _rejected;
        }
    }

    public Task<string> GetHomeFolderAsync(CancellationToken ct = default) =>
        Locked(async () => RemotePath.Normalise(await _client.GetWorkingDirectory(ct)), ct);

    public Task<IReadOnlyList<FileEntry>> ListAsync(string folder, CancellationToken ct = default) =>
        Locked(async () =>
        {
            var items = await _client.GetListing(folder, FtpListOption.AllFiles, ct);
            // The "." and ".." entries some servers list are dropped, so a pane never shows them
            // as children.
            return (IReadOnlyList<FileEntry>)items
                .Where(i => i.Name is not ("." or ".."))
                .Select(i => ToEntry(i, folder))
                .ToList();
        }, ct);

    public Task<bool> FolderExistsAsync(string path, CancellationToken ct = default) =>
        RemotePath.Normalise(path) == "/"
            ? Task.FromResult(true)
            : Locked(() => _client.DirectoryExists(path, ct), ct);

    public Task<FileEntry?> StatAsync(string path, CancellationToken ct = default) =>
        Locked(async () =>
        {
            // ask the parent listing for the entry. Names compare
            // case-sensitively, which is also how a unix server compares them,
            // while the filesystem lying about it underneath is the server's problem.
            var folder = RemotePath.Parent(path) ?? "/";
            // The name is everything after the last slash; for "/a/b.txt" that is "b.txt", listed
            // from "/a".
            var name = path[(path.LastIndexOf('/') + 1)..];
            // A missing folder can't hold the item; listing it would throw instead.
            if (!await _client.DirectoryExists(folder, ct)) return null;
            var item = (await _client.GetListing(folder, FtpListOption.AllFiles, ct)).FirstOrDefault(i => i.Name == name);
            return item == null ? null : ToEntry(item, folder);
        }, ct);

    public Task DownloadAsync(string remotePath, string localPath, IProgress<long>? progress = null, CancellationToken ct = default) =>
        Locked(async () =>
        {
            // The local folder is created first, so a download into a fresh subfolder doesn't fail
            // on a missing parent.
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            var status = await _client.DownloadFile(
                localPath,
                remotePath,
                FtpLocalExists.Overwrite,
                FtpVerify.None,
                progress == null ? null : new Progress<FtpProgress>(p => progress.Report(p.TransferredBytes)),
                ct);
            // Only Failed throws; a Skipped result is not treated as an error.
            if (status == FtpStatus.Failed)
                throw new IOException($"The server wouldn't send {remotePath}.");

            // get the remote clock onto the downloaded file, so the next sync reads
            // the pair as equal rather than inventing an age on either side. a server
            // that can't tell answers DateTime.MinValue, and the file is left alone then
            try
            {
                var remote = await _client.GetModifiedTime(remotePath, ct);
                if (remote != DateTime.MinValue)
                    File.SetLastWriteTimeUtc(localPath, DateTime.SpecifyKind(remote, DateTimeKind.Utc));
            }
            catch (FluentFTP.Exceptions.FtpCommandException) { }
        }, ct);

    public Task UploadAsync(string localPath, string remotePath, IProgress<long>? progress = null, CancellationToken ct = default) =>
        Locked(async () =>
        {
            var status = await _client.UploadFile(
                localPath,
                remotePath,
                FtpRemoteExists.Overwrite,
                createRemoteDir: true,
                FtpVerify.None,
                progress == null ? null : new Progress<FtpProgress>(p => progress.Report(p.TransferredBytes)),
                ct);
            if (status == FtpStatus.Failed)
                throw new IOException($"The server wouldn't accept {remotePath}.");

            // timestamps, or the next sync reads the pushed file as newer than its
            // source and mirrors it straight back
            try
            {
                await _client.SetModifiedTime(remotePath, File.GetLastWriteTimeUtc(localPath), ct);
            }
            catch (Exception e) when (e is FluentFTP.Exceptions.FtpCommandException or NotSupportedException) { }
        }, ct);

    public Task<byte[]> ReadAllBytesAsync(string remotePath, CancellationToken ct = default) =>
        Locked(async () => await _client.DownloadBytes(remotePath, ct)
            ?? throw new IOException($"The server wouldn't send {remotePath}."), ct);

    public Task CreateFolderAsync(string path, CancellationToken ct = default) =>
        Locked(() => _client.CreateDirectory(path, true, ct), ct);

    public Task DeleteAsync(FileEntry entry, CancellationToken ct = default) =>
        Locked(() => entry.IsDirectory
            ? _client.DeleteDirectory(entry.Path, ct)
            : _client.DeleteFile(entry.Path, ct), ct);

    public Task RenameAsync(string from, string to, CancellationToken ct = default) =>
        Locked(() => _client.Rename(from, to, ct), ct);

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Disconnect errors are swallowed so that Dispose always runs, whatever state the link
            // is in.
            if (_client.IsConnected)
            {
                await _client.Disconnect();
            }
        }
        catch { }
        _client.Dispose();
    }

    private static FileEntry ToEntry(FtpListItem item, string folder)
    {
        // Some listings give no full name, and then the path is built from the folder being
        // listed.
        var path = string.IsNullOrEmpty(item.FullName) ? RemotePath.Combine(folder, item.Name) : item.FullName;
        var isLink = item.Type == FtpObjectType.Link;

        // a symlink opens as a folder only when its resolved target is one; an
        // unresolved link reads as a file
        var opensAsFolder = item.Type == FtpObjectType.Directory || (isLink && item.LinkObject?.Type == FtpObjectType.Directory);

        // a listing without a time leaves Modified at DateTime.MinValue, which
        // stays unknown rather than becoming a date
        DateTime? mod = item.Modified == DateTime.MinValue ? null : DateTime.SpecifyKind(item.Modified, DateTimeKind.Utc);
        // Folders, including links to folders, report size 0, and a negative size is clamped to 0.
        return new FileEntry(item.Name, path, opensAsFolder, opensAsFolder ? 0 : Math.Max(item.Size, 0), mod, isLink);
    }

    /// <summary>
    /// What a server's certificate means for trustworthiness: accepted outright
    /// when the OS store already accepts it and nothing is pinned for the site;
    /// accepted when its fingerprint is the one the site has been confirmed on;
    /// rejected — and remembered for <see cref="ConnectAsync"/> to throw — for everything else alike.
    /// Self-signedness is not a reason in itself: plenty of private FTPS deployments
    /// use one, and default-reject would lock them out entirely, so PROMPT + TOFU
    /// (the ssh accept-new model) instead.
    /// </summary>
    private void OnValidateCertificate(BaseFtpClient control, FtpSslValidationEventArgs e)
    {
        // Hashes the whole raw certificate, so a fingerprint changes whenever the certificate
        // does, even with the same key.
        var fingerprint = "SHA256:" + Convert.ToHexString(SHA256.HashData(e.Certificate.GetRawCertData()));
        var key = TrustedServers.Key("ftps", _site.Host, _site.EffectivePort);
        var pinned = _trust.Get(key);
        // Once a fingerprint is pinned, a certificate the OS accepts is still held to it, so a new
        // certificate is prompted for.
        if (e.PolicyErrors == SslPolicyErrors.None && pinned == null)
        {
            e.Accept = true;
            return;
        }
        if (pinned == fingerprint)
        {
            e.Accept = true;
            return;
        }
        e.Accept = false;
        _rejected = new UntrustedServerException(key, fingerprint, pinned,
            $"{_site.Host} (certificate: {e.Certificate.Subject})");
    }

    private async Task Locked(Func<Task> work, CancellationToken ct)
    {
        // Waiting honours cancellation; if it is cancelled, no slot was taken and there is nothing
        // to release.
        await _gate.WaitAsync(ct);
        try { await work(); }
        finally { _gate.Release(); }
    }

    private async Task<T> Locked<T>(Func<Task<T>> work, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try { return await work(); }
        finally { _gate.Release(); }
    }
}
