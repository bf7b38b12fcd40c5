/*
 * Shows a modal prompt asking whether to trust a server's fingerprint, returning true only when
 * the user picks the primary button. Its wording, titles and button labels depend on whether the
 * exception reports a changed fingerprint or a first-seen one.
 */
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ObserverFtp.Core.Sites;

namespace ObserverFtp;

public static class TrustPrompt
{
    public static async Task<bool> AskAsync(UntrustedServerException ex, string host)
    {
        // Both fingerprint blocks use this monospaced font looked up by key from the application
        // resources.
        var mono = (FontFamily)Application.Current.Resources["ObsMono"];
        var panel = new StackPanel { Spacing = 12, Width = 460 };
        panel.Children.Add(new TextBlock
        {
            Text = ex.Changed
                ? $"{host} doesn't match what it showed last time. That's normal after the server is rebuilt or its certificate is replaced. It can also mean someone is intercepting the connection. If you aren't expecting a change, don't connect."
                : $"This is the first time Observer FTP has connected to {host}. Its fingerprint is below. If your host shows one, check they match. Observer FTP remembers it and warns you if it ever changes.",
            TextWrapping = TextWrapping.Wrap,
        });
        // The previous fingerprint appears only when the identity changed; a first connection has
        // nothing to compare.
        if (ex.Changed)
            panel.Children.Add(new TextBlock
            {
                Text = "Before: " + ex.PreviousFingerprint,
                FontFamily = mono,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            });
        panel.Children.Add(new TextBlock
        {
            Text = (ex.Changed ? "Now: " : "") + ex.Fingerprint,
            FontFamily = mono,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
        });

        var dialog = Dialogs.Create(
            ex.Changed ? "The server's identity has changed" : "Trust this server?",
            panel,
            ex.Changed ? "Trust the new one" : "Trust and connect",
            null,
            ex.Changed ? "Don't connect" : "Cancel");
        // For a changed identity, the default button becomes the refusal, so pressing Enter does
        // not accept the new fingerprint.
        if (ex.Changed) dialog.DefaultButton = ContentDialogButton.Close;
        // Any result other than Primary, including the close button, yields false.
        return await Dialogs.ShowOneAsync(dialog) == ContentDialogResult.Primary;
    }
}
