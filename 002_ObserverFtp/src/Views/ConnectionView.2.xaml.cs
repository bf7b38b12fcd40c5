/*
 * Backs the transfer panels of the connection view with three bindable row types and the code that
 * fills them. PublishRows rebuilds the queue rows from transfer snapshots, and RecordHistory puts
 * each new entry at the top of both the view's history rows and provider.History, so the two lists
 * share positions. The history template's Undo button has no handler in XAML, so
 * HistoryList_ContainerContentChanging attaches Undo_Click to each realized container, and
 * Undo_Click maps the clicked row back to its entry by position. InitializeTransferLog builds the
 * item templates from XAML strings and binds the lists, clearing any rows added before it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using ObserverFtp.Core;
using ObserverFtp.Core.History;

namespace ObserverFtp.Views
{
    /// <summary>A row in the transfer history. Drives the history list's DataTemplate.</summary>
    [Bindable]
    public sealed class HistoryRow
    {
        /// <summary>
        /// Plain auto-properties with no change notification, so a bound template reads them when
        /// it binds the row.
        /// </summary>
        public string When { get; set; }
        public string Description { get; set; }
        public string Kept { get; set; }
        public string UndoLabel { get; set; }
        public bool CanUndo { get; set; }
        /// <summary>
        /// Direction flag; RecordHistory also derives DirBrush from the same value, so the two
        /// agree when the row is created.
        /// </summary>
        public bool IsUpload { get; set; }
        public Microsoft.UI.Xaml.Media.Brush DirBrush { get; set; }
    }

    /// <summary>One file moving through the pipeline. Drives the queue list's DataTemplate.</summary>
    [Bindable]
    public sealed class TransferRow : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Percent and Status are the only members that raise PropertyChanged, so they are the only
        /// values a bound row refreshes after it is shown.
        /// </summary>
        private double percent;
        private string status;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>Fill percentage of the row's progress bar.</summary>
        public double Percent
        {
            get => percent;
            // The inequality check skips notifications when the same value is written again, for
            // example setting 42.5 twice raises one event.
            set { if (percent != value) { percent = value; Raise(nameof(Percent)); } }
        }

        /// <summary>Status line shown with the progress bar.</summary>
        public string Status
        {
            get => status;
            set { if (status != value) { status = value; Raise(nameof(Status)); } }
        }

        /// <summary>
        /// Name, Glyph and GlyphBrush are set once in PublishRows' object initializer and do not
        /// notify.
        /// </summary>
        public string Name { get; set; }
        public string Glyph { get; set; }
        public Microsoft.UI.Xaml.Media.Brush GlyphBrush { get; set; }

        private void Raise(string name) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    /// <summary>One matched Local/Remote pair. Drives the pair list's DataTemplate.</summary>
    [Bindable]
    public sealed class PairRow
    {
        public string LocalName { get; set; }
        public string LocalSize { get; set; }
        public string LocalMeta { get; set; }
        public string LocalModified { get; set; }
        public string LocalGlyph { get; set; }
        public Microsoft.UI.Xaml.Media.Brush LocalIcon { get; set; }
        /// <summary>
        /// Each side of a pair carries its own Visibility flags: HasLocal shows or hides the whole
        /// local cell, while LocalGhost and LocalPill toggle the faded overlay text and the accent
        /// bar inside it; the Remote members mirror these.
        /// </summary>
        public Microsoft.UI.Xaml.Visibility HasLocal { get; set; }
        public Microsoft.UI.Xaml.Visibility LocalGhost { get; set; }
        public Microsoft.UI.Xaml.Media.Brush LocalBack { get; set; }
        public Microsoft.UI.Xaml.Visibility LocalPill { get; set; }
        public string RemoteName { get; set; }
        public string RemoteSize { get; set; }
        public string RemoteMeta { get; set; }
        public string RemoteModified { get; set; }
        public string RemoteGlyph { get; set; }
        public Microsoft.UI.Xaml.Media.Brush RemoteIcon { get; set; }
        public Microsoft.UI.Xaml.Visibility HasRemote { get; set; }
        public Microsoft.UI.Xaml.Visibility RemoteGhost { get; set; }
        public Microsoft.UI.Xaml.Media.Brush RemoteBack { get; set; }
        public Microsoft.UI.Xaml.Visibility RemotePill { get; set; }
        /// <summary>
        /// State members drive the centre badge between the two cells; StateVisible can hide it
        /// independently of either side.
        /// </summary>
        public string StateGlyph { get; set; }
        public Microsoft.UI.Xaml.Media.Brush StateFore { get; set; }
        public Microsoft.UI.Xaml.Media.Brush StateBack { get; set; }
        public Microsoft.UI.Xaml.Visibility StateVisible { get; set; }
        public string StateTip { get; set; }
    }

    /// <summary>The connection forms and the master-detail workspace.</summary>
    public sealed partial class ConnectionView : UserControl
    {
        /// <summary>
        /// Newest entry sits at index 0; Undo_Click relies on this order matching provider.History.
        /// </summary>
        private readonly List<HistoryRow> history = new();
        private readonly List<TransferRow> queue = new();

        /// <summary>
        /// Raw XAML bodies are wrapped into a DataTemplate by LoadTemplate; bindings name the
        /// HistoryRow properties, and the Button's Tag binds to the whole row so Undo_Click can
        /// recover it.
        /// </summary>
        private const string HistoryTemplateBody = """
            <Grid ColumnSpacing="12">
                <Grid.ColumnDefinitions>
                    <ColumnDefinition Width="Auto"/>
                    <ColumnDefinition Width="*"/>
                    <ColumnDefinition Width="Auto"/>
                    <ColumnDefinition Width="Auto"/>
                </Grid.ColumnDefinitions>
                <TextBlock VerticalAlignment="Center" Text="{Binding When}"/>
                <TextBlock Grid.Column="1" VerticalAlignment="Center" TextTrimming="CharacterEllipsis" Text="{Binding Description}"/>
                <TextBlock Grid.Column="2" VerticalAlignment="Center" Text="{Binding Kept}"/>
                <Button Grid.Column="3" Content="{Binding UndoLabel}" IsEnabled="{Binding CanUndo}" Tag="{Binding}"/>
            </Grid>
            """;

        /// <summary>
        /// The progress bar's Maximum is 100, so TransferRow.Percent is read on a 0 to 100 scale.
        /// </summary>
        private const string QueueTemplateBody = """
            <Grid ColumnSpacing="8">
                <Grid.ColumnDefinitions>
                    <ColumnDefinition Width="Auto"/>
                    <ColumnDefinition Width="*"/>
                </Grid.ColumnDefinitions>
                <Grid.RowDefinitions>
                    <RowDefinition Height="Auto"/>
                    <RowDefinition Height="Auto"/>
                    <RowDefinition Height="Auto"/>
                </Grid.RowDefinitions>
                <FontIcon Grid.RowSpan="3" VerticalAlignment="Center" Glyph="{Binding Glyph}" Foreground="{Binding GlyphBrush}"/>
                <TextBlock Grid.Column="1" TextTrimming="CharacterEllipsis" Text="{Binding Name}"/>
                <ProgressBar Grid.Column="1" Grid.Row="1" Maximum="100" Value="{Binding Percent}"/>
                <TextBlock Grid.Column="1" Grid.Row="2" Text="{Binding Status}"/>
            </Grid>
            """;

        /// <summary>
        /// Local cell is column 0 and remote cell column 2, with the state badge in the Auto column
        /// between them; the background grids are declared first so the content draws over them.
        /// </summary>
        private const string PairTemplateBody = """
            <Grid>
                <Grid.ColumnDefinitions>
                    <ColumnDefinition Width="*"/>
                    <ColumnDefinition Width="Auto"/>
                    <ColumnDefinition Width="*"/>
                </Grid.ColumnDefinitions>
                <Grid Background="{Binding LocalBack}"/>
                <Grid Grid.Column="2" Background="{Binding RemoteBack}"/>
                <Grid Grid.Column="2" ColumnSpacing="8" Visibility="{Binding HasRemote}">
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width="Auto"/>
                        <ColumnDefinition Width="Auto"/>
                        <ColumnDefinition Width="*"/>
                        <ColumnDefinition Width="Auto"/>
                        <ColumnDefinition Width="Auto"/>
                    </Grid.ColumnDefinitions>
                    <TextBlock Grid.ColumnSpan="5" Opacity="0.5" Visibility="{Binding RemoteGhost}"/>
                    <Rectangle Width="3" RadiusX="1.5" RadiusY="1.5" Fill="{ThemeResource AccentFillColorDefaultBrush}" Visibility="{Binding RemotePill}"/>
                    <FontIcon Grid.Column="1" Glyph="{Binding RemoteGlyph}" Foreground="{Binding RemoteIcon}"/>
                    <TextBlock Grid.Column="2" TextTrimming="CharacterEllipsis" Text="{Binding RemoteName}"/>
                    <TextBlock Grid.Column="3" Text="{Binding RemoteSize}"/>
                    <TextBlock Grid.Column="4" Text="{Binding RemoteMeta}" ToolTipService.ToolTip="{Binding RemoteModified}"/>
                </Grid>
                <Border Grid.Column="1" Padding="4" CornerRadius="10" VerticalAlignment="Center"
                        Background="{Binding StateBack}" Visibility="{Binding StateVisible}" ToolTipService.ToolTip="{Binding StateTip}">
                    <FontIcon FontSize="12" Glyph="{Binding StateGlyph}" Foreground="{Binding StateFore}"/>
                </Border>
                <Grid ColumnSpacing="8" Visibility="{Binding HasLocal}">
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width="Auto"/>
                        <ColumnDefinition Width="Auto"/>
                        <ColumnDefinition Width="*"/>
                        <ColumnDefinition Width="Auto"/>
                        <ColumnDefinition Width="Auto"/>
                    </Grid.ColumnDefinitions>
                    <TextBlock Grid.ColumnSpan="5" Opacity="0.5" Visibility="{Binding LocalGhost}"/>
                    <Rectangle Width="3" RadiusX="1.5" RadiusY="1.5" Fill="{ThemeResource AccentFillColorDefaultBrush}" Visibility="{Binding LocalPill}"/>
                    <FontIcon Grid.Column="1" Glyph="{Binding LocalGlyph}" Foreground="{Binding LocalIcon}"/>
                    <TextBlock Grid.Column="2" TextTrimming="CharacterEllipsis" Text="{Binding LocalName}"/>
                    <TextBlock Grid.Column="3" Text="{Binding LocalSize}"/>
                    <TextBlock Grid.Column="4" Text="{Binding LocalMeta}" ToolTipService.ToolTip="{Binding LocalModified}"/>
                </Grid>
            </Grid>
            """;

        /// <summary>
        /// Adds the default presentation namespace so the bodies can use unprefixed element names;
        /// the result is cast to DataTemplate, so a body whose root parses to another type throws
        /// here.
        /// </summary>
        private static DataTemplate LoadTemplate(string body) =>
            (DataTemplate)XamlReader.Load(
                "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" + body + "</DataTemplate>");

        /// <summary>Template for a matched Local/Remote pair row.</summary>
        internal static DataTemplate CreatePairTemplate() => LoadTemplate(PairTemplateBody);

        /// <summary>
        /// Replaces every queue row on each call instead of updating rows in place, so row identity
        /// is not kept between publishes.
        /// </summary>
        public void PublishRows(IEnumerable<TransferSnapshot> rows) =>
            writeQueue(() =>
            {
                queue.Clear();
                foreach (TransferSnapshot row in rows)
                    queue.Add(new TransferRow
                    {
                        Name = row.Name,
                        Glyph = row.Upload ? "↑" : "↓",
                        GlyphBrush = Brush(row.Upload ? Hex("#60CDFF") : Hex("#6CCB5F")),
                        Percent = row.Percent,
                        Status = row.Status
                    });
            });

        public void RecordHistory(TransferHistory.Entry entry) =>
            writeHistory(() =>
            {
                // An entry is undoable when it names an undo directory or a non-empty list of undo
                // files; a null directory with an empty file list gives false.
                bool hasUndo = entry.UndoDirectory != null || entry.UndoFiles is { Count: > 0 };
                // Inserting at 0 keeps the newest entry first, matching the insert into
                // provider.History below.
                history.Insert(0, new HistoryRow
                {
                    When = entry.When,
                    Description = entry.Description,
                    Kept = entry.Kept,
                    UndoLabel = entry.UndoLabel ?? "Undo",
                    CanUndo = hasUndo,
                    IsUpload = entry.IsUpload,
                    DirBrush = Brush(entry.IsUpload ? Hex("#60CDFF") : Hex("#6CCB5F"))
                });
                // The entry is first removed, then reinserted at 0, so an entry recorded twice
                // appears once in provider.History at the top; the row list is then cut to 200,
                // dropping the oldest row once a 201st arrives.
                provider.History.Remove(entry);
                provider.History.Insert(0, entry);
                while (history.Count > 200) history.RemoveAt(history.Count - 1);
            });

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            // Requires the sender's Tag to be a HistoryRow, which the template's Tag binding
            // supplies, and ignores rows already marked not undoable.
            if (sender is not FrameworkElement { Tag: HistoryRow row } || !row.CanUndo) return;
            // Reference equality finds this exact row object, so two rows with identical text are
            // not confused.
            int index = history.FindIndex(r => ReferenceEquals(r, row));
            // The index is valid for provider.History only while both lists share order; an index
            // past its end returns without undoing anything.
            if (index < 0 || index >= provider.History.Count) return;
            TransferHistory.Entry entry = provider.History[index];
            // The entry is undone before the row is changed, and the label is reread from the
            // entry afterwards so any label the undo sets is picked up.
            provider.UndoTransfer(entry);
            writeHistory(() =>
            {
                row.CanUndo = false;
                row.UndoLabel = entry.UndoLabel ?? "Undo";
                row.Kept = "Discarded";
            });
        }

        /// <summary>
        /// Runs as containers are realized or recycled, so the same Button can be seen many times.
        /// </summary>
        private void HistoryList_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
        {
            if (args.ItemContainer?.ContentTemplateRoot is not Grid root) return;
            foreach (Button undo in root.Children.OfType<Button>())
            {
                // Removing before adding keeps a single Click handler on a recycled button, so one
                // click triggers one undo.
                undo.Click -= Undo_Click;
                undo.Click += Undo_Click;
            }
        }

        private void InitializeTransferLog()
        {
            // The undo list shows the transfer queue using the queue template, not the history
            // template.
            HistoryList.ItemTemplate = LoadTemplate(HistoryTemplateBody);
            UndoList.ItemTemplate = LoadTemplate(QueueTemplateBody);
            // The history handler is attached only when HistoryList is a ListViewBase, since
            // ContainerContentChanging is defined there.
            if (HistoryList is ListViewBase historyView)
                historyView.ContainerContentChanging += HistoryList_ContainerContentChanging;

            HistoryList.ItemsSource = history;
            UndoList.ItemsSource = queue;

            // Clearing after binding empties any rows that were added before initialization.
            history.Clear();
            queue.Clear();
        }
    }
}
