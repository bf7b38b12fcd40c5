/*
 * End-to-end tests that run the observer-ftp command line through Cli.Run against the test servers
 * that the shared "servers" collection fixture supplies, then check its exit code, its text and
 * JSON output, and the files on both sides. Each test gets a fresh site from servers.NewSite and
 * writes files straight into the site's local folder and the server's folder on disk, so every run
 * starts from a known state. The exit codes the tests expect are 0 for success, 2 for bad usage or
 * nothing to do, 3 when automation is off, 4 for a missing password or an unapproved server
 * identity, and 5 when some files failed.
 */
using System.Text.Json;
using ObserverFtp.Core;
using ObserverFtp.Core.Sites;

namespace ObserverFtp.Tests;

/// <summary>Each observer-ftp command run as a person runs it, against the servers on 127.0.0.1.</summary>
[Collection("servers")]
public class CliTests(Servers servers)
{
    /// <summary>
    /// Each theory that uses this list runs once for each of the four protocols, so every command
    /// is checked over plain FTP, both kinds of FTPS and SFTP.
    /// </summary>
    public static TheoryData<Protocol> Protocols => new() { Protocol.Ftp, Protocol.FtpsExplicit, Protocol.FtpsImplicit, Protocol.Sftp };

    /// <summary>
    /// Set once, when the class is first used. A file written with this time is older than one
    /// written during the test, so the compare treats the other side's copy as the newer edit.
    /// </summary>
    private static readonly DateTime HourAgo = DateTime.UtcNow.AddHours(-1);

    [Fact]
    public void Sites_ListsFileSitesByGroupThenName()
    {
        // Giving this site a group, while the next site has none, lets the test check that
        // ungrouped sites are listed first.
        var grouped = servers.NewSite(Protocol.FtpsImplicit).Site;
        grouped.Group = "group-" + grouped.Name;
        var plain = servers.NewSite(Protocol.Sftp, automation: false).Site;
        var store = new SiteStore(servers.Paths, WindowsCredentialStore.ForThisRun());
        store.Save(grouped, null, null, null);
        // An SSH site saved with a password. It must not appear in the list, because "sites" is
        // expected to show only file sites.
        var shell = new Site { Name = "shell-" + grouped.Name, Kind = SiteKind.Ssh, Host = "127.0.0.1", AllowAutomation = true };
        store.Save(shell, "pw", null, null);

        var (code, text, _) = Cli.Run("sites");

        Assert.Equal(0, code);
        Assert.Contains($"  {grouped.Name}  FTPS  automation on   {grouped.LocalFolder} <-> {grouped.RemoteFolder}", text);
        Assert.Contains($"  {plain.Name}  SFTP  automation off  {plain.LocalFolder} <-> {plain.RemoteFolder}", text);
        Assert.True(text.IndexOf(plain.Name) < text.IndexOf(grouped.Name), "ungrouped sites come first");
        Assert.DoesNotContain(shell.Name, text);

        // The JSON output is parsed, and the one entry for the grouped site is picked out by name.
        var json = JsonDocument.Parse(Cli.Run("sites", "--json").Out).RootElement.EnumerateArray()
            .Single(s => s.GetProperty("name").GetString() == grouped.Name);
        Assert.Equal(grouped.Group, json.GetProperty("group").GetString());
        Assert.Equal("FTPS", json.GetProperty("protocol").GetString());
        Assert.True(json.GetProperty("allowAutomation").GetBoolean());
    }

    [Theory, MemberData(nameof(Protocols))]
    public void Changes_ReportsEachKindOfDifference(Protocol protocol)
    {
        var t = servers.NewSite(protocol);
        // All three files are uploaded before any edit, so sync records exist for them and each
        // later edit can be told apart as here, there or both.
        foreach (var name in new[] { "here.txt", "there.txt", "both.txt" }) Write(t.Local, name, "original", HourAgo);
        Assert.Equal(0, Cli.Run("upload", t.Site.Name, "--changed", "--yes").Code);
        Write(t.Local, "here.txt", "edited here");
        Write(t.ServerDir, "there.txt", "edited on the server");
        Write(t.Local, "both.txt", "edited here");
        Write(t.ServerDir, "both.txt", "edited on the server");
        Write(t.Local, "new.txt", "new");
        Write(t.ServerDir, "remote.txt", "only there");
        // Both copies have the same old time and differ only in CRLF against LF. The compare
        // counts such a file under lineEndingsOnly but lists it under no other heading.
        Write(t.Local, "endings.txt", "a\r\nb\r\n", HourAgo);
        Write(t.ServerDir, "endings.txt", "a\nb\n", HourAgo);
        Write(t.Local, "sub/deep.txt", "in a subfolder");
        // .env is left out by the default excludes, so it appears only under "skipped".
        Write(t.Local, ".env", "SECRET=1");
        // A folder that exists only on the server is reported as the folder itself, not as the
        // files inside it.
        Write(t.ServerDir, "serverdir/x.txt", "x");

        var (code, output, _) = Cli.Run("changes", t.Site.Name, "--json");

        Assert.Equal(0, code);
        var json = JsonDocument.Parse(output).RootElement;
        Assert.Equal(["here.txt"], Strings(json, "changedHere"));
        Assert.Equal(["new.txt", "sub/deep.txt"], Strings(json, "newHere"));
        Assert.Equal(["there.txt"], Strings(json, "changedThere"));
        Assert.Equal(["remote.txt"], Strings(json, "onlyThere"));
        Assert.Equal(["both.txt"], Strings(json, "conflicts"));
        Assert.Equal(1, json.GetProperty("lineEndingsOnly").GetInt32());
        Assert.Equal(["serverdir"], Strings(json, "serverOnlyFolders"));
        Assert.Equal([".env"], Strings(json, "skipped"));

        // --no-default-excludes brings .env back as new, and --exclude takes new.txt out, so "New
        // on this PC" still has two entries.
        var text = Cli.Run("changes", t.Site.Name, "--exclude", "new.txt", "--no-default-excludes").Out;
        Assert.Contains("New on this PC (2)\n  .env\n  sub/deep.txt\n", text);
        Assert.Contains("1 file differs only in line endings", text);
        Assert.Contains("Skipped: new.txt", text);

        // --remote and --local narrow the compare to one pair of subfolders, and names are then
        // reported relative to that pair.
        var folder = JsonDocument.Parse(Cli.Run("changes", t.Site.Name, "--json", "--remote", t.Site.RemoteFolder + "/serverdir",
            "--local", Path.Combine(t.Local, "sub")).Out).RootElement;
        Assert.Equal(["x.txt"], Strings(folder, "onlyThere"));
        Assert.Equal(["deep.txt"], Strings(folder, "newHere"));
    }

    [Theory, MemberData(nameof(Protocols))]
    public void Upload_PreviewsThenMovesKeepingTheServerCopy(Protocol protocol)
    {
        var t = servers.NewSite(protocol);
        Write(t.ServerDir, "page.html", "server copy", HourAgo);
        Write(t.Local, "page.html", "edited on this PC");
        Write(t.Local, "css/site.css", "body {}");

        // Without --yes the command only previews, so the server copy is still unchanged
        // afterwards.
        var preview = Cli.Run("upload", t.Site.Name, "--changed");
        Assert.Equal(0, preview.Code);
        Assert.Contains("Would upload 2 files", preview.Out);
        Assert.Equal("server copy", Read(t.ServerDir, "page.html"));

        var run = Cli.Run("upload", t.Site.Name, "--changed", "--yes");
        Assert.Equal(0, run.Code);
        Assert.Contains("1 server copy kept, 1 new", run.Out);
        Assert.Equal("edited on this PC", Read(t.ServerDir, "page.html"));
        Assert.Equal("body {}", Read(t.ServerDir, "css/site.css"));
        // The replaced server copy is kept beside the new one, under a name that contains "kept"
        // and ends in the file's own name.
        Assert.Equal("server copy", File.ReadAllText(Directory.GetFiles(t.ServerDir, "*page.html").Single(f => f.Contains("kept"))));
        // Each moved pair was recorded in SyncRecords, so the next compare finds nothing to do.
        Assert.Contains("Both sides match.", Cli.Run("changes", t.Site.Name).Out);

        Write(t.Local, "notes/a.txt", "chosen");
        // Naming a folder uploads every file below it.
        Assert.Equal(0, Cli.Run("upload", t.Site.Name, "notes", "--yes").Code);
        Assert.Equal("chosen", Read(t.ServerDir, "notes/a.txt"));
    }

    [Theory, MemberData(nameof(Protocols))]
    public void Download_PreviewsThenMovesKeepingTheLocalCopy(Protocol protocol)
    {
        var t = servers.NewSite(protocol);
        Write(t.Local, "page.html", "local copy", HourAgo);
        Write(t.ServerDir, "page.html", "edited on the server");
        Directory.CreateDirectory(Path.Combine(t.Local, "img"));
        Write(t.ServerDir, "img/logo.txt", "logo");

        Assert.Contains("Would download 2 files", Cli.Run("download", t.Site.Name, "--changed").Out);
        Assert.Equal("local copy", Read(t.Local, "page.html"));

        var run = Cli.Run("download", t.Site.Name, "--changed", "--yes");
        Assert.Equal(0, run.Code);
        Assert.Equal("edited on the server", Read(t.Local, "page.html"));
        Assert.Equal("logo", Read(t.Local, "img/logo.txt"));
        // A replaced local file is kept in the data folder under kept/<site id>, one more folder
        // deep for the transfer.
        var kept = Directory.GetFiles(Path.Combine(servers.Paths.DataDir, "kept", $"{t.Site.Id:N}"), "*page.html", SearchOption.AllDirectories);
        Assert.Equal("local copy", File.ReadAllText(kept.Single()));

        Write(t.ServerDir, "docs/readme.txt", "read me");
        Assert.Equal(0, Cli.Run("download", t.Site.Name, "docs", "--yes").Code);
        Assert.Equal("read me", Read(t.Local, "docs/readme.txt"));
    }

    [Fact]
    public void History_ListsTransfersNewestFirst()
    {
        var t = servers.NewSite(Protocol.Ftp);
        Write(t.Local, "first.txt", "1");
        Write(t.Local, "second.txt", "2");
        Cli.Run("upload", t.Site.Name, "first.txt", "--yes");
        Cli.Run("upload", t.Site.Name, "second.txt", "--yes");

        var text = Cli.Run("history", t.Site.Name).Out;
        // Number 1 is the newest transfer, and an upload that added a file says nothing was
        // replaced.
        Assert.Matches(@"\s+1  .*Uploaded second\.txt   New file, nothing replaced\n\s+2  .*Uploaded first\.txt", text);

        var json = JsonDocument.Parse(Cli.Run("history", t.Site.Name, "--json").Out).RootElement;
        Assert.Equal("Uploaded second.txt", json[0].GetProperty("description").GetString());
        Assert.Equal(2, json[1].GetProperty("number").GetInt32());
    }

    [Theory, MemberData(nameof(Protocols))]
    public void Undo_PutsBackWhatTheTransferReplaced(Protocol protocol)
    {
        var t = servers.NewSite(protocol);
        Write(t.ServerDir, "page.html", "server copy", HourAgo);
        Write(t.Local, "page.html", "edited here");
        Write(t.Local, "added.txt", "new");
        Cli.Run("upload", t.Site.Name, "--changed", "--yes");

        // Without --yes, undo only describes what it would do and leaves the server as it is.
        Assert.Contains("puts back 1 file on the server and removes 1 file it added", Cli.Run("undo", t.Site.Name, "last").Out);
        Assert.Equal("edited here", Read(t.ServerDir, "page.html"));
        Assert.Equal(0, Cli.Run("undo", t.Site.Name, "last", "--yes").Code);
        Assert.Equal("server copy", Read(t.ServerDir, "page.html"));
        Assert.False(File.Exists(Path.Combine(t.ServerDir, "added.txt")));
        // Only page.html is left: the kept copy was renamed back over it and added.txt was
        // removed.
        Assert.Single(Directory.GetFileSystemEntries(t.ServerDir));
        // The last transfer is already undone, so undoing "last" again is expected to exit 2.
        Assert.Equal(2, Cli.Run("undo", t.Site.Name, "last", "--yes").Code);

        Write(t.Local, "remote.txt", "local version", HourAgo);
        Write(t.ServerDir, "remote.txt", "server version");
        Cli.Run("download", t.Site.Name, "remote.txt", "--yes");
        Assert.Equal("server version", Read(t.Local, "remote.txt"));
        // The download is now the newest transfer, so it is number 1.
        Assert.Equal(0, Cli.Run("undo", t.Site.Name, "1", "--yes").Code);
        Assert.Equal("local version", Read(t.Local, "remote.txt"));
        Assert.Contains("(undone)", Cli.Run("history", t.Site.Name).Out);
    }

    [Fact]
    public void VersionAndHelp()
    {
        Assert.Matches(@"^observer-ftp \d+\.\d+\.\d+\n$", Cli.Run("version").Out);
        Assert.Contains("observer-ftp undo <site> last|<number>", Cli.Run("help").Out);
    }

    [Fact]
    public void BadUsage_ExitsTwo()
    {
        var t = servers.NewSite(Protocol.Ftp);
        Assert.Equal(2, Cli.Run("frobnicate").Code);
        Assert.Equal(2, Cli.Run("changes", "no-such-site-" + Guid.NewGuid()).Code);
        Assert.Equal(2, Cli.Run("changes", t.Site.Name, "--colour").Code);
        // An upload that has neither --changed nor any names has nothing to move, so it counts as
        // bad usage.
        Assert.Equal(2, Cli.Run("upload", t.Site.Name).Code);
        Assert.Contains("isn't a folder", Cli.Run("changes", t.Site.Name, "--local", Path.Combine(t.Local, "missing")).Error);
        // A path that climbs out of the site's folder is refused on either side.
        Assert.Contains("isn't inside", Cli.Run("upload", t.Site.Name, "../outside.txt").Error);
        Assert.Contains("isn't inside", Cli.Run("download", t.Site.Name, "../outside.txt").Error);
        Assert.Equal(2, Cli.Run("undo", t.Site.Name, "last").Code);
    }

    [Fact]
    public void AutomationOff_ExitsThree()
    {
        var t = servers.NewSite(Protocol.Ftp, automation: false);
        var (code, _, error) = Cli.Run("upload", t.Site.Name, "--changed", "--yes");
        Assert.Equal(3, code);
        Assert.Contains("Automation is off", error);
    }

    [Fact]
    public void NoSavedPassword_ExitsFour()
    {
        // No password is saved for this site, so the command can't log in.
        var t = servers.NewSite(Protocol.Ftp, password: null);
        Assert.Equal(4, Cli.Run("changes", t.Site.Name).Code);
    }

    [Theory]
    [InlineData(Protocol.Sftp)]
    [InlineData(Protocol.FtpsExplicit)]
    public void UnapprovedIdentity_ExitsFourUntilApproved(Protocol protocol)
    {
        // No fingerprint is saved in TrustedServers for this site. TrustedServers reads its file
        // on each lookup, so the approval below counts on the very next run.
        var t = servers.NewSite(protocol, approve: false);
        var (code, _, error) = Cli.Run("changes", t.Site.Name);
        Assert.Equal(4, code);
        Assert.Contains("identity hasn't been approved", error);

        servers.Approve(t.Site);
        Assert.Equal(0, Cli.Run("changes", t.Site.Name).Code);
    }

    [Theory]
    [InlineData(Protocol.Ftp)]
    [InlineData(Protocol.Sftp)]
    public void SomeFilesFailed_ExitsFiveAndMovesTheRest(Protocol protocol)
    {
        var t = servers.NewSite(protocol);
        // A file here and a folder of the same name on the server make an upload that must fail.
        // --include-conflicts makes the run attempt it.
        Write(t.Local, "clash", "a file here, a folder there");
        Write(t.ServerDir, "clash/inside.txt", "x");
        Write(t.Local, "fine.txt", "fine");

        var (code, output, _) = Cli.Run("upload", t.Site.Name, "--changed", "--include-conflicts", "--yes");

        // The failed item is reported and the run goes on, so fine.txt still moves and its upload
        // is still written to history.
        Assert.Equal(5, code);
        Assert.Contains("FAILED    clash", output);
        Assert.Equal("fine", Read(t.ServerDir, "fine.txt"));
        Assert.Contains("Uploaded fine.txt", Cli.Run("history", t.Site.Name).Out);
    }

    /// <summary>
    /// Creates any missing subfolders first. When a time is given, the file is backdated to it.
    /// </summary>
    private static void Write(string folder, string relative, string text, DateTime? modifiedUtc = null)
    {
        string path = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        if (modifiedUtc is { } time) File.SetLastWriteTimeUtc(path, time);
    }

    private static string Read(string folder, string relative) => File.ReadAllText(Path.Combine(folder, relative));

    /// <summary>
    /// Reads one JSON array of strings, for comparing with the names a test expects.
    /// </summary>
    private static string[] Strings(JsonElement json, string name) =>
        json.GetProperty(name).EnumerateArray().Select(e => e.GetString()!).ToArray();
}
