/*
 * Opens the desktop app's SSH terminal to the fixture's sshd, sends a command, changes the window
 * size, and checks both the output and that exit closes the session with no error reason.
 */
using System.Text;
using ObserverFtp.Core.Files;
using ObserverFtp.Core.Sites;

namespace ObserverFtp.Tests;

/// <summary>The desktop app's terminal, against the same sshd.</summary>
[Collection("servers")]
public class SshShellTests(Servers servers)
{
    [Fact]
    public async Task Shell_RunsACommandAndCloses()
    {
        var site = servers.NewSite(Protocol.Sftp).Site;
        await using var shell = new SshShell(site, null, null, new TrustedServers(servers.Paths));
        var output = new StringBuilder();
        var closed = new TaskCompletionSource<string?>();
        // Output may arrive on another thread, so the buffer is only touched under its lock.
        shell.Output += data => { lock (output) output.Append(Encoding.UTF8.GetString(data)); };
        shell.Closed += reason => closed.TrySetResult(reason);

        await shell.ConnectAsync(80, 24);
        shell.Resize(120, 40);
        // The echoed input holds "$((6*7))", not 42, and stty size prints rows then columns, so
        // "40 120" shows both that the shell ran the command and that the resize reached the
        // terminal.
        shell.Send(Encoding.UTF8.GetBytes("echo observer-$((6*7)) $(stty size)\n"));

        for (var until = DateTime.UtcNow.AddSeconds(20); !Has("observer-42 40 120") && DateTime.UtcNow < until;)
            await Task.Delay(50);
        Assert.True(Has("observer-42 40 120"), output.ToString());

        shell.Send(Encoding.UTF8.GetBytes("exit\n"));
        // A normal exit closes with a null reason.
        Assert.Null(await closed.Task.WaitAsync(TimeSpan.FromSeconds(20)));

        bool Has(string text) { lock (output) return output.ToString().Contains(text); }
    }
}
