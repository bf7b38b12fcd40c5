namespace ObserverFtp.Core.Sites;

/// <summary>
/// The server showed an identity that isn't the approved one: either none was approved yet, or
/// it differs from the one that was. Carries what a prompt needs to ask the person and pin it.
/// </summary>
public sealed class UntrustedServerException(string key, string fingerprint, string? previousFingerprint, string host)
    : Exception(previousFingerprint is null
        ? $"{host} hasn't been approved yet."
        : $"{host} doesn't match the identity that was approved for it.")
{
    /// <summary>Where the approval is filed in TrustedServers.</summary>
    public string Key { get; } = key;

    /// <summary>What the server showed this time.</summary>
    public string Fingerprint { get; } = fingerprint;

    /// <summary>What was approved before; null for a server never approved.</summary>
    public string? PreviousFingerprint { get; } = previousFingerprint;

    public bool Changed => PreviousFingerprint is not null;
}
