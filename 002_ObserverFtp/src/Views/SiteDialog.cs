/*
 * Edits a copy of a site in a content dialog. The constructor fills the controls from the copy,
 * and for SSH servers it rearranges the layout. Both the primary and secondary buttons run Apply,
 * which checks the input, writes the controls back into the copy and saves it with any typed
 * secrets; if Apply returns false, the dialog stays open. EditAsync shows the dialog and turns the
 * outcome into deleted, cancelled, saved, or save and connect. Stored secrets are never loaded
 * into the password boxes; only their placeholder text signals that one exists.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ObserverFtp.Core.Compare;
using ObserverFtp.Core.Files;
using ObserverFtp.Core.Sites;

namespace ObserverFtp.Views;

public sealed partial class SiteDialog : ContentDialog
{
    /// <summary>
    /// The clone made by EditAsync; of its edits, only Name is copied back onto the caller's site
    /// object.
    /// </summary>
    readonly Site _site;
    readonly bool _isNew;
    /// <summary>
    /// Set by OnDelete before Hide. EditAsync checks it first, because hiding the dialog also
    /// yields ContentDialogResult.None.
    /// </summary>
    bool _deleted;

    SiteDialog(Site site, bool isNew)
    {
        InitializeComponent();
        _site = site;
        _isNew = isNew;
        XamlRoot = Dialogs.Root;
        RequestedTheme = App.Window.Content.ActualTheme;
        Title = site.Kind == SiteKind.Ssh
            ? (isNew ? "New SSH server" : $"Edit {site.Name}")
            : (isNew ? "New file site" : $"Edit {site.Name}");

        NameBox.Text = site.Name;
        ProtocolBox.SelectedIndex = (int)site.Protocol;
        // A stored port of 0 means the default; NaN leaves the NumberBox empty so its placeholder
        // shows.
        PortBox.Value = site.Port > 0 ? site.Port : Double.NaN;
        HostBox.Text = site.Host;
        UserBox.Text = site.Username;
        KeyBox.Text = site.KeyFile ?? "";

        LocalBox.Text = site.LocalFolder;
        RemoteBox.Text = site.RemoteFolder;
        LinkSwitch.IsOn = site.LinkFolders;
        AutomationSwitch.IsOn = site.AllowAutomation;
        // The rules go one per line, the same form that ExcludeRules.Parse reads back in Apply.
        LeaveOutBox.Text = String.Join("\r", ExcludeRules.ForSite(site));

        SshUserBox.Text = site.SshUsername ?? "";
        SshPortBox.Value = site.SshPort > 0 ? site.SshPort : Double.NaN;
        if (!isNew)
        {
            // The separate SSH password is not read into the box; a non-empty stored value only
            // changes the placeholder.
            string sshOverride = App.Shared.Sites.GetSshPasswordOverride(site.Id) ?? "";
            if (sshOverride.Length > 0) SshPasswordBox.PlaceholderText = "Saved separately. Type to change";
        }

        GroupBox.Text = site.Group ?? "";

        if (!isNew)
        {
            string saved = App.Shared.Sites.GetPassword(site.Id) ?? "";
            if (saved.Length > 0) PasswordBox.PlaceholderText = "Saved. Type to change";
        }
        if (!isNew)
        {
            string saved = App.Shared.Sites.GetKeyPassphrase(site.Id) ?? "";
            if (saved.Length > 0) PassphraseBox.PlaceholderText = "Saved. Type to change";
        }

        DeleteButton.Visibility = isNew ? Visibility.Collapsed : Visibility.Visible;

        if (site.Kind == SiteKind.Ssh)
        {
            ShowSshOnly();
        }
        UpdatePortHint();
        // Cancelling the click when Apply fails keeps the dialog open with ErrorText visible.
        PrimaryButtonClick += (_, e) => e.Cancel = !Apply();
        SecondaryButtonClick += (_, e) => e.Cancel = !Apply();
    }

    public static async Task<SiteDialogResult> EditAsync(Site site, bool isNew = false)
    {
        var dialog = new SiteDialog(site.Clone(), isNew);
        ContentDialogResult result = await Dialogs.ShowOneAsync(dialog);

        // Checked before the result, since a dialog closed by OnDelete's Hide reports None.
        if (dialog._deleted) return SiteDialogResult.Deleted;
        if (result == ContentDialogResult.None) return SiteDialogResult.Cancelled;

        site.Name = dialog._site.Name;
        return result == ContentDialogResult.Primary
            ? SiteDialogResult.SaveAndConnect
            : SiteDialogResult.Saved;
    }

    // -----------------------------------------------------------------
    // A server: no folder pair, no link, no exclusions. Just how to
    // reach it and where to start.
    void ShowSshOnly()
    {
        ProtocolBox.Visibility = Visibility.Collapsed;
        // The row is removed, then reinserted just after HostBox. The index is looked up after
        // removal, so it reflects the shortened list.
        Fields.Children.Remove(ConnectionRow);
        Fields.Children.Insert(Fields.Children.IndexOf(HostBox) + 1, ConnectionRow);
        Grid.SetColumn(PortBox, 0);
        PortBox.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;
        PortBox.Width = 110;
        // SSH servers keep their port in SshPort, not Port, so the box is reloaded from that
        // field.
        PortBox.Value = _site.SshPort > 0 ? _site.SshPort : Double.NaN;
        PortBox.PlaceholderText = "22";
        HostBox.PlaceholderText = "server.example.com or an IP address";
        NameBox.PlaceholderText = "e.g. web server";

        KeyPanel.Visibility = Visibility.Visible;
        SshSection.Visibility = Visibility.Collapsed;
        FolderPairTitle.Visibility = Visibility.Collapsed;
        LocalRow.Visibility = Visibility.Collapsed;
        LinkSwitch.Visibility = Visibility.Collapsed;
        AutomationPanel.Visibility = Visibility.Collapsed;
        LeaveOutPanel.Visibility = Visibility.Collapsed;

        RemoteBox.Header = "Start in folder (optional)";
        RemoteBox.PlaceholderText = "/var/www (blank: your home folder)";
        DeleteButton.Content = "Delete this SSH server";
    }

    /// <summary>
    /// A SelectedIndex of -1 (nothing selected) is clamped to 0, the first Protocol value.
    /// </summary>
    Protocol SelectedProtocol => (Protocol)Math.Max(ProtocolBox.SelectedIndex, 0);


    /// <summary>
    /// Copies the dialog into the site. False, with the dialog kept open,
    /// if what has been typed wasn't fit to keep.
    /// </summary>
    bool Apply()
    {
        string host = HostBox.Text.Trim();
        if (host.Contains("://")) host = new Uri(host).Host;
        if (host.Length == 0) return Fail("Type the server's address.");

        string name = NameBox.Text.Trim();
        // A blank name falls back to the host.
        _site.Name = name.Length > 0 ? name : host;

        if (_site.Kind == SiteKind.Ssh)
        {
            _site.SshPort = Double.IsNaN(PortBox.Value) ? 0 : (int)PortBox.Value;
            // Port 22 is stored as 0, the same as a blank box.
            if (_site.SshPort == 22) _site.SshPort = 0;
            _site.Host = host;
            _site.Username = UserBox.Text.Trim();
            _site.SshUsername = null;
            _site.KeyFile = KeyBox.Text.Trim().Length > 0 ? KeyBox.Text.Trim() : null;
            _site.RemoteFolder = RemoteBox.Text.Trim();
            _site.Group = GroupBox.Text.Trim().Length > 0 ? GroupBox.Text.Trim() : null;

            // A null password keeps the stored one. A new site always passes the typed text, even
            // when it is empty. A blank passphrase passes null, and SSH servers pass no separate
            // SSH password.
            App.Shared.Sites.Save(_site,
                PasswordBox.Password.Length > 0 || _isNew ? PasswordBox.Password : null,
                PassphraseBox.Password.Length > 0 ? PassphraseBox.Password : null,
                null);
            return true;
        }

        _site.Protocol = SelectedProtocol;
        _site.Port = Double.IsNaN(PortBox.Value) ? 0 : (int)PortBox.Value;
        // A port equal to the protocol's default is stored as 0, so only non-default ports are
        // kept.
        if (_site.Port == Site.DefaultPort(_site.Protocol)) _site.Port = 0;
        _site.Host = host;
        _site.Username = UserBox.Text.Trim();
        _site.KeyFile = _site.Protocol == Protocol.Sftp && KeyBox.Text.Trim().Length > 0
            ? KeyBox.Text.Trim() : null;
        _site.LocalFolder = LocalBox.Text.Trim();
        // A blank remote folder stays "" rather than being normalised.
        _site.RemoteFolder = RemoteBox.Text.Trim().Length > 0 ? RemotePath.Normalise(RemoteBox.Text.Trim()) : "";
        _site.LinkFolders = LinkSwitch.IsOn;
        _site.AllowAutomation = AutomationSwitch.IsOn;

        var rules = ExcludeRules.Parse(LeaveOutBox.Text);
        // Rules that match the suggestions for this local folder, ignoring case, are stored as
        // null instead of as a copy.
        _site.Excludes = rules.SequenceEqual(ExcludeRules.Suggested(_site.LocalFolder), StringComparer.OrdinalIgnoreCase) ? null : rules;

        _site.SshUsername = SshUserBox.Text.Trim().Length > 0 ? SshUserBox.Text.Trim() : null;
        _site.SshPort = Double.IsNaN(SshPortBox.Value) ? 0 : (int)SshPortBox.Value;
        _site.Group = GroupBox.Text.Trim().Length > 0 ? GroupBox.Text.Trim() : null;

        // This check runs after the fields are copied into _site, so a failure leaves the clone
        // changed but unsaved.
        if (_site.LocalFolder.Length > 0 && !System.IO.Directory.Exists(_site.LocalFolder))
        {
            return Fail($"{_site.LocalFolder} isn't a folder on this PC.");
        }

        App.Shared.Sites.Save(_site,
            PasswordBox.Password.Length > 0 || _isNew ? PasswordBox.Password : null,
            PassphraseBox.Password.Length > 0 ? PassphraseBox.Password : null,
            SshPasswordBox.Password.Length > 0 ? SshPasswordBox.Password : null);
        return true;
    }

    bool Fail(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
        return false;
    }

    void OnProtocolChanged(object sender, SelectionChangedEventArgs e)
    {
        // The null-conditional covers calls made before the constructor assigns _site. SSH servers
        // hide the protocol choice, so this handler does nothing for them.
        if (_site?.Kind == SiteKind.Ssh) return;

        KeyPanel.Visibility = SelectedProtocol == Protocol.Sftp ? Visibility.Visible : Visibility.Collapsed;
        UpdatePortHint();
    }

    void UpdatePortHint()
    {
        if (_site?.Kind == SiteKind.Ssh) return;

        // The null checks cover calls made while the controls may not be created yet.
        if (SshPortBox is not null)
        {
            // For SFTP with a typed port, such as 2222, the SSH port hint shows "2222"; otherwise
            // it shows "22".
            SshPortBox.PlaceholderText = SelectedProtocol == Protocol.Sftp && !Double.IsNaN(PortBox?.Value ?? Double.NaN)
                ? ((int)PortBox.Value).ToString() : "22";
        }
        if (SshUserBox is not null)
        {
            SshUserBox.PlaceholderText = UserBox.Text.Length > 0
                ? $"Same as {UserBox.Text}" : "Same as Username";
        }
        if (PortBox is not null) PortBox.PlaceholderText = Site.DefaultPort(SelectedProtocol).ToString();
    }
    async void OnBrowseLocal(object sender, RoutedEventArgs e)
    {
        string? folder = await Pickers.PickFolderAsync();
        if (folder is not null) LocalBox.Text = folder;
    }

    async void OnBrowseKey(object sender, RoutedEventArgs e)
    {
        string? file = await Pickers.PickFileAsync();
        if (file is not null) KeyBox.Text = file;
    }

    void OnDelete(object sender, RoutedEventArgs e)
    {
        // While the button reads "Delete this site", a click only changes its text to a
        // confirmation, and the next click deletes.
        if (DeleteButton.Content is "Delete this site")
        {
            DeleteButton.Content = $"Click again to delete {_site.Name} and its saved password";
            return;
        }
        // Removes the site from the shared store right away, then flags the deletion for EditAsync
        // and closes the dialog.
        App.Shared.Sites.Remove(_site.Id);
        _deleted = true;
        Hide();
    }
}
