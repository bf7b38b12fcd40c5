/*
 * Parses the command line, runs one subcommand against the sites, passwords and trusted-server
 * list shared with the desktop app, and returns a numeric exit code. Commands that touch a server
 * follow the same order: Open loads the store, FindSite resolves the name, RequireAutomation gates
 * the site, Folders picks the folder pair, ConnectAsync opens a session, and CompareAsync builds
 * the tree that both changes and transfer planning read. Transfers and undo only print a preview
 * unless --yes is given. Errors meant for the user are thrown as CliError carrying their exit code
 * and caught once in Main. Any other exception is described through Friendly and reported as
 * Failed.
 */
using System.Reflection;
using ObserverFtp.Core;
using ObserverFtp.Core.Compare;
using ObserverFtp.Core.Files;
using ObserverFtp.Core.Sites;
using ObserverFtp.Core.Transfers;

namespace ObserverFtp.Cli;

/// <summary>
/// The command-line face of Observer FTP. It talks to the same site library, the
/// same stored passwords and the same transfer code the app uses, so the two can
/// never disagree about what a site does: the folders linked inside the app are
/// the pair this command compares and transfers, and the encrypting protocols
/// are the ones it connects with.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Exit codes returned from Main, where 0 means success. BadUsage covers unknown commands and
    /// bad arguments, NotAllowed a site with automation off, and NeedsApp a missing password or
    /// unapproved server that must be sorted out in the app. SomeFailed means at least one file in
    /// a transfer failed.
    /// </summary>
    private const int Failed = 1;
    private const int BadUsage = 2;
    private const int NotAllowed = 3;
    private const int NeedsApp = 4;
    private const int SomeFailed = 5;

    private static async Task<int> Main(string[] argv)
    {
        // Set before anything is written, so file and site names outside ASCII print as they are.
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        try
        {
            var args = new Args(argv);
            // No command at all (null) shows help rather than an error. An unknown command throws
            // inside the try, so the CliError handler below reports it with BadUsage.
            return args.Command switch
            {
                "sites" => SitesCommand(args),
                "changes" => await ChangesAsync(args),
                "upload" => await TransferAsync(args, TransferDirection.Upload),
                "download" => await TransferAsync(args, TransferDirection.Download),
                "history" => HistoryCommand(args),
                "undo" => await UndoAsync(args),
                "version" or "--version" => Version(),
                null or "help" or "--help" or "-h" or "/?" => Help(),
                _ => throw new CliError($"There's no \"{args.Command}\" command. Run observer-ftp help to see them.", BadUsage),
            };
        }
        catch (CliError error)
        {
            // CliError messages are already worded for the user, so they go to standard error
            // unchanged, with the code chosen where they were thrown.
            Console.Error.WriteLine(error.Message);
            return error.Code;
        }
        catch (Exception error)
        {
            // Any other exception, from argument parsing or the core library, becomes a readable
            // description and the generic Failed code.
            Console.Error.WriteLine(Friendly.Describe(error));
            return Failed;
        }
    }

    private static int Help()
    {
        // The closing quotes of this raw string sit at the left margin, so no indentation is
        // removed and the text prints exactly as laid out.
        Console.WriteLine("""
observer-ftp: compare and transfer using the sites saved in Observer FTP.

  observer-ftp sites                         List saved sites and whether automation is on.
  observer-ftp changes <site>                Compare the site's linked folders, subfolders included.
  observer-ftp upload <site> --changed       Upload files changed or new on this PC.
  observer-ftp upload <site> <path>...       Upload particular files or folders (paths below the local folder).
  observer-ftp download <site> --changed     Download files changed or new on the server.
  observer-ftp download <site> <path>...     Download particular files or folders (paths below the server folder).
  observer-ftp history <site>                List recent uploads and downloads.
  observer-ftp undo <site> last|<number>     Put back what an upload or download replaced.

Nothing is uploaded, downloaded or undone without --yes. Without it you get a preview.

Options
  --yes                     Carry out the transfer or undo.
  --json                    Machine-readable output (sites, changes, history).
  --local <folder>          Use this folder on this PC instead of the site's linked one.
  --remote <folder>         Use this server folder instead of the site's linked one.
  --exclude <name>          Leave out files or folders with this name. Repeat as needed.
  --no-default-excludes     Ignore the site's leave-out list (.env, .git, node_modules and so on).
  --include-conflicts       With --changed, also transfer files changed on both sides.
  --all                     List every file, not just the first few of each group.

A site can only be used here after you turn on Allow automation for it in Observer FTP
(Edit this site). Each transfer appears in the app's History and can be undone there too.
""");
        return 0;
    }

    private static int Version()
    {
        // The informational version can carry build metadata after a plus sign, so a value such as
        // 2.1.0+build prints as 2.1.0. Without the attribute it prints 0.
        var version = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? "0";
        Console.WriteLine($"observer-ftp {version.Split('+')[0]}");
        return 0;
    }

    // -- sites ------------------------------------------------------------------

    private static int SitesCommand(Args args)
    {
        // Listing needs only the store, so the trust list and paths are discarded.
        var (store, _, _) = Open();
        // Only Files sites are listed. Sites with no group sort first because they are compared as
        // an empty string, then by name, both ignoring case.
        var sites = store.Sites
            .Where(s => s.Kind == SiteKind.Files)
            .OrderBy(s => s.Group ?? "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (args.Has("--json"))
        {
            // JSON is written even when there are no sites, as an empty array, so scripts always
            // get the same shape.
            Json(sites.Select(s => new
            {
                id = s.Id,
                name = s.Name,
                group = s.Group,
                protocol = Label(s.Protocol),
                host = s.Host,
                localFolder = s.LocalFolder,
                remoteFolder = s.RemoteFolder,
                linkFolders = s.LinkFolders,
                allowAutomation = s.AllowAutomation,
            }));
            return 0;
        }

        if (sites.Count == 0)
        {
            Console.WriteLine("No saved sites yet. Add them in Observer FTP.");
            return 0;
        }

        // Max would throw on an empty list, but the count check above returns first. The column is
        // as wide as the longest name, capped at 40. PadRight never truncates, so a longer name
        // pushes the rest of its row to the right.
        var width = Math.Min(40, sites.Max(s => s.Name.Length));
        foreach (var site in sites)
        {
            var pair = site.LocalFolder.Length > 0 && site.RemoteFolder.Length > 0
                ? $"{site.LocalFolder} <-> {site.RemoteFolder}"
                : "no folder pair yet";
            // The trailing space in "automation on " matches the length of "automation off", so
            // the folder pair column lines up.
            Console.WriteLine($"  {site.Name.PadRight(width)}  {Label(site.Protocol),-5} {(site.AllowAutomation ? "automation on " : "automation off")}  {pair}");
        }

        var on = sites.Count(s => s.AllowAutomation);
        Console.WriteLine();
        Console.WriteLine(on == 0
            ? "Automation is off for every site. Turn it on per site in Observer FTP (Edit this site)."
            : $"Automation is on for {Plural(on, "site", "sites")}.");
        return 0;
    }

    // -- changes ----------------------------------------------------------------

    private static async Task<int> ChangesAsync(Args args)
    {
        // The site is resolved and gated before connecting, so a wrong name or automation being
        // off fails without any network traffic.
        var (store, trust, paths) = Open();
        var site = FindSite(store, args.Positional(0, "Which site? For example: observer-ftp changes \"My site\""));
        RequireAutomation(site);
        var (local, remote) = Folders(site, args);

        // await using disposes the session when the method leaves, including when the comparison
        // throws.
        await using var session = await ConnectAsync(site, store, trust);
        // Sync records are kept per site id and are handed to the comparison engine.
        var records = new SyncRecords(paths, site.Id);
        var tree = await CompareAsync(session, site, local, remote, records, args);
        var groups = Group(tree);

        if (args.Has("--json"))
        {
            // JSON always carries the full lists; --all only affects the text output.
            Json(new
            {
                site = site.Name,
                localFolder = local,
                remoteFolder = remote,
                filesCompared = tree.Items.Count,
                foldersCompared = tree.FoldersCompared,
                changedHere = groups.ChangedHere,
                newHere = groups.NewHere,
                changedThere = groups.ChangedThere,
                onlyThere = groups.OnlyThere,
                conflicts = groups.Conflicts,
                lineEndingsOnly = groups.LineEndingsOnly,
                serverOnlyFolders = tree.ServerOnlyFolders,
                skipped = tree.Skipped,
            });
            return 0;
        }

        Console.WriteLine($"{site.Name}: this PC {local} <-> server {remote}");
        Console.WriteLine($"Compared {Plural(tree.Items.Count, "file", "files")} in {Plural(tree.FoldersCompared, "folder", "folders")}.");

        // Every List call must run to print its group, which is why the results are combined with
        // |= rather than a short-circuiting ||.
        var any = false;
        var all = args.Has("--all");
        // Each group prints only if it has something: an empty heading would be
        // no help at all, and a long quiet list hides what matters.
        any |= List("Changed on this PC", groups.ChangedHere, all);
        any |= List("New on this PC", groups.NewHere, all);
        any |= List("Changed on the server", groups.ChangedThere, all);
        any |= List("Only on the server", groups.OnlyThere, all);
        any |= List("Changed on both sides (upload and download leave these alone unless you add --include-conflicts)",
            groups.Conflicts, all);
        if (!any)
        {
            Console.WriteLine();
            Console.WriteLine("Both sides match.");
        }

        Console.WriteLine();
        // These files are only counted; they are not listed and are not treated as changes.
        if (groups.LineEndingsOnly > 0)
        {
            Console.WriteLine($"{Plural(groups.LineEndingsOnly, "file differs", "files differ")} only in line endings (same contents).");
        }
        if (tree.ServerOnlyFolders.Count > 0)
        {
            // Without --all, at most six names are shown and the rest are summed up as "and N
            // more".
            Console.WriteLine("Only on the server, not opened: " + Few(tree.ServerOnlyFolders, all ? int.MaxValue : 6));
        }
        if (tree.Skipped.Count > 0)
        {
            Console.WriteLine("Skipped: " + Few(tree.Skipped, all ? int.MaxValue : 6));
        }

        // Only local-side changes are counted here, because upload --changed leaves conflicts
        // alone by default.
        var pending = groups.ChangedHere.Count + groups.NewHere.Count;
        if (pending > 0)
        {
            Console.WriteLine($"Next: observer-ftp upload {Quote(site.Name)} --changed   (previews the {Plural(pending, "file", "files")} first)");
        }
        return 0;
    }

    /// <summary>
    /// Sorts each comparison item into one list by its pair state, with paths ordered ignoring
    /// case. Different and ChangedBoth share the conflicts list, matching how TransferAsync treats
    /// both as changed on both sides. SameExceptLineEndings items are only counted, and any other
    /// state belongs to no group.
    /// </summary>
    private static Groups Group(TreeResult tree)
    {
        // The params array lets one call gather several states into a single list.
        List<string> Of(params PairState[] states) =>
            tree.Items.Where(i => states.Contains(i.Pair.State)).Select(i => i.RelativePath)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();

        return new Groups(
            Of(PairState.ChangedHere),
            Of(PairState.OnlyHere),
            Of(PairState.ChangedThere),
            Of(PairState.OnlyThere),
            Of(PairState.Different, PairState.ChangedBoth),
            LineEndingsOnly: tree.Items.Count(i => i.Pair.State == PairState.SameExceptLineEndings));
    }

    /// <summary>Prints a titled list, or says nothing if there's nothing to list.</summary>
    private static bool List(string title, List<string> paths, bool all)
    {
        // Returning false tells ChangesAsync that nothing was printed, so it can fall back to
        // "Both sides match."
        if (paths.Count == 0)
        {
            return false;
        }
        const int limit = 12;
        Console.WriteLine();
        Console.WriteLine($"{title} ({paths.Count})");
        // Without --all, at most 12 paths print. With 20 paths the last line reads "and 8 more".
        var shown = all ? paths.Count : limit;
        foreach (var path in paths.Take(shown))
        {
            Console.WriteLine($"  {path}");
        }
        if (paths.Count > shown)
        {
            Console.WriteLine($"  and {paths.Count - shown} more (add --all to list them)");
        }
        return true;
    }

    /// <summary>
    /// With a limit of 6 and 9 items, this gives the first six joined by commas plus " and 3 more".
    /// Passing int.MaxValue turns the cut off.
    /// </summary>
    private static string Few(List<string> items, int limit) =>
        items.Count <= limit ? string.Join(", ", items) : $"{string.Join(", ", items.Take(limit))} and {items.Count - limit} more";

    // -- transfers --------------------------------------------------------------

    private static async Task<int> TransferAsync(Args args, TransferDirection direction)
    {
        var (store, trust, paths) = Open();
        var verb = direction == TransferDirection.Upload ? "upload" : "download";
        var site = FindSite(store, args.Positional(0, $"Which site? For example: observer-ftp {verb} \"My site\" --changed"));
        RequireAutomation(site);
        var (local, remote) = Folders(site, args);

        // Every positional after the site name is a path to transfer.
        var targets = args.PositionalFrom(1);
        // --changed and explicit paths can be combined; both feed the same plan, so a file can
        // appear once from each.
        if (!args.Has("--changed") && targets.Count == 0)
        {
            throw new CliError($"Say what to {verb}: --changed, or one or more paths.", BadUsage);
        }

        await using var session = await ConnectAsync(site, store, trust);
        var records = new SyncRecords(paths, site.Id);
        var history = new ObserverFtp.Core.Transfers.History(paths, site.Id);
        // The runner is given the history, which is where a run's entry comes from for the summary
        // and for undo.
        var runner = new TransferRunner(session, site.Id, paths, records, history);

        // The plan, each item paired with where it stands relative to the folder
        // being transferred, which is what the output refers to.
        var plan = new List<(TransferItem Item, string Relative, string Because)>();
        var skippedConflicts = new List<string>();

        // --changed builds the plan from a fresh comparison, using the same pair and excludes as
        // the changes command.
        if (args.Has("--changed"))
        {
            var tree = await CompareAsync(session, site, local, remote, records, args);
            foreach (var compared in tree.Items)
            {
                var pair = compared.Pair;
                // Different counts as changed on both sides: it is skipped unless
                // --include-conflicts is given, and then it goes in whichever direction was asked.
                var bothChanged = pair.State is PairState.ChangedBoth or PairState.Different;
                // The skipped paths are reported later, even with --yes, so the user knows what
                // was left out.
                if (bothChanged && !args.Has("--include-conflicts"))
                {
                    skippedConflicts.Add(compared.RelativePath);
                    continue;
                }
                // An upload needs a local side. A conflict whose file exists only on the server is
                // not planned for upload.
                if (direction == TransferDirection.Upload && pair.Local is not null
                    && (bothChanged || pair.State is PairState.ChangedHere or PairState.OnlyHere))
                {
                    // The reason shown in the preview is "new" for a local-only file, "changed on
                    // both sides" for a conflict, and "changed" otherwise.
                    plan.Add((new TransferItem(direction, pair.Local.Path, pair.RemotePath, pair.Local.Size),
                        compared.RelativePath, pair.State == PairState.OnlyHere ? "new" : bothChanged ? "changed on both sides" : "changed"));
                }
                else if (direction == TransferDirection.Download && pair.Remote is not null
                    && (bothChanged || pair.State is PairState.ChangedThere or PairState.OnlyThere))
                {
                    // A server-only file has no local path yet, so one is built under the local
                    // folder. The slashes are turned into this computer's separators.
                    plan.Add((new TransferItem(direction,
                        pair.Local?.Path ?? Path.Combine(local, compared.RelativePath.Replace('/', Path.DirectorySeparatorChar)),
                        pair.Remote.Path, pair.Remote.Size),
                        compared.RelativePath, pair.State == PairState.OnlyThere ? "new" : bothChanged ? "changed on both sides" : "changed"));
                }
            }
        }

        foreach (var target in targets)
        {
            if (direction == TransferDirection.Upload)
            {
                // A relative target is taken from the local folder, not the current directory.
                // GetFullPath resolves ".." so a path that climbs out is caught by the check
                // below.
                var chosen = Path.GetFullPath(Path.IsPathRooted(target) ? target : Path.Combine(local, target));
                // A null result from RelativeSegments is treated as the path lying outside the
                // local folder.
                var within = LocalFolder.RelativeSegments(local, chosen)
                    ?? throw new CliError($"{target} isn't inside {local}.", BadUsage);
                // The segments below the local folder are folded onto the server folder with
                // RemotePath.Combine, one at a time.
                var removePath = within.Aggregate(remote, RemotePath.Combine);
                if (Directory.Exists(chosen))
                {
                    // A folder expands to one item per file. Each label joins the folder's
                    // segments with the file's path inside it, using forward slashes so labels
                    // look the same on every system.
                    foreach (var item in TransferRunner.ExpandLocalFolder(chosen, removePath))
                    {
                        plan.Add((item, string.Join('/', within.Append(
                            Path.GetRelativePath(chosen, item.LocalPath).Replace('\\', '/'))), "chosen"));
                    }
                }
                else if (File.Exists(chosen))
                {
                    // The size is read now so the preview total includes the file.
                    plan.Add((new TransferItem(direction, chosen, removePath, new FileInfo(chosen).Length), string.Join('/', within), "chosen"));
                }
                else
                {
                    throw new CliError($"{chosen} doesn't exist.", BadUsage);
                }
            }
            else
            {
                // A target starting with / is an absolute server path; anything else lies below
                // the server folder.
                var remotePath = RemotePath.Normalise(target.StartsWith('/') ? target : RemotePath.Combine(remote, target));
                var rel = RemotePath.RelativeSegments(remote, remotePath)
                    ?? throw new CliError($"{target} isn't inside {remote}.", BadUsage);
                // The local destination mirrors the server segments below the local folder,
                // whether or not that path exists yet.
                var localTarget = rel.Aggregate(local, Path.Combine);
                // A server folder is checked first. A file is accepted only when stat reports it
                // isn't a directory; anything else, including a missing path, is a usage error.
                if (await session.FolderExistsAsync(remotePath))
                {
                    foreach (var item in await runner.ExpandRemoteFolderAsync(remotePath, localTarget))
                    {
                        // A file outside the server folder is labelled with its full server path.
                        plan.Add((item, RemotePath.RelativeSegments(remote, item.RemotePath) is { } r ? string.Join('/', r) : item.RemotePath, "chosen"));
                    }
                }
                else if (await session.StatAsync(remotePath) is { IsDirectory: false } entry)
                {
                    plan.Add((new TransferItem(direction, localTarget, remotePath, entry.Size), string.Join('/', rel), "chosen"));
                }
                else
                {
                    throw new CliError($"{remotePath} isn't on the server.", BadUsage);
                }
            }
        }

        if (skippedConflicts.Count > 0)
        {
            Console.WriteLine("Left alone, changed on both sides: " + Few(skippedConflicts, 8)
                              + ". Check them in the app, or add --include-conflicts.");
        }
        // Finishing here happens after the conflict note is printed, so a run where every item was
        // a conflict still explains why nothing moved.
        if (plan.Count == 0)
        {
            Console.WriteLine(direction == TransferDirection.Upload
                ? "Nothing to upload. The server already has everything changed here."
                : "Nothing to download.");
            return 0;
        }

        // The total is the sum of the planned sizes, shown in the preview through Format.
        var total = plan.Sum(p => p.Item.Size);
        if (!args.Has("--yes"))
        {
            Console.WriteLine($"Would {verb} {Plural(plan.Count, "file", "files")} ({Format(total)}) {(direction == TransferDirection.Upload ? "to" : "from")} {site.Name}:");
            // Without --all, the preview lists at most 40 items, and the next check reports the
            // remainder.
            foreach (var (item, relative, because) in plan.Take(args.Has("--all") ? int.MaxValue : 40))
            {
                Console.WriteLine($"  {relative}   ({because})");
            }
            if (!args.Has("--all") && plan.Count > 40)
            {
                Console.WriteLine($"  and {plan.Count - 40} more (add --all to list them)");
            }
            Console.WriteLine();
            // Adding "ed" to the verb gives uploaded or downloaded.
            Console.WriteLine($"Nothing has been {verb}ed. Run the same command with --yes to {verb} {(plan.Count == 1 ? "it" : "them")}.");
            return 0;
        }

        var items = plan.Select(p => p.Item).ToList();
        // Only finished updates print. u.Index points into plan, which lines up with items because
        // items was built from plan in the same order.
        var progress = new Immediate<TransferUpdate>(u =>
        {
            if (!u.Done)
            {
                return;
            }
            var name = plan[u.Index].Relative;
            Console.WriteLine(u.Error is null ? $"  {verb}ed  {name}" : $"  FAILED    {name}: {Friendly.Describe(u.Error, site.Host)}");
        });
        var result = await runner.RunAsync(items, progress);

        // The count comes from the recorded entry's files, which is what undo will put back.
        var moved = result.Entry.Files.Count;
        Console.WriteLine();
        Console.WriteLine($"{(direction == TransferDirection.Upload ? "Uploaded" : "Downloaded")} {Plural(moved, "file", "files")}. {result.Entry.DescribeKept()}.");
        if (moved > 0)
        {
            Console.WriteLine($"Undo with: observer-ftp undo {Quote(site.Name)} last --yes");
        }
        // SomeFailed is returned even though the other files were transferred and recorded.
        if (result.Failures.Count > 0)
        {
            Console.WriteLine($"{Plural(result.Failures.Count, "file", "files")} failed; see above.");
            return SomeFailed;
        }
        return 0;
    }

    // -- history and undo -------------------------------------------------------

    private static int HistoryCommand(Args args)
    {
        var (store, _, paths) = Open();
        var site = FindSite(store, args.Positional(0, "Which site? For example: observer-ftp history \"My site\""));
        // History only reads the stored entries. It needs no automation check and no connection.
        var history = new ObserverFtp.Core.Transfers.History(paths, site.Id);
        var entries = history.Entries;

        if (args.Has("--json"))
        {
            // The number is the position plus one, the same number undo accepts.
            Json(entries.Select((e, i) => new
            {
                number = i + 1,
                id = e.Id,
                whenUtc = e.WhenUtc,
                direction = e.Direction.ToString().ToLowerInvariant(),
                description = e.Describe(),
                kept = e.DescribeKept(),
                undone = e.Undone,
                files = e.Files.Select(f => f.RemotePath),
            }));
            return 0;
        }

        if (entries.Count == 0)
        {
            Console.WriteLine($"Nothing uploaded or downloaded for {site.Name} yet.");
            return 0;
        }
        // Without --all, only the first 20 entries are listed.
        foreach (var (entry, index) in entries.Take(args.Has("--all") ? int.MaxValue : 20).Select((e, i) => (e, i)))
        {
            // Times are stored in UTC and shown in local time as day/month/year.
            Console.WriteLine($"  {index + 1,3}  {entry.WhenUtc.ToLocalTime():dd/MM/yyyy HH:mm}  {entry.Describe()}   {entry.DescribeKept()}{(entry.Undone ? "   (undone)" : "")}");
        }
        return 0;
    }

    private static async Task<int> UndoAsync(Args args)
    {
        var (store, trust, paths) = Open();
        var site = FindSite(store, args.Positional(0, "Which site? For example: observer-ftp undo \"My site\" last"));
        RequireAutomation(site);

        var which = args.Positional(1, "Which one? Use last, or a number from observer-ftp history.");
        var history = new ObserverFtp.Core.Transfers.History(paths, site.Id);
        var entries = history.Entries;
        int index;
        // "last" is position 0, so undo treats the first stored entry as the most recent transfer.
        if (which.Equals("last", StringComparison.OrdinalIgnoreCase))
        {
            index = 0;
        }
        else if (int.TryParse(which, out var n) && n >= 1)
        {
            index = n - 1;
        }
        else
        {
            throw new CliError("Use last, or a number from observer-ftp history.", BadUsage);
        }
        // Any number past the end of the history is an error, and the message echoes the user's
        // text.
        if (index >= entries.Count)
        {
            throw new CliError($"There's no entry {which} in {site.Name}'s history.", BadUsage);
        }

        var entry = entries[index];
        if (entry.Undone)
        {
            throw new CliError($"\"{entry.Describe()}\" has already been undone.", BadUsage);
        }

        // The side named is the one the original transfer wrote to, which is the side undo
        // changes.
        var replaced = entry.Direction == TransferDirection.Upload ? "the server" : "this PC";
        // A file with no backup path is counted as added by the transfer, so undo removes it
        // instead of restoring it.
        var removed = entry.Files.Count(f => f.BackupPath == null);
        // With 3 files, one of them without a backup, this reads "puts back 2 files on the server
        // and removes 1 file it added".
        var effect = $"puts back {Plural(entry.Files.Count - removed, "file", "files")} on {replaced}" +
                     (removed > 0 ? $" and removes {Plural(removed, "file", "files")} it added" : "");

        // The preview runs before any connection is opened, so it works offline.
        if (!args.Has("--yes"))
        {
            Console.WriteLine($"Would undo \"{entry.Describe()}\" from {entry.WhenUtc.ToLocalTime():dd/MM/yyyy HH:mm}. That {effect}.");
            Console.WriteLine("Run the same command with --yes to undo it.");
            return 0;
        }

        await using var session = await ConnectAsync(site, store, trust);
        var records = new SyncRecords(paths, site.Id);
        var runner = new TransferRunner(session, site.Id, paths, records, history);

        await runner.UndoAsync(entry);
        // The Replace calls switch the effect to past tense, so "puts back 2 files" becomes "put
        // back 2 files".
        Console.WriteLine($"Undone. Observer FTP {effect.Replace("puts", "put").Replace("removes", "removed")}.");
        return 0;
    }

    // -- shared setup -----------------------------------------------------------

    private static (SiteStore Store, TrustedServers Trust, AppPaths Paths) Open()
    {
        // Every command reads from the same default app paths, so it sees the data the desktop app
        // saved.
        var paths = AppPaths.Default();
        return (new SiteStore(paths, WindowsCredentialStore.ForThisRun()), new TrustedServers(paths), paths);
    }

    /// <summary>
    /// Finds the site by its exact name, then by id, then by any name or host
    /// containing the text, and names the matches if there are several. No
    /// match at all means nothing is transferred; a silent wrong choice would
    /// be worse.
    /// </summary>
    private static Site FindSite(SiteStore store, string query)
    {
        var sites = store.Sites;
        // An exact match ignoring case wins only when it is unique. Two sites with the same name
        // fall through to the id check and then the substring search, which reports both.
        var exact = sites.Where(s => s.Name.Equals(query, StringComparison.OrdinalIgnoreCase)).ToList();
        if (exact.Count == 1)
        {
            return exact[0];
        }
        // An id match is tried only after the name, so a site literally named like a Guid is still
        // found by name.
        if (Guid.TryParse(query, out var id) && store.Find(id) is { } byId)
        {
            return byId;
        }

        // The substring search covers host names too, so part of a server address can pick a site.
        var matches = sites.Where(s => s.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                                       || s.Host.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 1)
        {
            return matches[0];
        }
        if (matches.Count == 0)
        {
            throw new CliError($"No saved site matches \"{query}\". Run observer-ftp sites to see them.", BadUsage);
        }
        throw new CliError($"\"{query}\" matches {matches.Count} sites: {string.Join(", ", matches.Select(s => Quote(s.Name)))}. Use the full name.", BadUsage);
    }

    private static void RequireAutomation(Site site)
    {
        // SSH sites are rejected as bad usage before the automation flag is even looked at.
        if (site.Kind == SiteKind.Ssh)
        {
            throw new CliError($"{site.Name} is an SSH server. observer-ftp works with file sites.", BadUsage);
        }
        if (!site.AllowAutomation)
        {
            throw new CliError(
                $"Automation is off for {site.Name}. To allow it, open Observer FTP, choose Edit this site and turn on Allow automation.",
                NotAllowed);
        }
    }

    /// <summary>
    /// The pair to use: the site's linked folders unless the command names its
    /// own for this run, which leaves the link alone.
    /// </summary>
    private static (string Local, string Remote) Folders(Site site, Args args)
    {
        // --local and --remote apply only to this run; the site's stored folders are not changed.
        var local = args.Value("--local") ?? site.LocalFolder;
        var remote = args.Value("--remote") ?? site.RemoteFolder;
        if (local.Length == 0 || remote.Length == 0)
        {
            throw new CliError($"{site.Name} has no linked folders yet. In Observer FTP, open the matching folder on each side and press Link folders, or pass --local and --remote.", BadUsage);
        }
        // A relative --local is resolved against the current directory before the existence check.
        local = Path.GetFullPath(local);
        if (!Directory.Exists(local))
        {
            throw new CliError($"{local} isn't a folder on this PC.", BadUsage);
        }
        // The server folder is normalised so later RelativeSegments checks compare like with like.
        return (local, RemotePath.Normalise(remote));
    }

    private static async Task<IRemoteSession> ConnectAsync(Site site, SiteStore store, TrustedServers trust)
    {
        // A key file is treated as enough to connect; otherwise an empty or missing saved password
        // stops the run with NeedsApp before any connection attempt.
        if (site.KeyFile is null && string.IsNullOrEmpty(store.GetPassword(site.Id)))
        {
            throw new CliError($"There's no saved password for {site.Name}. Connect once in Observer FTP to save it.", NeedsApp);
        }
        var session = Sessions.Open(site, store, trust);
        try
        {
            await session.ConnectAsync();
            return session;
        }
        catch (UntrustedServerException)
        {
            // The session is never returned on failure, so it is disposed here before the CliError
            // replaces the exception.
            await session.DisposeAsync();
            throw new CliError($"{site.Host}'s identity hasn't been approved, or it has changed. Connect once in Observer FTP to check and approve it.", NeedsApp);
        }
        catch (Exception error)
        {
            await session.DisposeAsync();
            // Other connection failures are described with the host and port and reported as
            // Failed.
            throw new CliError(Friendly.Describe(error, site.Host, site.EffectivePort), Failed);
        }
    }

    /// <summary>
    /// Compares the pair with the site's leave-out rules applied, plus any
    /// names given with --exclude.
    /// </summary>
    private static async Task<TreeResult> CompareAsync(
        IRemoteSession session, Site site, string local, string remote, SyncRecords records, Args args)
    {
        // The comparison checks local files to tell a line-ending difference
        // apart from a real one.
        var scan = new LineEndingCache();
        // The engine gets a lookup by path, size and modified time, which it uses to tell
        // line-ending differences from real ones.
        var engine = new CompareEngine(entry => scan.Get(entry.Path, entry.Size, entry.ModifiedUtc), records);
        // --no-default-excludes drops only the site's list; names given with --exclude still
        // apply.
        var excludes = (args.Has("--no-default-excludes") ? Array.Empty<string>() : ExcludeRules.ForSite(site))
            .Concat(args.Values("--exclude"))
            .ToList();
        // Progress goes to standard error, so --json output on standard output stays parseable.
        Console.Error.WriteLine($"Comparing {site.Name}…");
        return await TreeCompare.CompareAsync(session, local, remote, engine, excludes);
    }

    // -- small helpers ----------------------------------------------------------

    private static string Label(Protocol protocol) => protocol switch
    {
        Protocol.FtpsExplicit or Protocol.FtpsImplicit => "FTPS",
        Protocol.Sftp => "SFTP",
        _ => "FTP",
    };

    /// <summary>
    /// N0 adds the current culture's thousands separator, so 1234 prints as "1,234 files" in an
    /// English culture.
    /// </summary>
    private static string Plural(int n, string one, string many) => n == 1 ? $"1 {one}" : $"{n:N0} {many}";

    /// <summary>
    /// One decimal at most, and a trailing zero is dropped: 1536 bytes prints as "1.5 KB" and 2048
    /// as "2 KB".
    /// </summary>
    private static string Format(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} bytes",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        _ => $"{bytes / 1024.0 / 1024.0:0.#} MB",
    };

    /// <summary>
    /// A name is quoted only when it contains a space, so suggested commands can be pasted back
    /// into a shell.
    /// </summary>
    private static string Quote(string name) => name.Contains(' ') ? $"\"{name}\"" : name;

    /// <summary>
    /// Anonymous objects serialise with their member names as written, which gives the lower-case
    /// JSON keys.
    /// </summary>
    private static void Json(object value) =>
        Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(value, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

    /// <summary>What compare and sync group their findings into.</summary>
    private sealed record Groups(
        List<string> ChangedHere,
        List<string> NewHere,
        List<string> ChangedThere,
        List<string> OnlyThere,
        List<string> Conflicts,
        int LineEndingsOnly);
}
