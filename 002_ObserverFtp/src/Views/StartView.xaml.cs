using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ObserverFtp.Core;
using ObserverFtp.Core.Sites;

namespace ObserverFtp.Views;

/// <summary>
/// The landing page, and the site manager.
///
/// Two things to be careful about here. The site stores change on a worker thread, so the list is rebuilt on
/// the UI thread. And the save order rewrites all of them, so the search filter shows a filtered copy of the
/// items rather than re-using the store's own ones. Otherwise filtering would quietly reorder it.
/// </summary>
public sealed partial class StartView : UserControl
{
    private static bool _showServers;              // which tab was showing last, so it is still there when we come back

    private readonly Services _svc = App.Shared;
    private SiteKind ShownKind => Lists.SelectedItem == ServersTab ? SiteKind.Ssh : SiteKind.Files;

    public StartView()
    {
        InitializeComponent();
        _svc.Sites.Changed += OnSitesChanged;
        // The shared site store outlives this view, so the handler is dropped on unload; otherwise
        // the store would keep the view alive and keep refreshing it after it is gone.
        Unloaded += (_, _) => _svc.Sites.Changed -= OnSitesChanged;

        _svc.ThemeChanged += (_, _) => UpdateThemeIcon();
        UpdateThemeIcon();

        Lists.SelectedItem = _showServers ? ServersTab : FilesTab;
        Refresh();
    }

    /// <summary>
    /// Changed can fire on a worker thread, so the refresh is queued onto this view's UI thread. If
    /// the queue no longer accepts work, the refresh is skipped.
    /// </summary>
    private void OnSitesChanged(object? sender, EventArgs e)
        => DispatcherQueue.TryEnqueue(Refresh);

    private void OnListChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        _showServers = ShownKind == SiteKind.Ssh;
        // Clearing the text raises TextChanged, so Refresh can run twice here. That is harmless,
        // and it stops one tab's filter from carrying over to the other.
        SearchBox.Text = "";
        Refresh();
    }

    private void Refresh()
    {
        // Counts come from the whole store, not the filtered list. Tab counts and empty hints
        // therefore ignore the search, and a search with no matches shows an empty list rather
        // than the hint.
        var files = _svc.Sites.Sites.Where(s => s.Kind == SiteKind.Files).ToList();
        var servers = _svc.Sites.Sites.Where(s => s.Kind == SiteKind.Ssh).ToList();

        FilesTab.Text = files.Count == 0 ? "File sites" : $"File sites ({files.Count})";
        ServersTab.Text = servers.Count == 0 ? "SSH servers" : $"SSH servers ({servers.Count})";

        var shown = ShownKind == SiteKind.Ssh ? servers : files;
        var filter = SearchBox.Text.Trim();

        // The filter runs over "Name Host Group" joined with spaces, so it can match across
        // fields: "web prod" matches Name "web" with Group "prod". Never-connected sites sort as
        // MinValue, which puts them after every connected one. Ties are ordered by name, ignoring
        // case.
        SiteList.ItemsSource = shown
            .Where(s => filter.Length == 0
                || $"{s.Name} {s.Host} {s.Group}".Contains(filter, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(s => s.LastConnected ?? DateTimeOffset.MinValue)
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .Select(s => new SiteItem(s))
            .ToList();

        EmptyFiles.Visibility = ShownKind == SiteKind.Files && files.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;

        EmptyServers.Visibility = ShownKind == SiteKind.Ssh && servers.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;

        // Uses the unfiltered count, so the box stays visible while typing narrows the results.
        SearchBox.Visibility = shown.Count > 6 ? Visibility.Visible : Visibility.Collapsed;
        SearchBox.PlaceholderText = ShownKind == SiteKind.Ssh ? "Find a server" : "Find a site";

        Subtitle.Text = ShownKind == SiteKind.Ssh
            ? "Servers you open a terminal on. Click one to connect."
            : files.Count == 0
                ? "Saved connections live here. Passwords are kept in the Windows password store."
                : Format.Plural(files.Count, "saved site", "saved sites") + ". Click one to connect.";
    }

    /// <summary>
    /// The moon and sun show the CURRENT theme, and clicking moves to the next one:
    /// <see cref="ThemeChoice.System"/> -> <see cref="ThemeChoice.Dark"/> -> <see cref="ThemeChoice.Light"/>.
    /// Simple as established in Discord: the moon is dark and the sun is light, and if that reads backwards
    /// to somebody, the tooltip settles it.
    /// </summary>
    private void UpdateThemeIcon()
    {
        (string glyph, string tip) = _svc.Settings.Theme switch
        {
            ThemeChoice.Dark  => ("\uE708", "Theme: dark"),
            ThemeChoice.Light => ("\uE706", "Theme: light"),
            _                 => ("\uE7A1", "Theme: follow Windows"),
        };
        ThemeIcon.Glyph = glyph;
        ToolTipService.SetToolTip(ThemeButton, tip);
    }

    private void OnTheme(object sender, RoutedEventArgs e)
        => _svc.CycleTheme();

    private void OnSearch(object sender, TextChangedEventArgs e) => Refresh();

    private void OnSiteClick(object sender, ItemClickEventArgs e)
    {
        var site = ((SiteItem)e.ClickedItem).Site;

        if (site.Kind == SiteKind.Ssh)
        {
            App.Window.OpenTerminal(site);
            return;
        }

        // Only file sites reuse an open tab, matched by Id; terminals always open a new one.
        var open = App.Window.FindOpen(site.Id);

        if (open is not null)
            App.Window.Select(open);             // already signed in, so just bring it back forward
        else
            App.Window.OpenSite(site);
    }

    private async void OnEditSite(object sender, RoutedEventArgs e)
    {
        var item = (SiteItem)((FrameworkElement)sender).Tag;

        if (await SiteDialog.EditAsync(item.Site) == SiteDialogResult.SaveAndConnect)
            App.Window.OpenSite(_svc.Sites.Find(item.Site.Id)!);
    }

    private void OnTerminal(object sender, RoutedEventArgs e)
        => App.Window.OpenTerminal(((SiteItem)((FrameworkElement)sender).Tag).Site);

    private async void OnNewSite(object sender, RoutedEventArgs e)
    {
        var site = new Site();

        if (await SiteDialog.EditAsync(site, isNew: true) == SiteDialogResult.SaveAndConnect)
            App.Window.OpenSite(_svc.Sites.Find(site.Id)!);
    }

    private async void OnNewServer(object sender, RoutedEventArgs e)
    {
        var server = new Site { Kind = SiteKind.Ssh, LinkFolders = false };
        // Changing the tab raises OnListChanged, which also clears the search.
        Lists.SelectedItem = ServersTab;                 // so the new entry shows where it now lives

        if (await SiteDialog.EditAsync(server, isNew: true) == SiteDialogResult.SaveAndConnect)
            App.Window.OpenTerminal(_svc.Sites.Find(server.Id)!);
    }

    private async void OnImportFileZilla(object sender, RoutedEventArgs e)
        => await ImportFlow.FromFileZillaAsync();

    private async void OnMove(object sender, RoutedEventArgs e)
        => await MoveFlow.ChooseAsync();

    private async void OnOpenMoveFile(object sender, RoutedEventArgs e)
        => await MoveFlow.OpenAsync();
}
