namespace ObserverFtp.Core.Compare;

/// <summary>
/// How one line of two compared texts stands.
/// </summary>
public enum DiffKind
{
    Same,
    Removed,
    Added,
}

/// <summary>
/// How a local item and its remote counterpart stand against each other.
/// </summary>
public enum PairState
{
    Folder,
    Same,
    /// <summary>
    /// Files that match once line endings are ignored.
    /// </summary>
    SameExceptLineEndings,
    ChangedHere,
    ChangedThere,
    /// <summary>
    /// Both sides changed since the last transfer.
    /// </summary>
    ChangedBoth,
    /// <summary>
    /// Both sides exist but differ, with no record to tell which side changed.
    /// </summary>
    Different,
    OnlyHere,
    OnlyThere,
}
