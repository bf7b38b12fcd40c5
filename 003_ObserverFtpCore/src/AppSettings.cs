namespace ObserverFtp.Core;

/// <summary>
/// Preferences that belong to this computer and person, not to a site or a file pair.
/// Some of these travel with "Move", so a portable copy can take them along.
/// </summary>
public sealed class AppSettings
{
    private string _file = "";

    public ThemeChoice Theme { get; set; } = ThemeChoice.System;
    public DateShown DateShown { get; set; } = DateShown.Modified;
    public SortColumn Sort { get; set; } = SortColumn.Modified;
    public bool SortDescending { get; set; } = true;
    public bool Compare { get; set; } = true;
    public bool LinkHintDismissed { get; set; }

    /// <summary>The window size at the last close, so it reopens the same way.</summary>
    public int WindowWidth { get; set; }
    public int WindowHeight { get; set; }

    /// <summary>
    /// Folders each site was last left in, most recent first, so a site opens where it was
    /// rather than back at the top. Keyed by site id. Capped per site so it cannot grow
    /// without limit.
    /// </summary>
    public Dictionary<Guid, List<string>> RecentFolders { get; set; } = new();

    public static AppSettings Load(AppPaths paths)
    {
        string file = Path.Combine(paths.DataDir, "settings.json");
        AppSettings result;
        try
        {
            // A missing file gives null, so a first run starts from the defaults.
            result = JsonFile.Read<AppSettings>(file) ?? new AppSettings();
        }
        catch (System.Text.Json.JsonException)
        {
            // A corrupt settings file is replaced by defaults rather than stopping startup; other
            // IO errors still propagate.
            result = new AppSettings();
        }
        // The path is set only here, so an instance made with new and never loaded has an empty
        // path and Save does nothing.
        result._file = file;
        return result;
    }

    public void Save()
    {
        if (_file.Length > 0)
            JsonFile.Write(_file, this);
    }

    /// <summary>Remember the folder a site was left in, so it reopens there next time.</summary>
    public void RememberFolder(Guid siteId, string remoteFolder)
    {
        if (!RecentFolders.TryGetValue(siteId, out var list))
            RecentFolders[siteId] = list = new List<string>();
        // Removing first keeps each folder once: revisiting moves it to the front instead of
        // adding a duplicate.
        list.Remove(remoteFolder);
        list.Insert(0, remoteFolder);
        // Keeps the 40 most recent; with 45 entries, the last 5 are dropped.
        if (list.Count > 40) list.RemoveRange(40, list.Count - 40);
        Save();
    }

    // These three travel with a portable copy.
    // Window size stays behind: it suits this screen, not the next one.
    public Dictionary<string, string> ToMoveSettings() => new()
    {
        ["theme"] = Theme.ToString(),
        ["sort"] = Sort.ToString(),
        ["sortDescending"] = SortDescending.ToString(),
    };

    /// <summary>
    /// Missing or unparsable values leave the current setting alone, so a partial or older set
    /// still applies what it can.
    /// </summary>
    public void ApplyMoveSettings(IReadOnlyDictionary<string, string> values)
    {
        if (values.TryGetValue("theme", out var t) && Enum.TryParse(t, out ThemeChoice theme))
            Theme = theme;
        if (values.TryGetValue("sort", out var s) && Enum.TryParse(s, out SortColumn sort))
            Sort = sort;
        if (values.TryGetValue("sortDescending", out var d) && bool.TryParse(d, out bool desc))
            SortDescending = desc;
        Save();
    }
}
