using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ObserverFtp.Core;
using ObserverFtp.Core.Files;
using ObserverFtp.Core.Sites;
using ObserverFtp.Terminal;

namespace ObserverFtp.Views;

/// <summary>
/// The terminal: a problem band and a status bar over the terminal surface,
/// with an overlay while connecting or after a failure.
/// </summary>
public sealed partial class TerminalView : UserControl
{
    /// <summary>Fired when the shell closes.</summary>
    public event EventHandler? ConnectionChanged;

    private readonly Services _svc = App.Shared;
    private readonly CancellationTokenSource _life = new();
    private SshShell? _shell;
    private string? _startFolder;
    private string? _sendOnConnect;
    private bool _closing;

    public TerminalView(Site site, string? startFolder = null, string? sendOnConnect = null)
    {
        InitializeComponent();
        Site = site;
        // The folder given when this terminal was opened; otherwise the site's
        // own starting folder for a plain SSH one.
        _startFolder = startFolder ??
            (site.Kind == SiteKind.Ssh && site.RemoteFolder.Length > 0 ? site.RemoteFolder : null);
        _sendOnConnect = sendOnConnect;
        // Files is not offered for plain SSH sites.
        FilesButton.Visibility = site.Kind == SiteKind.Ssh ? Visibility.Collapsed : Visibility.Visible;
        FilesDivider.Visibility = FilesButton.Visibility;
        // Keystrokes typed before a shell exists, or after Close, are dropped rather than queued.
        Screen.Input += data => _shell?.Send(data);
        // Fires on every surface resize; the remote pty is told the new size so full-screen
        // programs redraw at the right width.
        Screen.GridResized += (cols, rows) =>
        {
            _shell?.Resize(cols, rows);
            UpdateStatus();
        };
        // Title changes arrive from the terminal parser, possibly off the UI thread, so the
        // property and status text are updated through the dispatcher.
        Screen.TitleChanged += title => DispatcherQueue.TryEnqueue(() => { Title = title; UpdateStatus(); });
        _svc.ThemeChanged += OnThemeChanged;
        UpdateThemeIcon();

        Loaded += OnFirstLoaded;
    }

    /// <summary>The site the terminal is open to.</summary>
    public Site Site { get; private set; }

    /// <summary>True once the shell session is up.</summary>
    public bool IsConnected => _shell?.IsConnected ?? false;

    /// <summary>The window title last set by the remote program, or null before
    /// one.</summary>
    public string? Title { get; private set; }

    /// <summary>First showing of this page: connect.</summary>
    private async void OnFirstLoaded(object sender, RoutedEventArgs e)
    {
        await ConnectAsync();
    }

    /// <summary>Stop the shell and the session; call when the window closes or the
    /// tab is closed. Unsubscribes the theme event: the service outlives the
    /// terminal.</summary>
    public void Close()
    {
        // Set before the shell is disposed so the closed callback it may raise is ignored instead
        // of writing to the screen and showing the problem band.
        _closing = true;
        _life.Cancel();
        // Without this the shared service would keep the closed view alive and call into it on
        // every theme change.
        _svc.ThemeChanged -= OnThemeChanged;
        // The field is cleared before disposal so Input and resize handlers stop reaching the
        // shell at once; disposal is not awaited.
        var shell = _shell;
        _shell = null;
        // Fire-and-forget: Close is synchronous and returns before the session has finished
        // shutting down.
        shell?.DisposeAsync().AsTask();
    }

    // --- connecting ---

    /// <summary>Ask for the SSH password and remember it in the Windows
    /// credential store; false when the user cancels.</summary>
    private async Task<bool> AskSshPasswordAsync(string message)
    {
        string? password = await Dialogs.AskPasswordAsync("SSH password for " + Site.Name,
            $"{message} {Site.EffectiveSshUsername}@{Site.Host}. It's kept in the Windows password store.",
            "Connect", false);
        if (password is null) return false;
        // Stored before connecting, so a wrong password stays saved until asked again.
        _svc.Sites.Save(Site, null, null, password);
        return true;
    }

    private void OnShellClosed(string? reason)
    {
        // A deliberate Close ends the session too; only unexpected ends are reported.
        if (_closing) return;
        // Dim SGR text so the notice stands apart from remote output; the trailing reset restores
        // normal attributes.
        Screen.Write("\r\n\u001b[2m[" + (reason is null ? "Connection closed." : "Connection lost: " + reason) + "]\u001b[0m\r\n");
        // A null reason means the remote side ended the session normally, shown as information;
        // any reason is shown as an error.
        ShowProblem(reason is null ? "The SSH session has ended."
            : "The SSH connection was lost. " + reason, reason is null);
        UpdateStatus();
        // Raised after the status is updated so listeners reading IsConnected see the closed
        // state.
        ConnectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateStatus()
    {
        StatusLeft.Text = "SSH · " + Site.EffectiveSshUsername + "@" + Site.Host + ":" + Site.EffectiveSshPort
            + (string.IsNullOrEmpty(Title) ? "" : " · " + Title);
        StatusRight.Text = Screen.Columns + " × " + Screen.RowCount + " · "
            + (IsConnected ? "connected" : "not connected");
    }

    private void ShowOverlay(string text, bool busy)
    {
        Overlay.Visibility = Visibility.Visible;
        OverlayRing.IsActive = busy;
        OverlayRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // While busy only the ring shows; once idle the Reconnect and Edit buttons replace it.
        OverlayButtons.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        OverlayText.Text = text;
        UpdateStatus();
    }

    private void HideOverlay() => Overlay.Visibility = Visibility.Collapsed;

    private void ShowProblem(string text, bool isInfo = false)
    {
        ProblemText.Text = text;
        ProblemBand.Background = Palette.Get(isInfo ? "ObsInfoBrush" : "ObsErrorBandBrush", ActualTheme);
        ProblemBand.Visibility = Visibility.Visible;
    }

    private void HideProblem() => ProblemBand.Visibility = Visibility.Collapsed;

    private void OnProblemClose(object sender, RoutedEventArgs e) => HideProblem();

    // --- Files ---

    /// <summary>Bring the site's open file view forward, or open one.</summary>
    private void OnFiles(object sender, RoutedEventArgs e)
    {
        // At most one file view per site: an open one is reused by its site id.
        var open = App.Window.FindOpen(Site.Id);
        if (open is not null)
        {
            App.Window.Select(open);
            return;
        }
        App.Window.OpenSite(Site, null);
    }

    // --- copy and paste ---

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        Screen.Copy();
        Screen.Focus(FocusState.Programmatic);
    }

    private void OnPaste(object sender, RoutedEventArgs e)
    {
        Screen.Paste();
        Screen.Focus(FocusState.Programmatic);
    }

    // --- font size and theme ---

    private void OnSmaller(object sender, RoutedEventArgs e) => Screen.TerminalFontSize -= 1;

    private void OnLarger(object sender, RoutedEventArgs e) => Screen.TerminalFontSize += 1;

    private void OnTheme(object sender, RoutedEventArgs e) => _svc.CycleTheme();

    private void OnThemeChanged(object? sender, EventArgs e) =>
        DispatcherQueue.TryEnqueue(UpdateThemeIcon);

    private void UpdateThemeIcon()
    {
        var (glyph, tip) = _svc.Settings.Theme switch
        {
            ThemeChoice.Dark => ("\uE708", "Theme: dark"),
            ThemeChoice.Light => ("\uE706", "Theme: light"),
            _ => ("\uE7A1", "Theme: follow Windows"),
        };
        ThemeIcon.Glyph = glyph;
        ToolTipService.SetToolTip(ThemeButton, tip);
    }

    // --- overlay buttons ---

    private async void OnReconnect(object sender, RoutedEventArgs e) => await ConnectAsync();

    private async void OnEditSite(object sender, RoutedEventArgs e)
    {
        var result = await SiteDialog.EditAsync(Site, false);
        // Deleted returns without touching Site, so this view keeps the removed site.
        if (result == SiteDialogResult.Cancelled || result == SiteDialogResult.Deleted) return;
        // The dialog saves to the store, so the edited copy is read back; the old object is kept
        // if the lookup finds nothing.
        Site = _svc.Sites.Find(Site.Id) ?? Site;
        if (result == SiteDialogResult.SaveAndConnect)
            await ConnectAsync();
    }
}
