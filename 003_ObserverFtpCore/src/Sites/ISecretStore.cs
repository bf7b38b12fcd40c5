namespace ObserverFtp.Core.Sites;

/// <summary>
/// A password kept somewhere only this machine can read it.
/// </summary>
public interface ISecretStore
{
    string? Get(string key);

    /// <summary>
    /// Replaces any secret already kept under the key.
    /// </summary>
    void Set(string key, string secret);

    void Delete(string key);
}
