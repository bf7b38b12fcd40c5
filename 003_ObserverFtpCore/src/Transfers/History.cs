namespace ObserverFtp.Core.Transfers;

/// <summary>
/// One file. For an upload that replaced a file, BackupPath is where the old copy sits
/// on the server while the new one is there, so Undo can put it back.
/// </summary>
public sealed class HistoryFile
{
    public string RemotePath { get; set; } = "";
    public string LocalPath { get; set; } = "";
    public string? BackupPath { get; set; }
}

public sealed class HistoryEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime WhenUtc { get; set; } = DateTime.UtcNow;
    public TransferDirection Direction { get; set; }
    /// <summary>The files this transfer moved, with any copy kept of what they replaced.</summary>
    public List<HistoryFile> Files { get; set; } = new();
    public bool Undone { get; set; }

    public string Describe()
    {
        string verb = Direction == TransferDirection.Upload ? "Uploaded" : "Downloaded";
        // Keeps only the part after the last slash; a path with no slash is used whole.
        var names = Files.Select(f => f.RemotePath[(f.RemotePath.LastIndexOf('/') + 1)..]).ToList();
        return names.Count switch
        {
            0 => $"{verb} nothing",
            1 => $"{verb} {names[0]}",
            2 => $"{verb} {names[0]} and {names[1]}",
            _ => $"{verb} {names[0]} and {names.Count - 1} more files",
        };
    }

    // Counts what is really kept on each end, not what a switch was set to.
    public string DescribeKept()
    {
        // A backup exists only where a file was replaced, so those are the kept copies and the
        // rest are new.
        int replaced = Files.Count(f => f.BackupPath is not null);
        int fresh = Files.Count - replaced;
        string where = Direction == TransferDirection.Upload ? "server" : "local";

        if (replaced == 0)
            return fresh == 1 ? "New file, nothing replaced" : "New files, nothing replaced";

        string kept = replaced == 1 ? $"1 {where} copy kept" : $"{replaced} {where} copies kept";

        return fresh > 0
            ? $"{char.ToUpper(kept[0])}{kept[1..]}, {fresh} new"
            : char.ToUpper(kept[0]) + kept[1..];
    }
}

/// <summary>
/// One file per site, so each site's history stays small and separate.
/// </summary>
public sealed class History
{
    public const int MaxEntries = 300;
    private readonly string _file;

    public event EventHandler? Changed;

    /// <summary>Where this site's history lives.</summary>
    public string FilePath => _file;

    public History(AppPaths paths, Guid siteId)
    {
        // N format gives 32 hex digits with no braces or dashes, a safe file name.
        _file = Path.Combine(paths.DataDir, "history", $"{siteId:N}.json");
    }

    public IReadOnlyList<HistoryEntry> Entries =>
        SharedFile.Read<List<HistoryEntry>>(_file) ?? new List<HistoryEntry>();

    public void Add(HistoryEntry entry)
    {
        SharedFile.Update<List<HistoryEntry>>(_file, list =>
        {
            list ??= new List<HistoryEntry>();
            // Newest first, so the cap below drops the oldest.
            list.Insert(0, entry);
            if (list.Count > MaxEntries)
                list.RemoveRange(MaxEntries, list.Count - MaxEntries);
            return list;
        });
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void MarkUndone(Guid id)
    {
        SharedFile.Update<List<HistoryEntry>>(_file, list =>
        {
            list ??= new List<HistoryEntry>();
            // Matching is by id; an unknown id changes nothing but the file is still rewritten and
            // Changed still fires.
            foreach (var e in list.Where(e => e.Id == id)) e.Undone = true;
            return list;
        });
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
