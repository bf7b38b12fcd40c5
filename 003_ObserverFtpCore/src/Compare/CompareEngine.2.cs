/*
 * Decides which files a sync should skip and rechecks suspect file pairs by their content.
 * RunAsync takes the pairs that comparison flagged for a byte check and reads both copies in full.
 * It then either records the pair as synced or marks it changed locally. ExcludeRules turns
 * glob-style patterns into anchored, case-insensitive regexes and tests entries against them,
 * while the static lists and helpers build the pattern list a site starts with.
 */
using ObserverFtp.Core.Files;

namespace ObserverFtp.Core.Compare;

public static class ContentCheck
{
    /// <summary>
    /// This is 1 MiB (1,048,576 bytes). CompareEngine flags a pair for a content check only when
    /// the local size is at most this, since both copies are read whole.
    /// </summary>
    public const long MaxBytes = 1024 * 1024;

    /// Byte check for sizes matching, catches a same-size overwrite or a change with line endings converted.
    public static async Task<int> RunAsync(IRemoteSession session, IEnumerable<FilePair> pairs, SyncRecords? records,
        CancellationToken ct = default)
    {
        int differ = 0;
        bool matched = false;
        foreach (var p in pairs.Where(p => p.CheckContent).ToList())
        {
            ct.ThrowIfCancellationRequested();
            byte[] local, remote;
            try
            {
                local = await File.ReadAllBytesAsync(p.Local!.Path, ct);
                remote = await session.ReadAllBytesAsync(p.Remote!.Path, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed read leaves CheckContent set, so the pair is tried again on a later
                // run.
                continue;
            }
            p.CheckContent = false;
            // The bytes match either exactly or after each CRLF becomes LF, unless either side
            // holds a NUL byte.
            if (LineEndings.SameContent(local, remote))
            {
                records?.Record(p.RemotePath, p.Local, p.Remote);
                matched = true;
            }
            else
            {
                p.State = PairState.ChangedHere;
                differ++;
            }
        }
        // The remote read above bypasses the transfer engine, so save the record here.
        if (matched) records?.Save();
        return differ;
    }
}

public sealed class ExcludeRules
{
    public static readonly string[] Clutter =
    [
        ".git", ".svn", ".hg", ".vs", ".vscode", ".idea", "Thumbs.db", ".DS_Store", "desktop.ini",
    ];

    /// <summary>The default set: clutter plus dependency and environment files.</summary>
    public static readonly string[] Defaults =
        [.. Clutter, "node_modules", ".env", ".env.*"];

    public static readonly string[] Laravel = ["vendor", "storage", "tests", "bootstrap/cache"];

    private readonly List<(System.Text.RegularExpressions.Regex Re, bool Path)> _rules = [];

    public ExcludeRules(IEnumerable<string> patterns)
    {
        foreach (var p0 in patterns)
        {
            // Normalizes separators so that "\vendor\" and "vendor/" both become the pattern
            // "vendor".
            var p = p0.Trim().Replace('\\', '/').Trim('/');
            if (p.Length == 0) continue;
            // In the glob-to-regex step, * matches any run of characters within one path segment
            // and ? matches a single character, so ".env.*" matches ".env.local" but not "x/y".
            string re = "^" + System.Text.RegularExpressions.Regex.Escape(p)
                .Replace("\\*", "[^/]*").Replace("\\?", "[^/]") + "$";
            // Patterns containing '/' are tested against the relative path and the rest against
            // the bare name. Because of the anchors, "bootstrap/cache" matches only that exact
            // relative path.
            _rules.Add((new System.Text.RegularExpressions.Regex(re,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant), p.Contains('/')));
        }
    }

    /// <summary>Seed for a new site: the default set, plus the Laravel folders when the site is a Laravel app.</summary>
    public static List<string> Suggested(string localRoot)
    {
        var list = Defaults.ToList();
        // An artisan file in the folder root marks a Laravel app, and an empty root skips the
        // check.
        if (localRoot.Length > 0 && File.Exists(Path.Combine(localRoot, "artisan")))
            list.AddRange(Laravel);
        return list;
    }

    /// <summary>A site's own list, or the suggestions when it has none.</summary>
    public static IReadOnlyList<string> ForSite(Sites.Site site) =>
        site.Excludes ?? Suggested(site.LocalFolder);

    public bool Excludes(string relativePath, string name)
    {
        foreach (var (re, path) in _rules)
        {
            if (path && re.IsMatch(relativePath)) return true;
            if (!path && re.IsMatch(name)) return true;
        }
        return false;
    }

    /// <summary>
    /// Accepts one pattern per line or comma-separated patterns, trims each, drops blanks and keeps
    /// the first of any case-insensitive duplicates.
    /// </summary>
    public static List<string> Parse(string text) =>
        text.Split(['\n', '\r', ','], StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim()).Where(p => p.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
