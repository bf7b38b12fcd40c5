/*
 * Holds both sides' sizes and times at the last sync, which Evaluate uses to tell which side
 * changed.
 */
namespace ObserverFtp.Core.Compare;

public sealed class SyncRecord
{
    public string LocalPath { get; set; }
    public long LocalSize { get; set; }
    public DateTime LocalModifiedUtc { get; set; }
    public long RemoteSize { get; set; }
    public DateTime? RemoteModifiedUtc { get; set; }
    public DateTime SyncedUtc { get; set; }
}
