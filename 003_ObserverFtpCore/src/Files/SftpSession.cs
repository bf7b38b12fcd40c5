using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using ObserverFtp.Core.Sites;

namespace ObserverFtp.Core.Files;

/// <summary>
/// The commands ObserverFTP issues — plain SFTP, not scp or the remote shell. SSH.NET
/// negotiates the algorithms with the server and leaves key exchange and cipher selection
/// to its defaults.
///
/// SFTP is a single channel that carries commands one at a time. Every operation here
/// therefore takes its turn through one gate, so nothing runs two commands concurrently.
/// Downloads, uploads and directory work all queue for the same client, which serialises
/// the channel correctly.
/// </summary>
public sealed class SftpSession : IRemoteSession, IAsyncDisposable
{
    /// <summary>
    /// Shared by every operation but used by only one at a time, because each call goes through the
    /// gate.
    /// </summary>
    private readonly SftpClient _client;
    private readonly Site _site;
    private readonly TrustedServers _trust;
    /// <summary>
    /// Set from the host key handler during the handshake, and read by ConnectAsync once the
    /// connect has failed.
    /// </summary>
    private UntrustedServerException? _rejected;

    /// <summary>One operation at a time; see the type summary.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SftpSession(Site site, string? password, string? keyPassphrase, TrustedServers trust)
    {
        _site = site;
        _trust = trust;
        _client = new SftpClient(SshLogin.Connection(
            site.Host, site.EffectivePort, site.Username, password, site.KeyFile, keyPassphrase));
        _client.KeepAliveInterval = TimeSpan.FromSeconds(30);
        _client.OperationTimeout = TimeSpan.FromSeconds(60);
        // A trusted key gives null, and the "?? _rejected" keeps a rejection recorded earlier in
        // the same handshake.
        _client.HostKeyReceived += (_, e) =>
            _rejected = SshLogin.CheckHostKey(e, _trust, _site.Host, _site.EffectivePort) ?? _rejected;
    }

    /// <summary>What the status bar names it.</summary>
    public string ProtocolLabel => "SFTP";

    public bool IsConnected => _client.IsConnected;

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // Cleared before each attempt, so a rejection from an earlier attempt cannot stand in for
        // this attempt's failure.
        _rejected = null;
        try { await Locked(() => _client.ConnectAsync(ct), ct); }
        catch (Exception) when (_rejected is not null) { throw _rejected; }
    }

    /// <summary>
    /// The working directory the server put us in. SFTP has no PWD verb; the channel opens
    /// in the account's home.
    /// </summary>
    public Task<string> GetHomeFolderAsync(CancellationToken ct = default) =>
        // No command is sent; the client already knows its working directory.
        Task.FromResult(RemotePath.Normalise(_client.WorkingDirectory));

    public Task<IReadOnlyList<FileEntry>> ListAsync(string folder, CancellationToken ct = default) =>
        Locked(async () =>
        {
            var result = new List<FileEntry>();
            await foreach (var item in _client.ListDirectoryAsync(folder, ct))
            {
                // The server can list the folder's own entry and its parent, and neither of them
                // is a child.
                if (item.Name is "." or "..") continue;
                result.Add(await ToEntryAsync(item, ct));
            }
            // The cast is needed so that Locked<T> infers the interface type the method returns.
            return (IReadOnlyList<FileEntry>)result;
        }, ct);

    public Task<bool> FolderExistsAsync(string path, CancellationToken ct = default) =>
        Locked(async () =>
        {
            // Checking existence first turns a missing path into false rather than an exception.
            if (!await _client.ExistsAsync(path, ct)) return false;
            return (await _client.GetAttributesAsync(path, ct)).IsDirectory;
        }, ct);

    public Task<FileEntry?> StatAsync(string path, CancellationToken ct = default) =>
        Locked(async () =>
        {
            if (!await _client.ExistsAsync(path, ct)) return null;
            SftpFileAttributes attrs = await _client.GetAttributesAsync(path, ct);
            // The name is everything after the last slash. A path with no slash gives the whole
            // path, because -1 + 1 is 0.
            string name = path[(path.LastIndexOf('/') + 1)..];
            return new FileEntry(name, path, attrs.IsDirectory,
                attrs.IsDirectory ? 0 : attrs.Size, attrs.LastWriteTimeUtc, attrs.IsSymbolicLink);
        }, ct);

    public Task DownloadAsync(string remotePath, string localPath,
        IProgress<long>? progress = null, CancellationToken ct = default) =>
        Locked(async () =>
        {
            // The download can create a local folder tree that does not yet exist yet. A bare file
            // name would give a null directory here.
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            // Through a temporary name, so an interrupted download leaves no file the
            // site's unchanged-file setting could take for a finished one.
            string temp = localPath + ".observer-part";
            await using (FileStream stream = File.Create(temp))
            {
                await _client.DownloadFileAsync(remotePath, stream, progress is null ? null :
                    new Progress<DownloadFileProgressReport>(
                        p => progress.Report((long)p.TotalBytesDownloaded)), ct);
            }
            // This only runs after the stream above has been closed, so the finished file replaces
            // any older copy in one step.
            File.Move(temp, localPath, overwrite: true);

            // The download carries the server's own time.
            SftpFileAttributes attrs = await _client.GetAttributesAsync(remotePath, ct);
            // The attributes are read after the transfer, so the time stamped is the time the
            // server holds when the download completes.
            File.SetLastWriteTimeUtc(localPath, attrs.LastWriteTimeUtc);
        }, ct);

    public Task UploadAsync(string localPath, string remotePath,
        IProgress<long>? progress = null, CancellationToken ct = default) =>
        Locked(async () =>
        {
            // A path with no parent falls back to the root, and EnsureFolderAsync then has no
            // segments to create.
            await EnsureFolderAsync(RemotePath.Parent(remotePath) ?? "/", ct);
            await using (FileStream stream = File.OpenRead(localPath))
                await _client.UploadFileAsync(stream, remotePath, canOverride: true,
                    progress is null ? null :
                        new Progress<UploadFileProgressReport>(
                            p => progress.Report((long)p.TotalBytesUploaded)), ct);

            // Carry the local modification time over. Not every server permits setting
            // attributes, and the file has arrived either way, so a refusal here is no
            // failure of the upload.
            try
            {
                // The stamp goes on after the upload stream is closed, so the write does not move
                // the remote time again.
                _client.SetLastWriteTimeUtc(remotePath, File.GetLastWriteTimeUtc(localPath));
            }
            catch (SshException) { }
        }, ct);

    /// <summary>The contents of a file, read whole into memory.</summary>
    public Task<byte[]> ReadAllBytesAsync(string remotePath, CancellationToken ct = default) =>
        Locked(async () =>
        {
            // The whole file is held in memory twice, once in the stream and once in the array
            // ToArray returns.
            using var buffer = new MemoryStream();
            await _client.DownloadFileAsync(remotePath, buffer, ct);
            return buffer.ToArray();
        }, ct);

    /// <summary>
    /// Creates every missing ancestor as well, and does nothing for folders that already exist.
    /// </summary>
    public Task CreateFolderAsync(string path, CancellationToken ct = default) =>
        Locked(() => EnsureFolderAsync(path, ct), ct);

    public Task DeleteAsync(FileEntry entry, CancellationToken ct = default) =>
        Locked(() => entry.IsDirectory
            ? DeleteTreeAsync(entry.Path, ct)
            : _client.DeleteFileAsync(entry.Path, ct), ct);

    public Task RenameAsync(string from, string to, CancellationToken ct = default) =>
        Locked(() => _client.RenameFileAsync(from, to, ct), ct);

    // ----- helpers -----

    /// <summary>
    /// SSH.NET reports symbolic links without the directory bit. Asking after the target's
    /// own attributes is the only place that distinction can be resolved, and doing it here
    /// saves every caller from issuing two operations per link.
    /// </summary>
    private async Task<FileEntry> ToEntryAsync(ISftpFile file, CancellationToken ct)
    {
        // For a symbolic link this comes from the link itself, so it is false even when the target
        // is a folder.
        bool isDir = file.IsDirectory;
        if (file.IsSymbolicLink)
        {
            try { isDir = (await _client.GetAttributesAsync(file.FullName, ct)).IsDirectory; }
            // A link whose target is gone belongs with the files: it cannot be entered.
            catch (SshException) { }
        }
        // Folders report size 0, so a directory's own entry size never counts as content.
        return new FileEntry(file.Name, file.FullName, isDir,
            isDir ? 0 : file.Length, file.LastWriteTimeUtc, file.IsSymbolicLink);
    }

    private async Task EnsureFolderAsync(string path, CancellationToken ct)
    {
        // Every path is built up from the root, so a relative path is treated as if it were
        // absolute. For example, "a/b" becomes "/a" and then "/a/b".
        string current = "";
        foreach (string part in RemotePath.Segments(path))
        {
            current += "/" + part;
            if (!await _client.ExistsAsync(current, ct))
                await _client.CreateDirectoryAsync(current, ct);
        }
    }

    /// <summary>SFTP removes only what is empty, so the tree is emptied first.</summary>
    private async Task DeleteTreeAsync(string path, CancellationToken ct)
    {
        // Entries are deleted while the folder is still being listed.
        await foreach (var item in _client.ListDirectoryAsync(path, ct))
        {
            if (item.Name is "." or "..") continue;
            // A link is removed as a link; it is a peer, not something to descend into.
            if (item.IsDirectory && !item.IsSymbolicLink)
                await DeleteTreeAsync(item.FullName, ct);
            else
                await _client.DeleteFileAsync(item.FullName, ct);
        }
        // This only runs once every child has gone, because the server refuses to remove a folder
        // that is not empty.
        await _client.DeleteDirectoryAsync(path, ct);
    }

    private async Task Locked(Func<Task> work, CancellationToken ct)
    {
        // A cancelled wait throws before the try block, so the gate is only released by a caller
        // that actually took it.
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

    public ValueTask DisposeAsync()
    {
        // A connection that already failed can throw while disconnecting, and Dispose still has to
        // run after it.
        try { if (_client.IsConnected) _client.Disconnect(); } catch { }
        _client.Dispose();
        return ValueTask.CompletedTask;
    }
}
