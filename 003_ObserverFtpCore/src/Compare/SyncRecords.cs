/*
 * Keeps, per remote path, a record of the sizes and times seen on both sides at the last transfer,
 * stored as JSON in a per-site file. Every access to the in-memory set goes through one lock.
 * Edits made by Record and Forget are also noted in two pending sets, so Refresh and Save can lay
 * them over whatever is on disk instead of overwriting it. Save writes only those pending edits
 * and then reloads the combined result.
 */
using System.Text.Json;
using ObserverFtp.Core.Files;

namespace ObserverFtp.Core.Compare;

/// <summary>
/// Records of past transfers.
/// </summary>
public sealed class SyncRecords
{
    private readonly string _file;
    /// <summary>
    /// A single guard taken by every public method except Refresh's early stamp check.
    /// </summary>
    private readonly object @lock = new();
    /// <summary>
    /// Paths recorded or forgotten since the last save; a path sits in at most one of the two sets,
    /// because Record and Forget each remove it from the other.
    /// </summary>
    private readonly HashSet<string> changed = new();
    private readonly HashSet<string> forgotten = new();

    private Dictionary<string, SyncRecord> _records;
    /// <summary>
    /// The file's write time when it was last read or written, used by Refresh to skip rereading an
    /// unchanged file.
    /// </summary>
    private DateTime _loadedStamp;

    public SyncRecords(AppPaths paths, Guid siteId)
    {
        _file = Path.Combine(paths.DataDir, "sync", $"{siteId:N}.json");
        _records =
            SharedFile.Read<Dictionary<string, SyncRecord>>(_file)
            ?? new Dictionary<string, SyncRecord>();
        _loadedStamp = Stamp();
    }

    /// <summary>
    /// With an empty file path, Refresh and Save return at once, so records live only in memory.
    /// </summary>
    public SyncRecords()
    {
        _file = "";
        _records = new Dictionary<string, SyncRecord>();
    }

    public SyncRecord? Get(string remotePath)
    {
        lock (@lock)
            return _records.GetValueOrDefault(remotePath);
    }

    public void Record(string remotePath, FileEntry local, FileEntry remote)
    {
        lock (@lock)
        {
            _records[remotePath] = new SyncRecord
            {
                LocalPath = local.Path,
                LocalSize = local.Size,
                LocalModifiedUtc = local.ModifiedUtc ?? DateTime.MinValue,
                RemoteSize = remote.Size,
                RemoteModifiedUtc = remote.ModifiedUtc,
                SyncedUtc = DateTime.UtcNow,
            };
            // Marking the path pending lets Save and Merge copy it from _records, which holds
            // because Forget also drops it from changed.
            changed.Add(remotePath);
            forgotten.Remove(remotePath);
        }
    }

    /// <summary>
    /// When a local file was last transferred, if we know.
    /// </summary>
    public DateTime? TransferredByLocalPath(string localPath)
    {
        lock (@lock)
        {
            DateTime? newest = null;
            foreach (SyncRecord record in _records.Values)
            {
                // Paths are matched ignoring case, and records without a local path are skipped.
                if (
                    record.LocalPath is null
                    || !string.Equals(
                        record.LocalPath,
                        localPath,
                        StringComparison.OrdinalIgnoreCase
                    )
                )
                    continue;
                // Several remote paths can share one local path, so the latest SyncedUtc among
                // them wins; with no match the result stays null.
                if (newest is null || record.SyncedUtc > newest.Value)
                    newest = record.SyncedUtc;
            }
            return newest;
        }
    }

    /// <summary>
    /// When a remote file was last transferred, if we know.
    /// </summary>
    public DateTime? TransferredByRemotePath(string remotePath)
    {
        lock (@lock)
            return _records.TryGetValue(remotePath, out SyncRecord? record)
                ? record.SyncedUtc
                : null;
    }

    /// <summary>
    /// Forget the record for this remote file.
    /// </summary>
    public void Forget(string remotePath)
    {
        lock (@lock)
        {
            _records.Remove(remotePath);
            forgotten.Add(remotePath);
            changed.Remove(remotePath);
        }
    }

    public void Refresh()
    {
        // A missing file stamps as DateTime.MinValue, so it counts as unchanged when nothing was
        // loaded.
        if (_file.Length == 0 || Stamp() == _loadedStamp)
            return;

        lock (@lock)
        {
            Merge(SharedFile.Read<Dictionary<string, SyncRecord>>(_file));
        }
    }

    /// <summary>
    /// Save the records.
    /// </summary>
    public void Save()
    {
        if (_file.Length == 0)
            return;

        lock (@lock)
        {
            // With nothing pending the file is left untouched.
            if (changed.Count == 0 && forgotten.Count == 0)
                return;

            Dictionary<string, SyncRecord> disk = SharedFile.Update<Dictionary<string, SyncRecord>>(
                _file,
                previous =>
                {
                    // A null previous value means an empty set, and then only pending edits are
                    // applied.
                    previous ??= new Dictionary<string, SyncRecord>();
                    foreach (string path in changed)
                    {
                        previous[path] = _records[path];
                    }
                    foreach (string path in forgotten)
                    {
                        previous.Remove(path);
                    }
                    return previous;
                }
            );

            changed.Clear();
            forgotten.Clear();
            // The combined content from disk replaces the in-memory set, taking in records written
            // elsewhere.
            _records = new Dictionary<string, SyncRecord>(disk!);
            _loadedStamp = Stamp();
        }
    }

    /// <summary>
    /// The time allowance.
    /// </summary>
    public static readonly TimeSpan Tolerance = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Both times must be present; 10:00:00 and 10:00:02 match (2 s), while 10:00:00 and 10:00:03
    /// do not.
    /// </summary>
    public static bool SameTime(DateTime? a, DateTime? b) =>
        a is not null && b is not null && (a.Value - b.Value).Duration() <= Tolerance;

    private void Merge(Dictionary<string, SyncRecord>? disk)
    {
        // Pending edits are laid over the freshly read file, so unsaved records and removals
        // survive the reload.
        Dictionary<string, SyncRecord> merged = disk ?? new Dictionary<string, SyncRecord>();
        foreach (string path in changed)
            merged[path] = _records[path];
        foreach (string path in forgotten)
            merged.Remove(path);

        _records = merged;
        _loadedStamp = Stamp();
    }

    private DateTime Stamp() => File.Exists(_file) ? File.GetLastWriteTimeUtc(_file) : DateTime.MinValue;
}
