/*
 * Pairs local and remote folder listings by name and classifies each pair. Compare matches names
 * exactly first, falls back to a case-insensitive match, and turns any remote entries left over
 * into remote-only pairs. Evaluate then decides the state in order: folders and one-sided entries,
 * a size check that tolerates converted line endings, the last sync record if one exists, and
 * otherwise timestamps. Same-size pairs whose local copy is newer are flagged for
 * ContentCheck.RunAsync to confirm byte by byte.
 */
namespace ObserverFtp.Core.Compare;

public sealed class CompareEngine
{
    /// <summary>
    /// Returns a local file's line-ending counts, or null, and is called only when the sizes
    /// differ.
    /// </summary>
    private readonly Func<ObserverFtp.Core.Files.FileEntry, LineEndingInfo?> _scanLocal;
    private readonly SyncRecords _records;

    public CompareEngine(Func<ObserverFtp.Core.Files.FileEntry, LineEndingInfo?> scanLocal, SyncRecords records)
    {
        _scanLocal = scanLocal;
        _records = records;
    }

    public SyncRecords Records => _records;

    public IReadOnlyList<FilePair> Compare(
        IReadOnlyList<ObserverFtp.Core.Files.FileEntry> local,
        IReadOnlyList<ObserverFtp.Core.Files.FileEntry> remote,
        string remoteFolder)
    {
        var pairs = new List<FilePair>();
        var remoteByName = new Dictionary<string, ObserverFtp.Core.Files.FileEntry>(StringComparer.Ordinal);
        // TryAdd keeps the first of any duplicate names.
        foreach (var r in remote) remoteByName.TryAdd(r.Name, r);

        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var l in local)
        {
            remoteByName.TryGetValue(l.Name, out var r);
            if (r is null)
            {
                // case-only difference, eg Index.php vs index.php
                r = remote.FirstOrDefault(x => !used.Contains(x.Name) &&
                    string.Equals(x.Name, l.Name, StringComparison.OrdinalIgnoreCase));
            }
            if (r is not null) used.Add(r.Name);
            // A local-only file gets the path it would have inside remoteFolder.
            pairs.Add(Evaluate(new FilePair(l.Name, l, r, r?.Path ?? Files.RemotePath.Combine(remoteFolder, l.Name))));
        }
        foreach (var r in remote)
        {
            if (!used.Contains(r.Name))
                pairs.Add(Evaluate(new FilePair(r.Name, null, r, r.Path)));
        }
        return pairs;
    }

    public FilePair Evaluate(FilePair pair)
    {
        var l = pair.Local;
        var r = pair.Remote;

        if (l is null)
        {
            pair.State = r.IsDirectory ? PairState.Folder : PairState.OnlyThere;
            return pair;
        }
        if (r is null)
        {
            pair.State = l.IsDirectory ? PairState.Folder : PairState.OnlyHere;
            return pair;
        }
        if (l.IsDirectory && r.IsDirectory)
        {
            pair.State = PairState.Folder;
            return pair;
        }
        if (l.IsDirectory != r.IsDirectory)
        {
            pair.State = PairState.Different;
            return pair;
        }

        bool sameSize = l.Size == r.Size;
        bool lfOnly = false;

        // Text whose size matches once its line endings are converted counts as the same bytes.
        if (!sameSize)
        {
            pair.LocalLineEndings = _scanLocal(l);
            if (pair.LocalLineEndings is { IsText: true } info)
                lfOnly = info.SizeAsUnix(l.Size) == r.Size || info.SizeAsWindows(l.Size) == r.Size;
        }

        bool sameBytes = sameSize || lfOnly;

        var rec = _records?.Get(pair.RemotePath);
        if (rec is not null)
        {
            // A side counts as changed when its size or time has moved since the record. The
            // remote time is checked only when both it and the recorded one exist, so servers
            // without times fall back to size alone.
            bool localChanged = l.Size != rec.LocalSize || !SyncRecords.SameTime(l.ModifiedUtc, rec.LocalModifiedUtc);
            bool remoteChanged = r.Size != rec.RemoteSize ||
                (rec.RemoteModifiedUtc is not null && r.ModifiedUtc is not null &&
                 !SyncRecords.SameTime(r.ModifiedUtc, rec.RemoteModifiedUtc));

            pair.State = (localChanged, remoteChanged) switch
            {
                (false, false) => Unchanged(sameSize),
                (true, false) => PairState.ChangedHere,
                (false, true) => PairState.ChangedThere,
                _ => sameBytes ? Unchanged(sameSize) : PairState.ChangedBoth
            };
            return pair;
        }

        // No record yet: compare on size and timestamp.
        if (sameBytes)
        {
            pair.State = Unchanged(sameSize);
            // Equal sizes with a local copy newer beyond the tolerance may hide a same-size edit,
            // so small files get a byte check. A null time on either side makes the comparison
            // false, so no flag is set.
            pair.CheckContent = l.ModifiedUtc - r.ModifiedUtc > SyncRecords.Tolerance
                && l.Size <= ContentCheck.MaxBytes;
        }
        else
        {
            // The newer side wins. Times within the tolerance, or a null time on either side, give
            // Different.
            pair.State = l.ModifiedUtc - r.ModifiedUtc > SyncRecords.Tolerance ? PairState.ChangedHere
                       : r.ModifiedUtc - l.ModifiedUtc > SyncRecords.Tolerance ? PairState.ChangedThere
                       : PairState.Different;
        }
        return pair;
    }

    private static PairState Unchanged(bool sameBytes) =>
        sameBytes ? PairState.Same : PairState.SameExceptLineEndings;
}
