namespace ObserverFtp.Core.Files;

/// <summary>
/// One item in a listing, local or remote, in the same shape on both sides so the compare and
/// the panes never need to know where it came from.
/// </summary>
/// <param name="Path">A full local path, or a full '/'-separated server path.</param>
/// <param name="Size">Zero for folders.</param>
/// <param name="ModifiedUtc">Null when the listing gave no time.</param>
/// <param name="IsLink">A symbolic link; IsDirectory then says what it opens as.</param>
public sealed record FileEntry(
    string Name,
    string Path,
    bool IsDirectory,
    long Size,
    DateTime? ModifiedUtc,
    bool IsLink);
