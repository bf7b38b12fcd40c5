/*
 * Walks a local folder tree and the matching remote tree together, one folder at a time. Each
 * folder's two listings are filtered by exclude rules, paired by the compare engine and passed to
 * ContentCheck. Then each pair is either descended into, noted as a server-only folder or added as
 * an output item. All results gather in one TreeResult shared by the nested helpers.
 */
using ObserverFtp.Core.Files;

namespace ObserverFtp.Core.Compare;

/// <param name="RelativePath">its path relative to the chosen folders, with "/" between, no leading slash</param>
/// <summary>
/// One line of compared output.
/// </summary>
public sealed record TreeItem(string RelativePath, FilePair Pair);

/// <summary>
/// The result in whole.
/// </summary>
public sealed class TreeResult
{
    public List<TreeItem> Items { get; } = new();

    /// <summary>
    /// Folders on the server but not here.
    /// </summary>
    public List<string> ServerOnlyFolders { get; } = new();

    /// <summary>
    /// Things left out.
    /// </summary>
    public List<string> Skipped { get; } = new();

    /// <summary>
    /// Folders actually compared.
    /// </summary>
    public int FoldersCompared { get; set; }
}

/// <summary>
/// Walks two folder trees at once and compares beneath both.
/// </summary>
public static class TreeCompare
{
    /// <summary>
    /// The default excludes.
    /// </summary>
    public static readonly string[] DefaultExcludes = ExcludeRules.Defaults;

    public static async Task<TreeResult> CompareAsync(
        IRemoteSession session,
        string localRoot,
        string remoteRoot,
        CompareEngine engine,
        IReadOnlyCollection<string>? excludes,
        IProgress<string>? progress = null,
        CancellationToken ct = default,
        string rulesPrefix = ""
    )
    {
        var result = new TreeResult();
        var rules = new ExcludeRules(excludes);
        // The walk starts at both roots with an empty relative path, and the remote root is
        // assumed to exist.
        await CompareFolderAsync(localRoot, RemotePath.Normalise(remoteRoot), "", true);
        return result;

        async Task CompareFolderAsync(
            string localDir,
            string remoteDir,
            string relative,
            bool remoteExists
        )
        {
            ct.ThrowIfCancellationRequested();
            // The root is reported as "/", deeper folders by their relative path.
            progress?.Report(relative.Length == 0 ? "/" : relative);
            result.FoldersCompared++;

            // Kept also records each excluded local entry in Skipped, while remote exclusions are
            // dropped without a note.
            var local = LocalFolder
                .List(localDir)
                .Where(entry => Kept(entry, relative))
                .ToList();
            // When the remote folder is known not to exist, no listing is requested and every
            // local entry pairs with nothing.
            IReadOnlyList<FileEntry> remote = remoteExists
                ? (await session.ListAsync(remoteDir, ct))
                    .Where(entry => !rules.Excludes(Child(rulesPrefix, Child(relative, entry.Name)), entry.Name))
                    .ToList()
                : Array.Empty<FileEntry>();

            // Once ContentCheck has been given the session and records, each pair below is routed
            // by its kind.
            IReadOnlyList<FilePair> pairs = engine.Compare(local, remote, remoteDir);

            await ContentCheck.RunAsync(session, pairs, engine.Records, ct);

            foreach (FilePair pair in pairs)
            {
                string childRelative = relative.Length == 0 ? pair.Name : relative + "/" + pair.Name;
                if (pair.Local is { IsDirectory: true } local_dir)
                {
                    // The remote folder's own path is used when it exists; otherwise the path is
                    // built so the walk can go on with an empty remote side.
                    string childRemoteDir =
                        pair.Remote is { IsDirectory: true } remoteFolder
                            ? remoteFolder.Path
                            : RemotePath.Combine(remoteDir, pair.Name);
                    await CompareFolderAsync(
                        local_dir.Path,
                        childRemoteDir,
                        childRelative,
                        pair.Remote is { IsDirectory: true }
                    );
                }
                else if (pair.Remote is { IsDirectory: true } && pair.Local is null)
                {
                    result.ServerOnlyFolders.Add(childRelative);
                }
                else
                {
                    result.Items.Add(new TreeItem(childRelative, pair));
                }
            }
        }

        // Filters a local entry, adding its relative path to Skipped when the rules exclude it.
        bool Kept(FileEntry entry, string relative)
        {
            string childRelative = Child(relative, entry.Name);
            if (!rules.Excludes(Child(rulesPrefix, childRelative), entry.Name))
                return true;
            result.Skipped.Add(childRelative);
            return false;
        }
    }

    /// <summary>
    /// Joins with "/" unless the parent is empty: ("", "a") gives "a", ("a/b", "c") gives "a/b/c".
    /// </summary>
    internal static string Child(string relative, string name) =>
        relative.Length == 0 ? name : relative + "/" + name;
}
