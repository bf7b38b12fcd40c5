namespace ObserverFtp.Core.Sites;

/// <summary>
/// The saved sites, in sites.json in the data folder, and their secrets, in the password store
/// and never in that file. The app and the command line may both be running, so every change is
/// made against the file as it is on disk, not against this copy's memory of it.
/// </summary>
public sealed class SiteStore
{
    private readonly string _file;
    private readonly ISecretStore _secrets;
    private readonly object _lock = new();
    private List<Site> _sites;

    public SiteStore(AppPaths paths, ISecretStore secrets)
    {
        _file = Path.Combine(paths.DataDir, "sites.json");
        _secrets = secrets;
        _sites = SharedFile.Read<List<Site>>(_file) ?? new List<Site>();
    }

    /// <summary>Raised after a save or a removal, possibly on a worker thread.</summary>
    public event EventHandler? Changed;

    public IReadOnlyList<Site> Sites => _sites;

    public Site? Find(Guid id) => _sites.FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// Adds the site, or replaces the one with its Id. A null secret keeps the one already
    /// saved; any other value, empty included, replaces it.
    /// </summary>
    public void Save(Site site, string? password, string? keyPassphrase, string? sshPassword)
    {
        lock (_lock)
        {
            Keep(site.Id, PasswordKey, password);
            Keep(site.Id, PassphraseKey, keyPassphrase);
            Keep(site.Id, SshPasswordKey, sshPassword);
            _sites = SharedFile.Update<List<Site>>(_file, list =>
            {
                list ??= new List<Site>();
                int at = list.FindIndex(s => s.Id == site.Id);
                if (at >= 0) list[at] = site; else list.Add(site);
                return list;
            });
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The site and every secret saved for it.</summary>
    public void Remove(Guid id)
    {
        lock (_lock)
        {
            _sites = SharedFile.Update<List<Site>>(_file, list =>
            {
                list ??= new List<Site>();
                list.RemoveAll(s => s.Id == id);
                return list;
            });
            foreach (var name in new[] { PasswordKey, PassphraseKey, SshPasswordKey })
                _secrets.Delete(SecretKey(id, name));
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public string? GetPassword(Guid id) => _secrets.Get(SecretKey(id, PasswordKey));
    public string? GetKeyPassphrase(Guid id) => _secrets.Get(SecretKey(id, PassphraseKey));

    /// <summary>The terminal's own password, where it differs from the file password.</summary>
    public string? GetSshPasswordOverride(Guid id) => _secrets.Get(SecretKey(id, SshPasswordKey));

    private const string PasswordKey = "password";
    private const string PassphraseKey = "key-passphrase";
    private const string SshPasswordKey = "ssh-password";

    private static string SecretKey(Guid id, string name) => $"{id:N}/{name}";

    private void Keep(Guid id, string name, string? secret)
    {
        if (secret is not null) _secrets.Set(SecretKey(id, name), secret);
    }
}
