/*
 * Checks, without any server, the rules the sync screen rests on: how a local and a remote file
 * are judged against each other and against the last sync record, how two listings are paired by
 * name, which paths exclude patterns hit, how line diffs are built and counted, and how app
 * settings are kept, capped and moved between machines. Each test builds its own inputs and sees
 * no shared state.
 */
using System.Text;
using ObserverFtp.Core;
using ObserverFtp.Core.Compare;
using ObserverFtp.Core.Files;

namespace ObserverFtp.Tests;

/// <summary>The rules the compare, the diff and the settings rest on.</summary>
public class RulesTests
{
    /// <summary>
    /// Fixed UTC base time, so each entry's time is given as minutes after it.
    /// </summary>
    private static readonly DateTime Noon = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// A null minutes value makes an entry with no known modified time, which is how a listing that
    /// lacks times is modelled.
    /// </summary>
    private static FileEntry Entry(string name, long size, double? minutes, bool folder = false) =>
        new(name, "/w/" + name, folder, size, minutes is { } m ? Noon.AddMinutes(m) : null, false);

    /// <summary>The scan says every local file has two CRLFs, so 12 bytes here is 10 with LF endings.</summary>
    private static CompareEngine Engine(SyncRecords records) => new(_ => new LineEndingInfo(true, 2, 0), records);

    /// <summary>
    /// Sizes follow the engine's scan, so 12 bytes here equals 10 remote. The 0.01 row is 0.6
    /// seconds apart, inside the allowance, so sizes 13 and 10 alone give Different.
    /// </summary>
    [Theory]
    // No record: size, then time beyond the two-second allowance, decide.
    [InlineData(false, 10, 0, 10, 0.0, PairState.Same)]
    [InlineData(false, 13, 5, 10, 0.0, PairState.ChangedHere)]
    [InlineData(false, 13, 0, 10, 5.0, PairState.ChangedThere)]
    [InlineData(false, 13, 0, 10, 0.01, PairState.Different)]
    [InlineData(false, 12, 0, 10, 5.0, PairState.SameExceptLineEndings)]
    // A record of 10 bytes at noon on both sides says which side moved since.
    [InlineData(true, 10, 0, 10, 0.0, PairState.Same)]
    [InlineData(true, 13, 5, 10, 0.0, PairState.ChangedHere)]
    [InlineData(true, 10, 0, 17, 5.0, PairState.ChangedThere)]
    [InlineData(true, 13, 5, 17, 5.0, PairState.ChangedBoth)]
    [InlineData(true, 13, 5, 13, 5.0, PairState.Same)]
    [InlineData(true, 10, 0, 10, null, PairState.Same)]
    public void Evaluate_DecidesWhichSideChanged(bool recorded, long localSize, double localMinutes, long remoteSize, double? remoteMinutes, PairState expected)
    {
        // A fresh record set per row, so rows never see each other's records.
        var records = new SyncRecords();
        // Only recorded rows log a sync of 10 bytes at noon on both sides; the last row then has
        // no remote time but equal sizes and still reads Same.
        if (recorded) records.Record("/w/f.txt", Entry("f.txt", 10, 0), Entry("f.txt", 10, 0));
        var pair = new FilePair("f.txt", Entry("f.txt", localSize, localMinutes), Entry("f.txt", remoteSize, remoteMinutes), "/w/f.txt");

        Assert.Equal(expected, Engine(records).Evaluate(pair).State);
    }

    [Fact]
    public void Compare_PairsNamesAndSortsOutOneSidedItems()
    {
        // Names differ in case (Index.php, index.php), a name is a file here but a folder there
        // (clash), and same.txt is 10 minutes newer locally at the same size.
        var local = new[] { Entry("Index.php", 5, 0), Entry("here.txt", 1, 0), Entry("dir", 0, 0, true), Entry("clash", 3, 0), Entry("same.txt", 4, 10) };
        var remote = new[] { Entry("index.php", 5, 0), Entry("there.txt", 1, 0), Entry("dir", 0, 0, true), Entry("clash", 0, 0, true), Entry("same.txt", 4, 0) };

        // Keying by Name shows that a case-only match yields one pair under the local name.
        var pairs = Engine(new SyncRecords()).Compare(local, remote, "/w").ToDictionary(p => p.Name);

        Assert.Equal(PairState.Same, pairs["Index.php"].State);
        // A matched pair takes the server's spelling for its remote path.
        Assert.Equal("/w/index.php", pairs["Index.php"].RemotePath);
        Assert.Equal(PairState.OnlyHere, pairs["here.txt"].State);
        // A local-only file still gets a remote path under the given folder, ready for upload.
        Assert.Equal("/w/here.txt", pairs["here.txt"].RemotePath);
        Assert.Equal(PairState.OnlyThere, pairs["there.txt"].State);
        Assert.Equal(PairState.Folder, pairs["dir"].State);
        Assert.Equal(PairState.Different, pairs["clash"].State);
        // Same size but newer here: flagged for a byte check that can catch a same-size edit.
        Assert.True(pairs["same.txt"].CheckContent);
        Assert.False(pairs["Index.php"].CheckContent);
    }

    /// <summary>
    /// Rows expect a bare name to match at any depth, a pattern with a slash to match from the top
    /// only, case to be ignored, * to stop at a slash, ? to stand for one character, and
    /// backslashes around a name to be ignored.
    /// </summary>
    [Theory]
    [InlineData("node_modules", "app/node_modules", true)]
    [InlineData(".env.*", ".env.local", true)]
    [InlineData(".env.*", ".envrc", false)]
    [InlineData("bootstrap/cache", "bootstrap/cache", true)]
    [InlineData("bootstrap/cache", "app/bootstrap/cache", false)]
    [InlineData("\\vendor\\", "vendor", true)]
    [InlineData("*.LOG", "logs/today.log", true)]
    [InlineData("a/*.txt", "a/b/c.txt", false)]
    [InlineData("?.txt", "ab.txt", false)]
    public void ExcludeRules_MatchNamesAnywhereAndPathsFromTheTop(string pattern, string relativePath, bool excluded)
    {
        var rules = new ExcludeRules([pattern]);
        // The name passed is the part after the last slash, or the whole path when it has none.
        Assert.Equal(excluded, rules.Excludes(relativePath, relativePath[(relativePath.LastIndexOf('/') + 1)..]));
    }

    [Fact]
    public void ExcludeRules_SuggestLaravelFoldersAndParseLists()
    {
        // vendor is suggested only once the folder holds a file named artisan.
        string root = Directory.CreateTempSubdirectory().FullName;
        Assert.DoesNotContain("vendor", ExcludeRules.Suggested(root));
        File.WriteAllText(Path.Combine(root, "artisan"), "");
        Assert.Contains("vendor", ExcludeRules.Suggested(root));
        // Parse splits on commas and line breaks, trims, drops blanks and drops "A" as a repeat of
        // "a" that differs only in case.
        Assert.Equal(["a", "b", "c"], ExcludeRules.Parse("a, b\r\nA\n\n c"));
    }

    [Fact]
    public void LineDiff_MarksRemovedAndAddedLinesWithTheirNumbers()
    {
        // Old lines carry the left number and new lines the right; the side that lacks a line gets
        // null.
        var diff = LineDiff.Compare(["head", "old", "tail"], ["new first", "head", "new", "tail"]);

        Assert.Equal(
            [
                new DiffLine(DiffKind.Added, null, 1, "new first"),
                new DiffLine(DiffKind.Same, 1, 2, "head"),
                new DiffLine(DiffKind.Removed, 2, null, "old"),
                new DiffLine(DiffKind.Added, null, 3, "new"),
                new DiffLine(DiffKind.Same, 3, 4, "tail"),
            ], diff);
        // Three changes: the two added lines and the one removed, with unchanged lines not
        // counted.
        Assert.Equal(3, LineDiff.CountChanges(diff));
        Assert.Equal(0, LineDiff.CountChanges(LineDiff.Compare(["a"], ["a"])));
    }

    [Fact]
    public void LineDiff_SplitLinesIgnoresEndingsBomAndTheLastNewline()
    {
        // The BOM is dropped, CRLF and LF both end a line, and the final newline adds no line, but
        // the blank line before it stays as "".
        Assert.Equal(["a", "b", ""], LineDiff.SplitLines(Encoding.UTF8.GetBytes("\uFEFFa\r\nb\n\n")));
        // The byte 0xE9 is not valid UTF-8 yet is still read, as é.
        Assert.Equal(["caf\u00e9"], LineDiff.SplitLines([0x63, 0x61, 0x66, 0xE9]));
    }

    [Fact]
    public void AppSettings_RemembersRecentFoldersAndMovesSettings()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        var paths = new AppPaths(dir, dir);
        var site = Guid.NewGuid();
        var settings = AppSettings.Load(paths);
        // Remembering saves at once, since a fresh Load below sees the list.
        for (int i = 0; i < 45; i++) settings.RememberFolder(site, "/f" + i);
        settings.RememberFolder(site, "/f30");

        var recent = AppSettings.Load(paths).RecentFolders[site];
        // 46 calls give 40 entries: the list is capped and the oldest fall off.
        Assert.Equal(40, recent.Count);
        // Remembering /f30 again moves it to the front ahead of /f44, the newest of the loop.
        Assert.Equal(["/f30", "/f44", "/f43"], recent.Take(3));
        Assert.Single(recent, "/f30");

        settings.Theme = ThemeChoice.Light;
        settings.SortDescending = false;
        var moved = new AppSettings();
        moved.ApplyMoveSettings(settings.ToMoveSettings());
        Assert.Equal((ThemeChoice.Light, false), (moved.Theme, moved.SortDescending));
        // The unknown theme "Neon" is ignored and Light kept, while the valid sort value in the
        // same map is still applied.
        moved.ApplyMoveSettings(new Dictionary<string, string> { ["theme"] = "Neon", ["sort"] = "Name" });
        Assert.Equal((ThemeChoice.Light, SortColumn.Name), (moved.Theme, moved.Sort));

        // A broken settings file loads as defaults rather than failing.
        File.WriteAllText(Path.Combine(dir, "settings.json"), "{ not json");
        Assert.Equal(DateShown.Modified, AppSettings.Load(paths).DateShown);
    }
}
