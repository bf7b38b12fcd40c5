using ObserverFtp.Core.Compare;
using ObserverFtp.Core.Files;

namespace ObserverFtp.Core.Transfers;

/// <summary>
/// Moves files over a session that somebody else owns, and makes every run undoable: whatever a
/// file replaces is kept first, each pair is recorded in SyncRecords so the next compare reads
/// it as the same, and the run becomes one HistoryEntry.
/// </summary>
public sealed class TransferRunner(IRemoteSession session, Guid siteId, AppPaths paths, SyncRecords records, History history)
{
    /// <summary>Every file below the folder, subfolders included, as uploads to the same place below remoteFolder.</summary>
    public static IEnumerable<TransferItem> ExpandLocalFolder(string localFolder, string remoteFolder) =>
        Directory.EnumerateFiles(localFolder, "*", SearchOption.AllDirectories)
            .Order(StringComparer.Ordinal)
            .Select(file => new TransferItem(TransferDirection.Upload, file,
                Path.GetRelativePath(localFolder, file).Split(Path.DirectorySeparatorChar).Aggregate(remoteFolder, RemotePath.Combine),
                new FileInfo(file).Length));

    /// <summary>Every file below the server folder, subfolders included, as downloads to the same place below localFolder.</summary>
    public async Task<IReadOnlyList<TransferItem>> ExpandRemoteFolderAsync(string remoteFolder, string localFolder, CancellationToken ct = default)
    {
        var items = new List<TransferItem>();
        foreach (var entry in await session.ListAsync(remoteFolder, ct))
        {
            string local = Path.Combine(localFolder, entry.Name);
            if (entry.IsDirectory)
                items.AddRange(await ExpandRemoteFolderAsync(entry.Path, local, ct));
            else
                items.Add(new TransferItem(TransferDirection.Download, local, entry.Path, entry.Size));
        }
        return items;
    }

    /// <summary>
    /// Moves the items in order. A file that fails is reported and the rest still go; what did
    /// move is recorded even when the run is cancelled part way.
    /// </summary>
    public async Task<TransferResult> RunAsync(IReadOnlyList<TransferItem> items, IProgress<TransferUpdate>? progress,
        CancellationToken ct = default)
    {
        var entry = new HistoryEntry { Direction = items.Count > 0 ? items[0].Direction : TransferDirection.Upload };
        var failures = new List<(TransferItem Item, Exception Error)>();
        try
        {
            for (int index = 0; index < items.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                var item = items[index];
                int at = index;
                var bytes = progress is null ? null : new Relay(b => progress.Report(new TransferUpdate(at, b, false)));
                try
                {
                    entry.Files.Add(item.Direction == TransferDirection.Upload
                        ? await UploadAsync(item, entry.Id, bytes, ct)
                        : await DownloadAsync(item, entry.Id, index, bytes, ct));
                    progress?.Report(new TransferUpdate(index, item.Size, true));
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    failures.Add((item, error));
                    progress?.Report(new TransferUpdate(index, 0, true, error));
                }
            }
        }
        finally
        {
            records.Save();
            if (entry.Files.Count > 0) history.Add(entry);
        }
        return new TransferResult(entry, failures);
    }

    /// <summary>
    /// Puts each kept copy back over the file that replaced it, removes each file the transfer
    /// added, forgets their sync records, and marks the entry undone.
    /// </summary>
    public async Task UndoAsync(HistoryEntry entry, CancellationToken ct = default)
    {
        foreach (var file in entry.Files)
        {
            if (entry.Direction == TransferDirection.Upload)
            {
                await DeleteRemoteAsync(file.RemotePath, ct);
                if (file.BackupPath is not null) await session.RenameAsync(file.BackupPath, file.RemotePath, ct);
            }
            else if (file.BackupPath is not null)
                File.Move(file.BackupPath, file.LocalPath, overwrite: true);
            else
                File.Delete(file.LocalPath);
            records.Forget(file.RemotePath);
        }
        records.Save();
        history.MarkUndone(entry.Id);
    }

    private async Task<HistoryFile> UploadAsync(TransferItem item, Guid entryId, IProgress<long>? bytes, CancellationToken ct)
    {
        string? backup = null;
        if (await session.StatAsync(item.RemotePath, ct) is { IsDirectory: false })
        {
            // The old copy stays beside the new one, renamed to ".env.observer-kept-<entry>-<name>":
            // ".env.*" is on the default leave-out list (ExcludeRules.Defaults), so the next
            // compare neither lists it nor offers it for download, and web servers commonly
            // refuse to serve .env files.
            backup = RemotePath.Combine(RemotePath.Parent(item.RemotePath) ?? "/",
                $".env.observer-kept-{entryId:N}-{item.Name}");
            await session.RenameAsync(item.RemotePath, backup, ct);
        }
        try
        {
            await session.UploadAsync(item.LocalPath, item.RemotePath, bytes, ct);
        }
        catch when (backup is not null)
        {
            // A failed upload leaves the server as it was.
            await DeleteRemoteAsync(item.RemotePath, CancellationToken.None);
            await session.RenameAsync(backup, item.RemotePath, CancellationToken.None);
            throw;
        }
        await RecordAsync(item, ct);
        return new HistoryFile { RemotePath = item.RemotePath, LocalPath = item.LocalPath, BackupPath = backup };
    }

    private async Task<HistoryFile> DownloadAsync(TransferItem item, Guid entryId, int index, IProgress<long>? bytes, CancellationToken ct)
    {
        string? backup = null;
        if (File.Exists(item.LocalPath))
        {
            // The replaced local file is moved, keeping its time, into the data folder.
            backup = Path.Combine(paths.DataDir, "kept", $"{siteId:N}", $"{entryId:N}", $"{index}-{Path.GetFileName(item.LocalPath)}");
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            File.Move(item.LocalPath, backup);
        }
        try
        {
            await session.DownloadAsync(item.RemotePath, item.LocalPath, bytes, ct);
        }
        catch when (backup is not null)
        {
            File.Move(backup, item.LocalPath, overwrite: true);
            throw;
        }
        await RecordAsync(item, ct);
        return new HistoryFile { RemotePath = item.RemotePath, LocalPath = item.LocalPath, BackupPath = backup };
    }

    /// <summary>Both sides as they now are, so the next compare reads the pair as the same.</summary>
    private async Task RecordAsync(TransferItem item, CancellationToken ct)
    {
        if (LocalFolder.Stat(item.LocalPath) is { } local && await session.StatAsync(item.RemotePath, ct) is { } remote)
            records.Record(item.RemotePath, local, remote);
    }

    private async Task DeleteRemoteAsync(string path, CancellationToken ct)
    {
        if (await session.StatAsync(path, ct) is { } entry) await session.DeleteAsync(entry, ct);
    }

    /// <summary>Reports on the caller's thread, so byte counts never arrive after the file's end.</summary>
    private sealed class Relay(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
