/*
 * Draws an XtermSharp terminal as XAML. Each screen row is one TextBlock, and the cursor is a
 * Rectangle placed with margins. Bytes from the host go in through Feed. Feed starts a one-shot 16
 * ms timer, and Render then redraws only the rows the emulator reports as changed. It redraws
 * every row when a full redraw is flagged or the scroll position has moved. Key, character, mouse
 * and wheel events are turned into VT byte sequences and raised through Input, after the view
 * snaps back to the live screen. Selection is stored as buffer coordinates and drawn as highlight
 * ranges while rows are redrawn.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace ObserverFtp.Terminal;

/// <summary>
/// Renders an XtermSharp terminal as native XAML: one TextBlock per screen
/// row, recoloured on change. Keyboard, mouse and clipboard are handled
/// here; the host writes VT sequences in through Feed() and receives
/// keystrokes and window-size changes via the events.
/// </summary>
public sealed class TerminalSurface : Grid, XtermSharp.ITerminalDelegate
{
    /// <summary>
    /// Inset of the text from each edge. It also sets Padding, and FitToSize and CellAt subtract
    /// it, so all three must agree.
    /// </summary>
    const double PadX = 10, PadY = 8;

    /// <summary>
    /// The emulator that owns the buffers and parses VT data. This control is its delegate, so its
    /// replies and title changes come back through the interface members at the end of the class.
    /// </summary>
    readonly XtermSharp.Terminal _term;
    readonly StackPanel _rows = new() { Orientation = Orientation.Vertical };
    readonly Rectangle _cursor = new() { IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    /// <summary>
    /// Kept in the same order as _rows.Children, so index i is screen row i. Render adds and
    /// removes entries in both together.
    /// </summary>
    readonly List<TextBlock> _rowBlocks = new();
    /// <summary>
    /// Brush cache keyed by packed ARGB, so repeated colours reuse one SolidColorBrush instead of
    /// allocating one per run.
    /// </summary>
    readonly Dictionary<uint, SolidColorBrush> _brushes = new();
    /// <summary>
    /// Both timers are one-shot. The render timer merges bursts of Feed calls into one Render. The
    /// resize timer waits until SizeChanged has been quiet for 120 ms before it recomputes the
    /// grid.
    /// </summary>
    readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _renderTimer, _resizeTimer;
    readonly FontFamily _font = new("Cascadia Mono, Consolas, Courier New");

    /// <summary>
    /// Starting values only; MeasureCell replaces the cell size from the real font before first
    /// use.
    /// </summary>
    double _fontSize = 14, _cellW = 8, _cellH = 18;
    Color[] _palette = Palettes.Dark;
    Color _fg, _bg, _cursorColour, _selectionColour;
    /// <summary>
    /// Forces Render to redraw every row instead of just the emulator's update range. It is set
    /// whenever colours, metrics, selection or scroll position change.
    /// </summary>
    bool _fullRedraw = true;
    /// <summary>
    /// Starts at -1, which no YDisp can equal, so the first Render always redraws everything.
    /// </summary>
    int _lastYDisp = -1;
    bool _focused;
    /// <summary>
    /// Set by Consume when a handled KeyDown would also raise CharacterReceived. It swallows that
    /// one character so the key is not sent twice.
    /// </summary>
    bool _suppressNextChar;
    (int row, int col)? _selStart, _selEnd;
    bool _selecting;
    /// <summary>
    /// High surrogate held until its low half arrives, so a pair from CharacterReceived is sent as
    /// one UTF-8 character.
    /// </summary>
    char _pendingHigh;

    public event Action<byte[]>? Input;
    public event Action<int, int>? GridResized;
    public event Action<string>? TitleChanged;

    public int Columns => _term.Cols;
    public int RowCount => _term.Rows;
    /// <summary>
    /// A selection whose start and end are the same cell counts as no selection. A bare click
    /// therefore selects nothing.
    /// </summary>
    public bool HasSelection => _selStart is { } a && _selEnd is { } b && a != b;

    public double TerminalFontSize
    {
        get => _fontSize;
        set
        {
            // The size is clamped to 8–32. The cell is measured again before FitToSize, so the new
            // column and row counts use the new metrics.
            _fontSize = Math.Clamp(value, 8, 32);
            MeasureCell();
            FitToSize();
        }
    }

    public TerminalSurface()
    {
        // 80x24 is only the starting size; the first FitToSize resizes it to the control's real
        // size.
        _term = new XtermSharp.Terminal(this, new() { Cols = 80, Rows = 24 });

        // The control must be a tab stop to get keyboard focus, and KeyDown and CharacterReceived
        // only arrive while it has focus.
        IsTabStop = true;
        AllowFocusOnInteraction = true;
        UseSystemFocusVisuals = false;
        Padding = new(PadX, PadY, PadX, PadY);
        Children.Add(_rows);
        Children.Add(_cursor);

        // One-shot 16 ms timer. ScheduleRender starts it only if it is idle, so many calls made
        // within that window lead to a single Render.
        _renderTimer = DispatcherQueue.CreateTimer();
        _renderTimer.Interval = TimeSpan.FromMilliseconds(16);
        _renderTimer.IsRepeating = false;
        _renderTimer.Tick += (_, _) => Render();

        _resizeTimer = DispatcherQueue.CreateTimer();
        _resizeTimer.Interval = TimeSpan.FromMilliseconds(120);
        _resizeTimer.IsRepeating = false;
        _resizeTimer.Tick += (_, _) => FitToSize();

        // Switching between the normal and alternate buffer replaces the screen content, so every
        // row must be redrawn.
        _term.Buffers.Activated += (_, _) => { _fullRedraw = true; ScheduleRender(); };

        KeyDown += OnKeyDown;
        CharacterReceived += OnCharacterReceived;
        PointerPressed += OnPointerPressed;
        PointerMoved += OnPointerMoved;
        PointerReleased += OnPointerReleased;
        PointerWheelChanged += OnWheel;
        // Restarting the timer on each SizeChanged means FitToSize runs once, 120 ms after the
        // last size change of a drag.
        SizeChanged += (_, _) => { _resizeTimer.Stop(); _resizeTimer.Start(); };
        GotFocus += (_, _) => { _focused = true; UpdateCursor(); };
        LostFocus += (_, _) => { _focused = false; UpdateCursor(); };
        ActualThemeChanged += (_, _) => ApplyTheme();

        // ApplyTheme sets _fg and _bg before MeasureCell. StyleRow and later rendering read those
        // colours.
        ApplyTheme();
        MeasureCell();
    }

    // ==================================================================
    // Host API
    // ==================================================================

    /// <summary>Bytes from the remote end (call on the UI thread).</summary>
    public void Feed(byte[] data)
    {
        // Parsing is immediate, but drawing waits for the render timer. Several feeds within 16 ms
        // are therefore drawn together.
        _term.Feed(data, data.Length);
        ScheduleRender();
    }

    /// <summary>
    /// Text is encoded as UTF-8 and parsed exactly as if the remote end had sent it.
    /// </summary>
    public void Write(string text) => Feed(Encoding.UTF8.GetBytes(text));

    public void Copy()
    {
        // An empty selection leaves the clipboard unchanged.
        string text = SelectedText();
        if (text.Length == 0) return;
        var package = new DataPackage();
        package.SetText(text);
        // The Windows clipboard receives a plain-text package.
        Clipboard.SetContent(package);
    }

    public async void Paste()
    {
        // Non-text clipboard content is ignored.
        DataPackageView view = Clipboard.GetContent();
        if (!view.Contains(StandardDataFormats.Text)) return;
        // Every line ending becomes CR, which matches what Enter sends. For example "a\r\nb\nc"
        // becomes "a\rb\rc". CRLF is replaced first so it gives a single CR, not two.
        string text = (await view.GetTextAsync()).Replace("\r\n", "\r").Replace('\n', '\r');
        // If the remote side turned on bracketed paste mode, the text is wrapped in the start and
        // end paste markers so the program can tell pasted text from typing.
        if (_term.BracketedPasteMode) text = "\x1b[200~" + text + "\x1b[201~";
        // Paste goes through Send, so it also scrolls the view back to the live screen.
        Send(text);
    }

    public void ClearSelection()
    {
        // With no selection there is nothing to un-highlight, so no redraw is scheduled.
        if (_selStart is null) return;
        _selStart = _selEnd = null;
        _fullRedraw = true;
        ScheduleRender();
    }

    // ==================================================================
    // Cell geometry and brushes
    // ==================================================================

    void ScheduleRender()
    {
        // The timer is not restarted while it is running. A steady stream of feeds still renders
        // every 16 ms instead of being put off over and over.
        if (!_renderTimer.IsRunning) _renderTimer.Start();
    }

    /// <summary>
    /// Updates _cellW, _cellH, every row's style and the cursor size. It then flags a full redraw,
    /// but does not resize the grid; callers use FitToSize for that.
    /// </summary>
    void MeasureCell()
    {
        // The font is monospace; the mean advance over a text block is exact
        // and avoids a Win2D resource just for glyph metrics.
        var probe = new TextBlock { FontFamily = _font, FontSize = _fontSize, Text = new string('M', 100) };
        // The probe is measured with no size limit, so its width is the full unwrapped length of
        // the 100 glyphs.
        probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // For example, if 100 'M's measure 842 px, each cell is 8.42 px wide.
        _cellW = probe.DesiredSize.Width / 100;
        // The height is rounded up to whole pixels so rows stack at integer steps.
        _cellH = Math.Ceiling(probe.DesiredSize.Height);

        // Rows that already exist are styled again so they pick up the new font size and line
        // height.
        foreach (TextBlock tb in _rowBlocks) StyleRow(tb);
        _cursor.Width = _cellW;
        _cursor.Height = _cellH;
        _fullRedraw = true;
    }

    void StyleRow(TextBlock tb)
    {
        tb.FontFamily = _font;
        tb.FontSize = _fontSize;
        // A fixed line height with BlockLineHeight makes every row exactly _cellH tall. The cursor
        // position, CellAt and FitToSize all rely on row n starting at n × _cellH.
        tb.LineHeight = _cellH;
        tb.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        tb.Height = _cellH;
        // No wrapping, so one buffer row is never split over two visual lines.
        tb.TextWrapping = TextWrapping.NoWrap;
        // Turning off system text scaling keeps glyphs matched to the measured cell size.
        tb.IsTextScaleFactorEnabled = false;
        // The row's default foreground follows the theme; runs set their own colour on top of it.
        tb.Foreground = Brush(_fg);
    }

    /// <summary>
    /// Works out how many whole cells fit inside the padding. There are at least 20 columns and 5
    /// rows.
    /// </summary>
    void FitToSize()
    {
        // For example, width 820 with 8 px cells gives (820 - 20) / 8 = 100 columns.
        int cols = Math.Max(20, (int)((ActualWidth - PadX * 2) / _cellW));
        // For example, height 450 with 18 px cells gives (450 - 16) / 18 = 24.1, which becomes 24
        // rows.
        int rows = Math.Max(5, (int)((ActualHeight - PadY * 2) / _cellH));
        // When the grid size is unchanged, the emulator is not resized and GridResized is not
        // raised. It still redraws, because a font change may have altered the metrics.
        if (cols == _term.Cols && rows == _term.Rows && _rowBlocks.Count == rows)
        {
            _fullRedraw = true;
            Render();
            return;
        }
        _term.Resize(cols, rows);
        _fullRedraw = true;
        Render();
        // Raised after the emulator has been resized and redrawn, so the host can pass the new
        // size to the remote side.
        GridResized?.Invoke(cols, rows);
    }

    // ==================================================================
    // Rendering
    // ==================================================================

    void Render()
    {
        XtermSharp.Buffer buffer = _term.Buffer;
        int rows = _term.Rows;

        // The number of row blocks is matched to the current row count. Blocks are added or
        // removed at the end in both _rowBlocks and the panel.
        while (_rowBlocks.Count < rows)
        {
            var tb = new TextBlock();
            StyleRow(tb);
            _rowBlocks.Add(tb);
            _rows.Children.Add(tb);
        }
        while (_rowBlocks.Count > rows)
        {
            _rows.Children.RemoveAt(_rowBlocks.Count - 1);
            _rowBlocks.RemoveAt(_rowBlocks.Count - 1);
        }

        // The emulator's dirty row range is read and then cleared, so the next render only sees
        // changes made after this one.
        _term.GetUpdateRange(out int start, out int end);
        _term.ClearUpdateRange();
        // A change in YDisp means the view has scrolled, so every row shows different buffer lines
        // and the dirty range no longer applies.
        bool all = _fullRedraw || buffer.YDisp != _lastYDisp;
        _fullRedraw = false;
        _lastYDisp = buffer.YDisp;

        for (int row = 0; row < rows; row++)
        {
            // Rows are skipped only in a partial redraw. start and end are both inclusive.
            if (!all && (row < start || row > end)) continue;
            // Screen rows are offset by YDisp to index the buffer, which includes scrollback.
            int bufferRow = buffer.YDisp + row;
            // Rows beyond the buffer's last line are left as they are.
            if (bufferRow >= buffer.Lines.Length) continue;
            DrawRow(_rowBlocks[row], buffer.Lines[bufferRow], bufferRow);
        }
        // Runs on every render because the cursor may have moved even when no row changed.
        UpdateCursor();
    }

    /// <summary>
    /// Rebuilds one row as Runs grouped by attribute and selection state. It adds a TextHighlighter
    /// for any run whose background is not the default.
    /// </summary>
    void DrawRow(TextBlock tb, XtermSharp.BufferLine line, int bufferRow)
    {
        tb.Inlines.Clear();
        tb.TextHighlighters.Clear();

        // Trim trailing default blanks — they are mostly the bulk of each row.
        int last = Math.Min(_term.Cols, line.Length) - 1;
        while (last >= 0 && line[last].Code is 0 or 32 && Bg(line[last].Attribute) == _bg && !IsSelected(bufferRow, last)) last--;

        var run = new StringBuilder();
        // A value that no real attribute is expected to have. The run.Length check also stops a
        // flush before the first cell.
        int runAttr = int.MinValue;
        bool runSelected = false;
        // runStart and index count UTF-16 characters in the row's text, not columns. Highlighter
        // ranges index that text, and a surrogate pair takes two of them.
        int runStart = 0, index = 0;

        for (int col = 0; col <= last; col++)
        {
            XtermSharp.CharData cell = line[col];
            // A width of 0 marks the second cell of a wide character. The glyph itself already
            // covers that space.
            if (cell.Width == 0) continue; // wide-character continuation

            bool selected = IsSelected(bufferRow, col);
            // A new run starts whenever the attribute or the selection state changes. Two
            // same-coloured cells with only one selected therefore become two runs.
            if (run.Length > 0 && (cell.Attribute != runAttr || selected != runSelected))
            {
                AddRun(tb, run.ToString(), runAttr, runSelected, runStart);
                runStart = index;
                run.Clear();
            }
            runAttr = cell.Attribute;
            runSelected = selected;
            // A code of 0 means a cell that was never written, drawn as a space.
            string text = cell.Code == 0 ? " " : RuneText(cell);
            run.Append(text);
            index += text.Length;
        }
        if (run.Length > 0) AddRun(tb, run.ToString(), runAttr, runSelected, runStart);
    }

    static string RuneText(XtermSharp.CharData cell)
    {
        int code = (int)(uint)cell.Rune;
        // Control codes, values above U+10FFFF and lone surrogates are shown as a space, because
        // char.ConvertFromUtf32 throws for the last two.
        if (code < 32 || code > 0x10FFFF || code is >= 0xD800 and <= 0xDFFF) return " ";
        return char.ConvertFromUtf32(code);
    }

    void AddRun(TextBlock tb, string text, int attr, bool selected, int start)
    {
        // The attribute holds the background index in bits 0–8, the foreground index in bits 9–17
        // and the flags from bit 18 up.
        var flags = (XtermSharp.FLAGS)(attr >> 18);
        Color fg = Fg(attr), bg = Bg(attr);

        // The order matters. Inverse swaps first, dim and invisible then work on the swapped
        // colours, and the selection colour replaces the background last.
        if (flags.HasFlag(XtermSharp.FLAGS.INVERSE)) (fg, bg) = (bg, fg);
        // Dim moves the foreground 45% toward the background. For example, foreground 230 on
        // background 29 gives 230 + (29 − 230) × 0.45 ≈ 139.
        if (flags.HasFlag(XtermSharp.FLAGS.DIM)) fg = Mix(fg, bg, 0.45);
        if (flags.HasFlag(XtermSharp.FLAGS.INVISIBLE)) fg = bg;
        if (selected) bg = _selectionColour;

        var inline = new Run
        {
            Text = text,
            Foreground = Brush(fg),
        };
        if (flags.HasFlag(XtermSharp.FLAGS.BOLD)) inline.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        if (flags.HasFlag(XtermSharp.FLAGS.ITALIC)) inline.FontStyle = Windows.UI.Text.FontStyle.Italic;
        if (flags.HasFlag(XtermSharp.FLAGS.UNDERLINE)) inline.TextDecorations = Windows.UI.Text.TextDecorations.Underline;
        if (flags.HasFlag(XtermSharp.FLAGS.CROSSED_OUT)) inline.TextDecorations |= Windows.UI.Text.TextDecorations.Strikethrough;
        tb.Inlines.Add(inline);

        // The Grid's Background already paints the default colour, so only runs with a different
        // background need a highlighter.
        if (bg != _bg)
        {
            var highlighter = new TextHighlighter { Background = Brush(bg) };
            highlighter.Ranges.Add(new TextRange { StartIndex = start, Length = text.Length });
            tb.TextHighlighters.Add(highlighter);
        }
    }

    void UpdateCursor()
    {
        XtermSharp.Buffer buffer = _term.Buffer;
        // The cursor is hidden when the emulator hides it, and also when the view is scrolled
        // back, because the cursor row is not on screen then.
        if (_term.CursorHidden || buffer.YDisp != buffer.YBase)
            _cursor.Visibility = Visibility.Collapsed;
        else
        {
            _cursor.Visibility = Visibility.Visible;
            // The column is clamped so the block stays inside the last column.
            int col = Math.Min(buffer.X, _term.Cols - 1);
            _cursor.Margin = new Thickness(col * _cellW, buffer.Y * _cellH, 0, 0);
            if (_focused)
            {
                // When focused, the cursor is a filled block with alpha 0xB0, so the character
                // under it still shows through.
                _cursor.Fill = new SolidColorBrush(Color.FromArgb(0xB0, _cursorColour.R, _cursorColour.G, _cursorColour.B));
                _cursor.StrokeThickness = 0;
            }
            else
            {
                // When unfocused, the cursor is a transparent box with a 1 px outline in the
                // cursor colour.
                _cursor.Fill = Brush(Microsoft.UI.Colors.Transparent);
                _cursor.Stroke = Brush(_cursorColour);
                _cursor.StrokeThickness = 1;
            }
        }
    }

    void ApplyTheme()
    {
        // Any theme other than Light, including Default, uses the dark colours.
        bool dark = ActualTheme != ElementTheme.Light;
        _palette = dark ? Palettes.Dark : Palettes.Light;
        _fg = dark ? Color.FromArgb(255, 230, 236, 235) : Color.FromArgb(255, 43, 48, 48);
        _bg = dark ? Color.FromArgb(255, 29, 32, 34) : Color.FromArgb(255, 255, 255, 255);
        _cursorColour = dark ? Color.FromArgb(255, 76, 208, 191) : Color.FromArgb(255, 10, 117, 104);
        _selectionColour = dark ? Color.FromArgb(255, 38, 79, 120) : Color.FromArgb(255, 181, 213, 255);
        Background = Brush(_bg);
        // Existing rows get the new default foreground straight away. The full redraw then
        // recolours every run.
        foreach (TextBlock tb in _rowBlocks) tb.Foreground = Brush(_fg);
        _fullRedraw = true;
        ScheduleRender();
    }

    // ==================================================================
    // Colours
    // ==================================================================

    Color Fg(int attr) => Resolve(attr >> 9 & 0x1ff, true,
        ((XtermSharp.FLAGS)(attr >> 18)).HasFlag(XtermSharp.FLAGS.BOLD));

    /// <summary>
    /// The background index never takes the bold-to-bright shift.
    /// </summary>
    Color Bg(int attr) => Resolve(attr & 0x1ff, false, false);

    /// <summary>
    /// Turns a 9-bit colour index into a colour. 256 means the default and 257 the opposite
    /// default; 0–15 come from the palette, 16–231 from the 6×6×6 cube and 232 up from a grey ramp.
    /// </summary>
    Color Resolve(int index, bool foreground, bool bold)
    {
        if (index == 256) return foreground ? _fg : _bg;    // default
        if (index == 257) return foreground ? _bg : _fg;
        // Bold makes the eight basic foreground colours bright. For example, bold index 1 becomes
        // 9.
        if (bold && foreground && index < 8) index += 8;    // bright half via bold
        if (index < 16) return _palette[index];
        if (index < 232)
        {
            // A cube level of 0 gives 0, and levels 1–5 give 95, 135, 175, 215 and 255.
            byte Level(int v) => (byte)(v == 0 ? 0 : 55 + v * 40);
            int c = index - 16;
            // For example, index 196 gives c = 180, so red level 5 (255), green 0 and blue 0,
            // which is pure red.
            return Color.FromArgb(255, Level(c / 36), Level(c / 6 % 6), Level(c % 6));
        }
        // Index 232 gives 8 and index 255 gives 238, in steps of 10.
        byte grey = (byte)(8 + (index - 232) * 10);
        return Color.FromArgb(255, grey, grey, grey);
    }

    static Color Mix(Color a, Color b, double t) => Color.FromArgb(
        255,
        (byte)(a.R + (b.R - a.R) * t),
        (byte)(a.G + (b.G - a.G) * t),
        (byte)(a.B + (b.B - a.B) * t));

    SolidColorBrush Brush(Color c)
    {
        // A, R, G and B are packed into one uint, so each distinct colour maps to one cache key.
        uint key = (uint)c.A << 24 | (uint)c.R << 16 | (uint)c.G << 8 | c.B;
        if (!_brushes.TryGetValue(key, out SolidColorBrush? brush))
            _brushes[key] = brush = new SolidColorBrush(c);
        return brush;
    }

    // ==================================================================
    // Input
    // ==================================================================

    void Send(string text) => Send(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Every byte sent in response to user input passes through here. Empty data is dropped.
    /// </summary>
    void Send(byte[] data)
    {
        if (data.Length == 0) return;
        XtermSharp.Buffer buffer = _term.Buffer;
        // If the user is reading scrollback, the view jumps back to the live screen, where the
        // typed text will appear.
        if (buffer.YDisp != buffer.YBase)
        {
            _term.ScrollLines(buffer.YBase - buffer.YDisp, false);
            _fullRedraw = true;
            ScheduleRender();
        }
        // The host is responsible for delivering these bytes to the remote end.
        Input?.Invoke(data);
    }

    static bool Down(VirtualKey key) =>
        Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Modifier states are read for the current thread at the time of the key event.
        bool ctrl = Down(VirtualKey.Control);
        bool shift = Down(VirtualKey.Shift);
        bool alt = Down(VirtualKey.Menu);
        bool app = _term.ApplicationCursor;

        // Copy/paste comes first so the shortcuts take precedence
        // (the conventional terminal-emulator bindings):
        //   Ctrl+Shift+C   copy
        //   Ctrl+C         copy, but only while text is selected — otherwise
        //                  falls through to SIGINT, exactly as in a terminal
        //   Ctrl+Shift+V   paste
        if (ctrl && ((shift && e.Key == VirtualKey.C) || (!shift && e.Key == VirtualKey.C && HasSelection)))
        {
            Copy();
            ClearSelection();
            Consume(e, suppressChar: true);
            return;
        }
        // This catches Ctrl+V with or without Shift.
        if (ctrl && e.Key == VirtualKey.V)
        {
            Paste();
            Consume(e, suppressChar: true);
            return;
        }

        // The numeric plus and minus keys and the two extra key codes change the size by 1; Ctrl+0
        // restores 14. These keys also raise a character, so it is suppressed.
        if (ctrl && e.Key is VirtualKey.Add or (VirtualKey)0xBB) { TerminalFontSize += 1; Consume(e, true); return; }
        if (ctrl && e.Key is VirtualKey.Subtract or (VirtualKey)0xBD) { TerminalFontSize -= 1; Consume(e, true); return; }
        if (ctrl && e.Key is VirtualKey.Number0 or VirtualKey.NumberPad0) { TerminalFontSize = 14; Consume(e, true); return; }

        // Shift+PageUp/Down browse the local scrollback rather than paging the
        // remote pager — except in the alternate screen, where the remote owns
        // the screen and wants the keystroke.
        if (shift && e.Key is VirtualKey.PageUp or VirtualKey.PageDown && !_term.Buffers.IsAlternateBuffer)
        {
            // Scrolls by one screen less one row, so one line of context stays visible. The key is
            // consumed and not sent.
            _term.ScrollLines((e.Key == VirtualKey.PageUp ? -1 : 1) * (_term.Rows - 1), false);
            _fullRedraw = true;
            ScheduleRender();
            Consume(e, suppressChar: false);
            return;
        }

        // Modifier parameter for CSI keys: 1 + shift + 2*alt + 4*ctrl.
        int modifier = 1 + (shift ? 1 : 0) + (alt ? 2 : 0) + (ctrl ? 4 : 0);

        // With modifiers the form is CSI 1;mod final; for example, Ctrl+Up sends ESC [1;5A.
        // Without modifiers, application cursor mode uses SS3 (ESC O A) and normal mode uses CSI
        // (ESC [A).
        string Cursor(char final) => modifier > 1
            ? $"\x1b[1;{modifier}{final}"
            : app ? $"\x1bO{final}" : $"\x1b[{final}";

        // For example, Shift+Delete sends ESC [3;2~ and a plain Delete sends ESC [3~.
        string Tilde(int code) => modifier > 1
            ? $"\x1b[{code};{modifier}~"
            : $"\x1b[{code}~";

        string? key = e.Key switch
        {
            VirtualKey.Up => Cursor('A'),
            VirtualKey.Down => Cursor('B'),
            VirtualKey.Right => Cursor('C'),
            VirtualKey.Left => Cursor('D'),
            VirtualKey.Home => Cursor('H'),
            VirtualKey.End => Cursor('F'),
            VirtualKey.Insert => Tilde(2),
            VirtualKey.Delete => Tilde(3),
            VirtualKey.PageUp => Tilde(5),
            VirtualKey.PageDown => Tilde(6),
            VirtualKey.F1 => "\x1bOP",
            VirtualKey.F2 => "\x1bOQ",
            VirtualKey.F3 => "\x1bOR",
            VirtualKey.F4 => "\x1bOS",
            VirtualKey.F5 => Tilde(15),
            VirtualKey.F6 => Tilde(17),
            VirtualKey.F7 => Tilde(18),
            VirtualKey.F8 => Tilde(19),
            VirtualKey.F9 => Tilde(20),
            VirtualKey.F10 => Tilde(21),
            VirtualKey.F11 => Tilde(23),
            VirtualKey.F12 => Tilde(24),
            _ => null,
        };
        // Navigation and function keys raise no character, so there is nothing to suppress.
        if (key is not null) { Send(key); Consume(e, suppressChar: false); return; }

        // Tab is handled here, and OnCharacterReceived ignores '\t', so Tab never reaches the
        // focus system or goes out twice. Shift+Tab sends the back-tab sequence.
        if (e.Key == VirtualKey.Tab) { Send(shift ? "\x1b[Z" : "\t"); Consume(e, true); return; }
        // Ctrl+Space sends a single NUL byte.
        if (ctrl && e.Key == VirtualKey.Space) { Send(new byte[] { 0 }); Consume(e, true); return; }

        // Alt+letter: ESC prefix, used by every readline binding.
        if (alt && !ctrl && (e.Key is >= VirtualKey.A and <= VirtualKey.Z || e.Key is >= VirtualKey.Number0 and <= VirtualKey.Number9))
        {
            // The virtual key codes for A–Z and 0–9 equal their ASCII characters, so the cast
            // gives an uppercase letter or a digit.
            char c = (char)(int)e.Key;
            // The letter is lowercased unless Shift is held. For example, Alt+B sends ESC b.
            Send("\x1b" + (shift ? c : char.ToLowerInvariant(c)));
            Consume(e, true);
        }
    }

    /// <summary>
    /// Marks the key as handled. suppressChar should be true only for keys that also produce a
    /// character, or a stale flag would swallow the next character typed.
    /// </summary>
    void Consume(KeyRoutedEventArgs e, bool suppressChar)
    {
        e.Handled = true;
        _suppressNextChar = suppressChar;
    }

    /// <summary>
    /// Printable text, Enter, Escape and Ctrl-letter control characters arrive here, and are sent
    /// as UTF-8.
    /// </summary>
    void OnCharacterReceived(UIElement sender, CharacterReceivedRoutedEventArgs e)
    {
        e.Handled = true;
        if (_suppressNextChar) { _suppressNextChar = false; return; }

        char c = e.Character;
        if (c == '\t') return;
        // Backspace is sent as DEL (0x7f).
        if (c == '\b') c = (char)0x7f;

        // The two halves of a surrogate pair arrive as separate events. The high half is held, and
        // the pair is sent once the low half arrives.
        if (char.IsHighSurrogate(c)) { _pendingHigh = c; return; }
        if (char.IsLowSurrogate(c) && _pendingHigh != 0)
        {
            Send(new string(new[] { _pendingHigh, c }));
            _pendingHigh = '\0';
            return;
        }

        // Typing ordinary text clears any selection before the character is sent.
        ClearSelection();
        Send(c.ToString());
    }

    // ==================================================================
    // Mouse selection
    // ==================================================================

    (int row, int col) CellAt(Point p)
    {
        // Pixel position becomes a cell. Points in the padding or beyond the grid are clamped to
        // the nearest edge cell.
        int col = (int)((p.X - PadX) / _cellW);
        int row = (int)((p.Y - PadY) / _cellH);
        // The row includes YDisp, so a selection stays attached to buffer content when the view
        // scrolls.
        return (_term.Buffer.YDisp + Math.Clamp(row, 0, _term.Rows - 1), Math.Clamp(col, 0, _term.Cols - 1));
    }

    void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Clicking focuses the control so that keys typed next reach it.
        Focus(FocusState.Programmatic);
        Microsoft.UI.Input.PointerPoint point = e.GetCurrentPoint(this);

        if (point.Properties.IsRightButtonPressed)
        {
            // Right-click: copy the selection if there is one, else paste.
            if (HasSelection) { Copy(); ClearSelection(); } else Paste();
            e.Handled = true;
            return;
        }
        if (!point.Properties.IsLeftButtonPressed) return;

        ClearSelection();
        // The start and end begin on the same cell, which is not yet a selection until the pointer
        // moves.
        _selStart = _selEnd = CellAt(point.Position);
        _selecting = true;
        // Capturing the pointer keeps move and release events arriving when a drag leaves the
        // control.
        CapturePointer(e.Pointer);
        e.Handled = true;
    }

    void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_selecting) return;
        (int row, int col) = CellAt(e.GetCurrentPoint(this).Position);
        // No redraw happens while the pointer stays in the same cell.
        if (_selEnd is { } old && old.row == row && old.col == col) return;
        _selEnd = (row, col);
        _fullRedraw = true;
        ScheduleRender();
    }

    void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_selecting) return;
        _selecting = false;
        // The pointer is released when the drag ends.
        ReleasePointerCapture(e.Pointer);
        // A bare click with no movement is just a caret placement.
        if (!HasSelection) ClearSelection();
    }

    void OnWheel(object sender, PointerRoutedEventArgs e)
    {
        // A positive delta means the wheel turned away from the user, which scrolls up or enlarges
        // the font.
        int delta = e.GetCurrentPoint(this).Properties.MouseWheelDelta;

        if (Down(VirtualKey.Control))
        {
            TerminalFontSize += delta > 0 ? 1 : -1;
        }
        else if (_term.Buffers.IsAlternateBuffer)
        {
            // Full-screen apps (less, vim) have no scrollback; turn the wheel
            // into arrow keys.
            string arrow = delta > 0 ? (_term.ApplicationCursor ? "\x1bOA" : "\x1b[A")
                                     : (_term.ApplicationCursor ? "\x1bOB" : "\x1b[B");
            // Three arrow presses per notch, written straight to Input, matching the three lines
            // scrolled in the normal buffer.
            Input?.Invoke(Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat(arrow, 3))));
        }
        else
        {
            // Three lines of local scrollback per notch.
            _term.ScrollLines(delta > 0 ? -3 : 3, false);
            _fullRedraw = true;
            ScheduleRender();
        }
        e.Handled = true;
    }

    // ==================================================================
    // Selection text
    // ==================================================================

    ((int row, int col) a, (int row, int col) b) Ordered()
    {
        (int row, int col) a = _selStart!.Value, b = _selEnd!.Value;
        // Returns the two ends in reading order. For example, (5,2) and (3,7) become (3,7) then
        // (5,2).
        return a.row < b.row || (a.row == b.row && a.col <= b.col) ? (a, b) : (b, a);
    }

    /// <summary>
    /// Both ends are inclusive. Rows between them are fully selected; the first row starts at a.col
    /// and the last ends at b.col.
    /// </summary>
    bool IsSelected(int row, int col)
    {
        if (!HasSelection) return false;
        var (a, b) = Ordered();
        if (row < a.row || row > b.row) return false;
        if (row == a.row && col < a.col) return false;
        if (row == b.row && col > b.col) return false;
        return true;
    }

    string SelectedText()
    {
        if (!HasSelection) return "";
        var (a, b) = Ordered();
        XtermSharp.Buffer buffer = _term.Buffer;
        var sb = new StringBuilder();
        // The rows are absolute buffer rows, so a selection reaching into scrollback copies that
        // text too.
        for (int row = a.row; row <= b.row && row < buffer.Lines.Length; row++)
        {
            int from = row == a.row ? a.col : 0;
            // to is exclusive, so b.col + 1 includes the last selected cell.
            int to = row == b.row ? b.col + 1 : _term.Cols;
            sb.Append(buffer.TranslateBufferLineToString(row, trimRight: true, from, to));
            // Join soft-wrapped rows without a line break.
            bool joined = row + 1 < buffer.Lines.Length && buffer.Lines[row + 1].IsWrapped;
            // CRLF is added between rows unless the next row is a soft-wrapped continuation. A
            // long wrapped line therefore copies as one line.
            if (row < b.row && !joined) sb.Append("\r\n");
        }
        return sb.ToString();
    }

    // ==================================================================
    // ITerminalDelegate
    // ==================================================================

    void XtermSharp.ITerminalDelegate.ShowCursor(XtermSharp.Terminal source) { }
    /// <summary>
    /// Title changes from the remote side are passed to the host.
    /// </summary>
    void XtermSharp.ITerminalDelegate.SetTerminalTitle(XtermSharp.Terminal source, string title) => TitleChanged?.Invoke(title);
    void XtermSharp.ITerminalDelegate.SetTerminalIconTitle(XtermSharp.Terminal source, string title) { }
    void XtermSharp.ITerminalDelegate.SizeChanged(XtermSharp.Terminal source) { }

    /// <summary>Bytes the emulator generates in reply (device attributes, cursor reports, ...).</summary>
    void XtermSharp.ITerminalDelegate.Send(byte[] data) => Input?.Invoke(data);

    /// <summary>
    /// Window manipulation requests are not answered.
    /// </summary>
    string? XtermSharp.ITerminalDelegate.WindowCommand(XtermSharp.Terminal source, XtermSharp.WindowManipulationCommand command, params int[] args) => null;
    bool XtermSharp.ITerminalDelegate.IsProcessTrusted() => false;
}
