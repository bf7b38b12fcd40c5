namespace ObserverFtp.Core.Transfers;

/// <summary>One file or folder to move, and where it lands.</summary>
public sealed record TransferItem(
    TransferDirection Direction,
    string LocalPath,
    string RemotePath,
    long Size)
{
    /// <summary>
    /// Same last-segment rule as HistoryEntry.Describe, so a root-level name without a slash comes
    /// back whole.
    /// </summary>
    public string Name => RemotePath[(RemotePath.LastIndexOf('/') + 1)..];
}

/// <summary>Progress for one item in a batch. Index is its position in the batch.</summary>
public sealed record TransferUpdate(int Index, long Bytes, bool Done, Exception? Error = null);

public sealed record TransferResult(HistoryEntry Entry, IReadOnlyList<(TransferItem Item, Exception Error)> Failures);
