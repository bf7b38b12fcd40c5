using Microsoft.UI.Xaml;
using ObserverFtp.Core.Sites;

namespace ObserverFtp.Views;

/// <summary>
/// A bookmark as the site list shows it: its name, glyph and a one-line summary.
/// </summary>
public sealed class SiteItem
{
    public SiteItem(Site site) => Site = site;

    public Site Site { get; }

    public string Name => Site.Name;

    /// <summary>
    /// Two Segoe icon glyphs, one for an SSH server and one for a file site.
    /// </summary>
    public string Glyph => Site.Kind == SiteKind.Ssh ? "\uE756" : "\uE774";

    /// <summary>
    /// A file site gets a terminal button next to it, to open a shell on its host; an SSH
    /// server opens one when clicked.
    /// </summary>
    public Visibility TerminalButton => Site.Kind == SiteKind.Files
        ? Visibility.Visible : Visibility.Collapsed;

    public string Detail
    {
        get
        {
            var parts = new List<string>
            {
                Site.Kind == SiteKind.Ssh
                    ? $"SSH · {Site.EffectiveSshUsername}@{Site.Host}" +
                      (Site.EffectiveSshPort != 22 ? $":{Site.EffectiveSshPort}" : "")
                    : $"{MainWindow.KindLabel(Site.Protocol)} · {Site.Username}@{Site.Host}",
            };
            if (Site.Group is not null) parts.Add(Site.Group);
            // The date is shown day first in local time, e.g. "last used 05/03/2024".
            if (Site.LastConnected is { } last) parts.Add($"last used {last.LocalDateTime:dd/MM/yyyy}");
            return String.Join(" · ", parts);
        }
    }
}
