namespace ObserverFtp.Core;

/// <summary>
/// Where Observer FTP keeps its files on this computer: the profile (sites and settings) and
/// the cache (remote listings).
///
/// They live under %AppData%\Observer FTP rather than next to the program, unless
/// OBSERVERFTP_DATA_DIR names another folder, in which case everything goes there.
/// </summary>
public sealed class AppPaths
{
    /// <summary>
    /// The folder named here replaces both the profile and the cache locations, with the cache as a
    /// "cache" subfolder inside it.
    /// </summary>
    public const string DataDirVariable = "OBSERVERFTP_DATA_DIR";

    public AppPaths(string dataDir, string cacheDir)
    {
        DataDir = dataDir;
        CacheDir = cacheDir;
    }

    public string DataDir { get; }
    public string CacheDir { get; }

    /// <summary>Where this install keeps itself: either the folder the variable names, or AppData.</summary>
    public static AppPaths Default()
    {
        string? custom = Environment.GetEnvironmentVariable(DataDirVariable);
        // A blank or whitespace-only value counts as unset, so AppData is used.
        if (!string.IsNullOrWhiteSpace(custom))
            return new AppPaths(custom, Path.Combine(custom, "cache"));

        string roaming = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Observer FTP");
        // The cache goes under the local, non-roaming AppData folder while the profile roams.
        string local = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Observer FTP");
        return new AppPaths(roaming, local);
    }
}
