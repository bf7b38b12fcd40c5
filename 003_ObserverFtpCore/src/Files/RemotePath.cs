namespace ObserverFtp.Core.Files;

/// <summary>
/// Server paths are always '/'-separated, whatever this computer uses, so they are never
/// handled with System.IO.Path.
/// </summary>
public static class RemotePath
{
    /// <summary>
    /// One leading '/', no trailing one, with empty and "." parts dropped and ".." resolved, so
    /// that two spellings of one folder compare equal and "../x" can't climb out of a folder
    /// unnoticed. ".." at the top stays at the top.
    /// </summary>
    public static string Normalise(string path) => "/" + string.Join('/', Segments(path));

    /// <summary>The folder's path with the name below it; "/" with "a" gives "/a".</summary>
    public static string Combine(string folder, string name) => folder.TrimEnd('/') + "/" + name;

    /// <summary>The folder that holds the path; null for the top, which has none.</summary>
    public static string? Parent(string path)
    {
        var parts = Segments(path);
        return parts.Length == 0 ? null : "/" + string.Join('/', parts[..^1]);
    }

    /// <summary>The folder names from the top down to the path, the path's own name last.</summary>
    public static string[] Segments(string path)
    {
        var parts = new List<string>();
        foreach (var part in path.Split('/'))
        {
            if (part is "" or ".") continue;
            if (part == "..")
            {
                if (parts.Count > 0) parts.RemoveAt(parts.Count - 1);
                continue;
            }
            parts.Add(part);
        }
        return parts.ToArray();
    }

    /// <summary>
    /// The segments of <paramref name="path"/> below <paramref name="root"/>: empty for the root
    /// itself, null when the path isn't underneath. Names compare case-sensitively, as a unix
    /// server compares them.
    /// </summary>
    public static string[]? RelativeSegments(string root, string path)
    {
        var top = Segments(root);
        var target = Segments(path);
        if (target.Length < top.Length || !target.AsSpan(0, top.Length).SequenceEqual(top))
            return null;
        return target[top.Length..];
    }
}
