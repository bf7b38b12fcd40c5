namespace ObserverFtp.Core.Files;

/// <summary>
/// One connection to a remote site, whether over FTP or SFTP.
/// </summary>
public interface IRemoteSession : IAsyncDisposable
{
    /// <summary>
    /// The name of the protocol, as shown to the user.
    /// </summary>
    string ProtocolLabel { get; }

    /// <summary>
    /// Expected to be true only after ConnectAsync has finished.
    /// </summary>
    bool IsConnected { get; }

    Task ConnectAsync(CancellationToken ct = default);

    /// <summary>
    /// Where the account starts; folders are browsed under it.
    /// </summary>
    Task<string> GetHomeFolderAsync(CancellationToken ct = default);

    /// <summary>
    /// Lists one folder's direct children; TreeCompare runs the names through the excludes and
    /// walks subfolders by itself.
    /// </summary>
    Task<IReadOnlyList<FileEntry>> ListAsync(string folder, CancellationToken ct = default);

    /// <summary>
    /// A path that is missing or is a file is expected to give false.
    /// </summary>
    Task<bool> FolderExistsAsync(string path, CancellationToken ct = default);

    /// <summary>
    /// One item rather than its folder; null when it is not there.
    /// </summary>
    Task<FileEntry?> StatAsync(string path, CancellationToken ct = default);

    /// <summary>
    /// <paramref name="progress"/> reports bytes so far.
    /// </summary>
    Task DownloadAsync(
        string remotePath,
        string localPath,
        IProgress<long>? progress = null,
        CancellationToken ct = default
    );

    Task UploadAsync(
        string localPath,
        string remotePath,
        IProgress<long>? progress = null,
        CancellationToken ct = default
    );

    /// <summary>
    /// A remote file's bytes, without writing them anywhere.
    /// </summary>
    Task<byte[]> ReadAllBytesAsync(string remotePath, CancellationToken ct = default);

    /// <summary>
    /// Called for a folder that has no counterpart on the server.
    /// </summary>
    Task CreateFolderAsync(string path, CancellationToken ct = default);

    /// <summary>
    /// Takes the whole entry rather than a path, so the session can tell a folder from a file.
    /// </summary>
    Task DeleteAsync(FileEntry entry, CancellationToken ct = default);

    /// <summary>
    /// Both paths are full remote paths.
    /// </summary>
    Task RenameAsync(string from, string to, CancellationToken ct = default);
}
