/*
 * Builds the shared app state once at launch, then opens the main window and acts on command-line
 * options. Services builds the site store, trusted hosts and settings from one set of paths, and
 * saves and broadcasts theme changes. App keeps Shared and Window as statics set in OnLaunched.
 */
using System;
using System.IO;
using Microsoft.UI.Xaml;
using WinRT;
using ObserverFtp.Core;
using ObserverFtp.Core.Sites;

namespace ObserverFtp;

/// <summary>State shared by every window: the saved sites, the trusted hosts and the app settings.</summary>
public sealed class Services
{
    public Services(AppPaths paths)
    {
        Paths    = paths;
        Sites    = new SiteStore(paths, WindowsCredentialStore.ForThisRun());
        Trust    = new TrustedServers(paths);
        Settings = AppSettings.Load(paths);
    }

    public AppPaths Paths { get; }
    public SiteStore Sites { get; }
    public TrustedServers Trust { get; }
    public AppSettings Settings { get; }
    /// <summary>The theme changed; every window re-reads it.</summary>
    public event EventHandler? ThemeChanged;

    /// <summary>Cycles System, Dark, Light and saves the choice.</summary>
    public void CycleTheme()
    {
        // Order is System, Dark, Light; any other value goes back to System, so Light becomes
        // System.
        Settings.Theme = Settings.Theme switch
        {
            ThemeChoice.System => ThemeChoice.Dark,
            ThemeChoice.Dark   => ThemeChoice.Light,
            _                  => ThemeChoice.System,
        };
        // The choice is saved before listeners are told.
        Settings.Save();
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raises the same event without changing or saving the theme.
    /// </summary>
    public void RaiseThemeChanged() => ThemeChanged?.Invoke(this, EventArgs.Empty);
}

public partial class App : Application
{
    public static Services Shared { get; private set; } = null!;
    public static MainWindow Window { get; private set; } = null!;

    public App()
    {
        InitializeComponent();
        UnhandledException += static (_, e) =>
        {
            // Append the exception to the crash log.
            try
            {
                // If an exception comes before OnLaunched sets Shared, this line fails and the
                // empty catch swallows that too.
                var log = Path.Combine(Shared.Paths.CacheDir, "crash.log");
                Directory.CreateDirectory(Path.GetDirectoryName(log)!);
                File.AppendAllText(log, $"{DateTime.Now:u} {e.Exception}\r\n\r\n");
            }
            catch { }
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // SiteAfter reads Shared, so this must run before the options are parsed.
        Shared = new Services(AppPaths.Default());
        Window = new MainWindow();
        Window.Activate();

        // Command-line options name a saved site by its id.
        var argv = Environment.GetCommandLineArgs();
        if (SiteAfter(argv, "--open") is { } opened)     Window.OpenSite(opened);
        // Takes the argument after --send and turns each literal backslash-r into a carriage
        // return. It is only used with --terminal.
        var send = Array.IndexOf(argv, "--send") is var i and >= 0 && i + 1 < argv.Length
            ? argv[i + 1].Replace(@"\r", "\r") : null;
        if (SiteAfter(argv, "--terminal") is { } term)   Window.OpenTerminal(term, send: send);
    }

    private static Site? SiteAfter(string[] argv, string option)
    {
        var i = Array.IndexOf(argv, option);
        // Null when the option is missing, is the last argument, or is followed by a non-GUID, as
        // in "--open abc".
        return i >= 0 && i + 1 < argv.Length && Guid.TryParse(argv[i + 1], out var id)
            ? Shared.Sites.Find(id) : null;
    }
}
