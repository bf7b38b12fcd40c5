using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using ObserverFtp.Core;
using ObserverFtp.Core.Compare;

namespace ObserverFtp.Views;

/// <summary>
/// The local file and its server copy side by side, line by line. Upload and download are
/// here as well, so either side can be taken without going back.
/// </summary>
public sealed partial class DiffWindow : Window
{
    // The line by line result from LineDiff, and where the cursor is.
    private readonly List<SideBySideRow> _rows;
    private readonly Func<Task> _upload;
    private readonly Func<Task> _download;
    /// <summary>
    /// Starts at -1 so the first Move(1) also lands on a chunk at row 0, and Move(-1) finds nothing
    /// before any move.
    /// </summary>
    private int _cursor = -1;

    /// <summary>A new window with <paramref name="name"/>. Upload and Download close this
    /// window and start the matching transfer.</summary>
    public DiffWindow(
        string name,
        string serverName,
        byte[] local,
        byte[] remote,
        Func<Task> upload,
        Func<Task> download)
    {
        InitializeComponent();
        _upload = upload;
        _download = download;
        Title = name + " · This PC and " + serverName;
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleArea);
        Root.RequestedTheme = App.Shared.Settings.Theme switch
        {
            ThemeChoice.Light => ElementTheme.Light,
            ThemeChoice.Dark => ElementTheme.Dark,
            _ => ElementTheme.Default,
        };
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1400, 900));
        TitleText.Text = Title;
        FileName.Text = name;
        ServerHeader.Text = serverName;
        // Read once, for all of the rows.
        var theme = Root.ActualTheme;
        var diff = LineDiff.Compare(LineDiff.SplitLines(local), LineDiff.SplitLines(remote));
        _rows = Arrange(diff, Palette.Get("ObsTransparentBrush", theme),
            Palette.Get("ObsUpSoftBrush", theme), Palette.Get("ObsDownSoftBrush", theme));
        Lines.ItemsSource = _rows;
        var changes = LineDiff.CountChanges(diff);
        // Line endings are checked apart from the text diff and are not part of the change count.
        // The summary notes them only when the two sides differ.
        var endings = LineEndings.Scan(local).Describe() != LineEndings.Scan(remote).Describe();
        Summary.Text = changes == 0
            ? "The text is identical" + (endings ? ", apart from line endings." : ".")
            : Format.Plural(changes, "line differs", "lines differ")
              + (endings ? ". Line endings are ignored." : ".");
        // With no changes there are no chunk starts, so there is nothing to jump to.
        if (changes > 0)
        {
            // Jump to the first change once the list is shown.
            Root.Loaded += (_, _) => Move(1);
        }
    }

    /// <summary>Walks the diff once and returns one row per line, with the replacements of a
    /// block printed next to each other, the shorter side blank at the end.</summary>
    private static List<SideBySideRow> Arrange(
        IReadOnlyList<DiffLine> diff,
        Brush none,
        Brush here,
        Brush there)
    {
        // One row per line, with the replacements of a block printed against each other, the
        // shorter side blank.
        var rows = new List<SideBySideRow>();
        var i = 0;
        while (i < diff.Count)
        {
            if (diff[i].Kind == DiffKind.Same)
            {
                var line = diff[i++];
                rows.Add(new SideBySideRow
                {
                    LeftNo = line.Left.ToString(), LeftText = Display(line.Text),
                    RightNo = line.Right.ToString(), RightText = Display(line.Text),
                    LeftBack = none, RightBack = none,
                });
                continue;
            }
            var removed = new List<DiffLine>();
            var added = new List<DiffLine>();
            // Gathers the whole run of removed and added lines up to the next unchanged line, so
            // that replacements pair up by position rather than in diff order.
            while (i < diff.Count && diff[i].Kind != DiffKind.Same)
            {
                (diff[i].Kind == DiffKind.Removed ? removed : added).Add(diff[i]);
                i++;
            }
            // A block with 3 removed and 1 added lines gives 3 rows: the first pairs both sides,
            // and rows 2 and 3 leave the right side blank and untinted.
            for (var r = 0; r < Math.Max(removed.Count, added.Count); r++)
            {
                var old = r < removed.Count ? removed[r] : null;
                var @new = r < added.Count ? added[r] : null;
                rows.Add(new SideBySideRow
                {
                    LeftNo = old?.Left?.ToString() ?? "",
                    LeftText = old == null ? "" : Display(old.Text),
                    RightNo = @new?.Right?.ToString() ?? "",
                    RightText = @new == null ? "" : Display(@new.Text),
                    LeftBack = old != null ? here : none,
                    RightBack = @new != null ? there : none,
                    IsChange = true,
                });
            }
        }
        return rows;
    }

    // Tabs are shown as four spaces.
    private static string Display(string text) => text.Replace("\t", "    ");

    /// <summary>Scrolls to the next or previous block of changed lines, skipping the equal
    /// ones.</summary>
    private void Move(int direction)
    {
        // The first changed line of each changed chunk, in order.
        var starts = Enumerable.Range(0, _rows.Count)
            .Where(i => _rows[i].IsChange && (i == 0 || !_rows[i - 1].IsChange))
            .ToList();
        int target;
        if (direction > 0)
        {
            // Row indexes are never negative, so -1 can only mean "no chunk that way". Next on the
            // last chunk leaves the cursor where it is.
            target = starts.FirstOrDefault(s => s > _cursor, -1);
        }
        else
        {
            target = starts.LastOrDefault(s => s < _cursor, -1);
        }
        if (target < 0)
        {
            return;
        }
        _cursor = target;
        // Some lines above it, so the chunk is not wedged against the top of the list.
        Lines.ScrollIntoView(_rows[Math.Max(0, target - 5)], ScrollIntoViewAlignment.Leading);
    }

    private void OnPrevious(object sender, RoutedEventArgs e) => Move(-1);

    private void OnNext(object sender, RoutedEventArgs e) => Move(1);

    private async void OnUpload(object sender, RoutedEventArgs e)
    {
        // The window closes first, and nothing on it is touched after the transfer is awaited.
        Close();
        await _upload();
    }

    private async void OnDownload(object sender, RoutedEventArgs e)
    {
        Close();
        await _download();
    }
}
