using ObserverFtp.Core.Files;

namespace ObserverFtp.Core.Compare;

/// <summary>One name as the report sees it, on either or both sides.</summary>
public sealed class FilePair(string name, FileEntry? local, FileEntry? remote, string remotePath)
{
    /// <summary>The single location part of the name, as the report prints it.</summary>
    public string Name { get; } = name;

    /// <summary>
    /// Null means the name is absent on the local side.
    /// </summary>
    public FileEntry? Local { get; } = local;
    /// <summary>
    /// Null means the name is absent on the remote side.
    /// </summary>
    public FileEntry? Remote { get; } = remote;

    /// <summary>
    /// The remote counterpart's full path, kept for the download that follows, also where
    /// there is no remote entry at all.
    /// </summary>
    public string RemotePath { get; } = remotePath;

    /// <summary>
    /// This is set after construction, by whatever compares the two sides.
    /// </summary>
    public PairState State { get; set; }

    /// <summary>
    /// What the local file's bytes say about their line endings, where they were read.
    /// Null otherwise.
    /// </summary>
    public LineEndingInfo? LocalLineEndings { get; set; }

    /// <summary>Whether the comparison rests on the files' contents.</summary>
    public bool CheckContent { get; set; }

    /// <summary>
    /// This is true if either side is a folder, even when the other side is a file.
    /// </summary>
    public bool IsFolder => Local?.IsDirectory is true || Remote?.IsDirectory is true;
}
