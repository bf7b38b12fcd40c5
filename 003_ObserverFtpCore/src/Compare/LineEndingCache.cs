namespace ObserverFtp.Core.Compare;

/// <summary>
/// Line endings are scanned per file and cached by size and timestamp, so a
/// folder rescan reads only the files that have actually changed.
/// </summary>
public sealed class LineEndingCache
{
    private readonly Dictionary<string, (long Size, DateTime Time, LineEndingInfo Info)> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    public LineEndingInfo? Get(string path, long size, DateTime? modified)
    {
        // A missing timestamp caches as DateTime.MinValue, so it still hits when size matches.
        var time = modified ?? DateTime.MinValue;
        lock (_lock)
            if (_cache.TryGetValue(path, out var hit) && hit.Size == size && hit.Time == time)
                return hit.Info;
        try
        {
            // The scan runs outside the lock, so two threads may scan the same file; the last
            // write wins.
            var info = LineEndings.ScanFile(path);
            lock (_lock) _cache[path] = (size, time, info);
            return info;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
