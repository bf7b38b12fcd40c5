namespace ObserverFtp.Core.Files;

/// <summary>
/// Listing plumbing both browser panes share, so a local pane looks and sorts the
/// same way a remote one does.
/// </summary>
public static class LocalFolder
{
    /// <summary>
    /// The entries directly inside <paramref name="folder"/> — or, for the empty
    /// folder, the machine's ready drives, each listed as a folder whose path is its root.
    /// </summary>
    public static IReadOnlyList<FileEntry> List(string folder)
    {
        // An empty folder means the drive list; it is also what Parent returns for a drive root.
        if (string.IsNullOrEmpty(folder))
        {
            // Drives that aren't ready, such as empty card readers, are skipped because reading
            // their root would throw.
            return DriveInfo.GetDrives()
                .Where(d => d.IsReady)
                .Select(d => new FileEntry(d.Name.TrimEnd('\\'), d.RootDirectory.FullName, true, 0, null, false))
                .ToList();
        }

        var dir = new DirectoryInfo(folder);
        var entries = new List<FileEntry>();
        // Unreadable and system entries are skipped instead of making the whole listing throw.
        foreach (var item in dir.EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System }))
        {
            if (item is DirectoryInfo d)
            {
                entries.Add(new FileEntry(d.Name, d.FullName, true, 0, d.LastWriteTimeUtc, false));
            }
            else if (item is FileInfo f)
            {
                entries.Add(new FileEntry(f.Name, f.FullName, false, f.Length, f.LastWriteTimeUtc, false));
            }
        }
        return entries;
    }

    public static FileEntry? Stat(string path)
    {
        var file = new FileInfo(path);
        if (file.Exists)
            return new FileEntry(file.Name, file.FullName, false, file.Length, file.LastWriteTimeUtc, false);
        var dir = new DirectoryInfo(path);
        return dir.Exists ? new FileEntry(dir.Name, dir.FullName, true, 0, dir.LastWriteTimeUtc, false) : null;
    }

    /// <summary>
    /// The parent's path; a drive root's parent is the empty string, meaning the
    /// drive list rather than nowhere. Null for the drive list itself.
    /// </summary>
    public static string? Parent(string folder) =>
        string.IsNullOrEmpty(folder)
            ? null
            : Directory.GetParent(folder.TrimEnd('\\') + '\\')?.Parent?.FullName ?? "";

    /// <summary>
    /// The segments of <paramref name="path"/> below <paramref name="root"/> — every
    /// folder to enter to get from one to the other — or null when it isn't underneath.
    /// </summary>
    public static string[]? RelativeSegments(string root, string path)
    {
        // Both paths are normalised and trimmed, so a trailing separator or a relative form
        // doesn't affect the comparison.
        var folder = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var target = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        if (target.Equals(folder, StringComparison.OrdinalIgnoreCase))
            return Array.Empty<string>();
        // The separator is included in the prefix test, so "C:\ab" doesn't count as being under
        // "C:\a".
        if (!target.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return null;

        return target[(folder.Length + 1)..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
    }
}
