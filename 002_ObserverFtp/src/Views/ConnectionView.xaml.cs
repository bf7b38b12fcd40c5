using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Markup;
using ObserverFtp.Core;
using ObserverFtp.Core.Compare;
using System.Diagnostics;
using ObserverFtp.Core.Filter;
using ObserverFtp.Core.Ftp;
using ObserverFtp.Core.History;
using ObserverFtp.Core.Sessions;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace ObserverFtp.Views;

public sealed partial class ConnectionView : UserControl, IComponentConnector
{
    sealed record Crumb(string Label, string Path)
    {
        public override string ToString() => Label;
    }

    public void Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
            case 2: ((KeyboardAccelerator)target).Invoked += OnJumpAccelerator; break;
            case 3: ((KeyboardAccelerator)target).Invoked += OnRefreshAccelerator; break;
            case 4: InfoBand = (Grid)target; break;
            case 5: ProblemBand = (Grid)target; break;
            case 6: LocalStatus = (TextBlock)target; break;
            case 7: RemoteStatus = (TextBlock)target; break;
            case 8: BottomTabs = (SelectorBar)target; BottomTabs.SelectionChanged += OnBottomTab; break;
            case 9: DetailsPanel = (Grid)target; break;
            case 10: TransfersPanel = (Grid)target; break;
            case 11: HistoryPanel = (Grid)target; break;
            case 12: HistoryEmpty = (TextBlock)target; break;
            case 13: HistoryList = (ListView)target; break;
            case 19: ((Button)target).Click += OnUndo; break;
            case 20: TransfersEmpty = (TextBlock)target; break;
            case 21: TransfersList = (ListView)target; break;
            case 28: FactsGrid = (Grid)target; break;
            case 29: DetailNote = (TextBlock)target; break;
            case 30: LocalFacts = (Grid)target; break;
            case 31: FactsGlyph = (Border)target; break;
            case 32: RemoteFacts = (Grid)target; break;
            case 33: FactsGlyphIcon = (FontIcon)target; break;
            case 34: DetailName = (TextBlock)target; break;
            case 35: VerdictChip = (Border)target; break;
            case 36: DetailActions = (StackPanel)target; break;
            case 37: VerdictIcon = (FontIcon)target; break;
            case 38: VerdictText = (TextBlock)target; break;
            case 39: CompareTab = (SelectorBarItem)target; break;
            case 40: TransfersTab = (SelectorBarItem)target; break;
            case 41: HistoryTab = (SelectorBarItem)target; break;
            case 42:
                FileList = (ListView)target;
                FileList.DragItemsStarting += OnDragItemsStarting;
                FileList.DragOver += OnDragOver;
                FileList.Drop += OnDrop;
                FileList.DoubleTapped += OnListDoubleTapped;
                FileList.RightTapped += OnListRightTapped;
                break;
            case 43: ListMessage = (TextBlock)target; break;
            case 44: Overlay = (Grid)target; break;
            case 45: OverlayRing = (ProgressRing)target; break;
            case 46: OverlayText = (TextBlock)target; break;
            case 47: OverlayButtons = (StackPanel)target; break;
            case 48: ((Button)target).Click += OnReconnect; break;
            case 49: ((Button)target).Click += OnEditSite; break;
            case 50: LocalMissingPanel = (Grid)target; break;
            case 51: RemoteMissingPanel = (Grid)target; break;
            case 52: RemoteMissingText = (TextBlock)target; break;
            case 53: ((Button)target).Click += OnCreateMissingRemote; break;
            case 54: RemoteMissingUpload = (Button)target; ((Button)target).Click += OnUploadMissingRemote; break;
            case 55: LocalMissingText = (TextBlock)target; break;
            case 56: ((Button)target).Click += OnCreateMissingLocal; break;
            case 57: LocalMissingDownload = (Button)target; ((Button)target).Click += OnDownloadMissingLocal; break;
            case 60:
                {
                    Grid element = (Grid)target;
                    element.PointerEntered += OnCellEntered;
                    element.PointerExited += OnCellExited;
                }
                break;
            case 61:
                {
                    Grid element = (Grid)target;
                    element.PointerEntered += OnCellEntered;
                    element.PointerExited += OnCellExited;
                }
                break;
            case 78: LocalHeader = (Grid)target; break;
            case 79: RemoteHeader = (Grid)target; break;
            case 80: RemoteCrumbs = (BreadcrumbBar)target; RemoteCrumbs.ItemClicked += OnRemoteCrumb; break;
            case 81: LinkToggle = (ToggleButton)target; LinkToggle.Click += OnLinkClick; break;
            case 82: LocalCrumbs = (BreadcrumbBar)target; LocalCrumbs.ItemClicked += OnLocalCrumb; break;
            case 83: RemoteFilter = (TextBox)target; RemoteFilter.TextChanged += OnFilterChanged; RemoteFilter.KeyDown += OnFilterKeyDown; break;
            case 84: ServerTitle = (TextBlock)target; break;
            case 85: ProtocolChip = (TextBlock)target; break;
            case 86: ConnectedDot = (Microsoft.UI.Xaml.Shapes.Ellipse)target; break;
            case 87: LocalFilter = (TextBox)target; LocalFilter.TextChanged += OnFilterChanged; LocalFilter.KeyDown += OnFilterKeyDown; break;
            case 88: ProblemText = (TextBlock)target; break;
            case 89: ((Button)target).Click += OnProblemClose; break;
            case 90: ((Button)target).Click += OnInfoClose; break;
            case 91: InfoTitle = (Microsoft.UI.Xaml.Documents.Run)target; break;
            case 92: InfoMessage = (Microsoft.UI.Xaml.Documents.Run)target; break;
            case 93: JumpBox = (AutoSuggestBox)target; JumpBox.TextChanged += OnJumpTextChanged; JumpBox.SuggestionChosen += OnJumpChosen; JumpBox.QuerySubmitted += OnJumpSubmitted; break;
            case 94: UploadButton = (Button)target; ((Button)target).Click += OnUploadChanges; break;
            case 95: DownloadButton = (Button)target; ((Button)target).Click += OnDownloadChanges; break;
            case 96: ThemeButton = (Button)target; ((Button)target).Click += OnTheme; break;
            case 97: ((MenuFlyoutItem)target).Click += OnEditSite; break;
            case 98: ((MenuFlyoutItem)target).Click += OnRefresh; break;
            case 99: ((MenuFlyoutItem)target).Click += OnImportFileZilla; break;
            case 100: ((MenuFlyoutItem)target).Click += OnMove; break;
            case 101: ((MenuFlyoutItem)target).Click += OnReconnect; break;
            case 102: ThemeIcon = (FontIcon)target; break;
            case 103: DownloadText = (TextBlock)target; break;
            case 104: UploadText = (TextBlock)target; break;
            case 109: SitesButton = (Button)target; ((Button)target).Click += OnSitesButton; break;
            case 110: LinkCommand = (ToggleButton)target; LinkCommand.Click += OnLinkClick; break;
            case 111: CompareToggle = (ToggleButton)target; CompareToggle.Click += OnCompareToggle; break;
            case 112: TerminalButton = (Button)target; ((Button)target).Click += OnTerminal; break;
            case 113: CompareIcon = (FontIcon)target; break;
            case 114: LinkText = (TextBlock)target; break;
            default: break;
        }
        _contentLoaded = true;
    }

    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2609")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
    {
        global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
        switch (connectionId)
        {
            case 15:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element15 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
                    ConnectionView_obj15_Bindings bindings =
                    new ConnectionView_obj15_Bindings();
                    returnValue = bindings;
                    bindings.SetDataRoot(element15.DataContext);
                    element15.DataContextChanged += bindings.DataContextChangedHandler;
                    global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element15, bindings);
                    global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element15, bindings);
                }
                break;
            case 23:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element23 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
                    ConnectionView_obj23_Bindings bindings =
                    new ConnectionView_obj23_Bindings();
                    returnValue = bindings;
                    bindings.SetDataRoot(element23.DataContext);
                    element23.DataContextChanged += bindings.DataContextChangedHandler;
                    global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element23, bindings);
                    global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element23, bindings);
                }
                break;
            case 59:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element59 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
                    ConnectionView_obj59_Bindings bindings =
                    new ConnectionView_obj59_Bindings();
                    returnValue = bindings;
                    bindings.SetDataRoot(element59.DataContext);
                    element59.DataContextChanged += bindings.DataContextChangedHandler;
                    global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element59, bindings);
                    global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element59, bindings);
                }
                break;
            case 106:
                {
                    global::Microsoft.UI.Xaml.Controls.StackPanel element106 = (global::Microsoft.UI.Xaml.Controls.StackPanel)target;
                    ConnectionView_obj106_Bindings bindings =
                    new ConnectionView_obj106_Bindings();
                    returnValue = bindings;
                    bindings.SetDataRoot(element106.DataContext);
                    element106.DataContextChanged += bindings.DataContextChangedHandler;
                    global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element106, bindings);
                    global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element106, bindings);
                }
                break;
        }
        return returnValue;
    }

    static void AddCell(string text, int col, int row, Brush brush, Grid grid, bool bold = false, double size = 13)
    {
        TextBlock tb = new() { Text = text, Foreground = brush, FontSize = size, TextTrimming = TextTrimming.CharacterEllipsis };
        if (bold) tb.FontWeight = FontWeights.SemiBold;
        Grid.SetColumn(tb, col); Grid.SetRow(tb, row);
        grid.Children.Add(tb);
    }

    internal static bool IsDiffable(FilePair p) => !p.IsFolder && p.State is PairState.Different or PairState.ChangedBoth;

    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2609")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    private static partial class XamlBindingSetters
    {
        public static void Set_Microsoft_UI_Xaml_FrameworkElement_Tag(global::Microsoft.UI.Xaml.FrameworkElement obj, object value, string targetNullValue)
        {
            if (value == null && targetNullValue != null)
                value = global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(object), targetNullValue);
            obj.Tag = value;
        }

        public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(global::Microsoft.UI.Xaml.Controls.TextBlock obj, string value, string targetNullValue)
        {
            if (value == null && targetNullValue != null)
                value = targetNullValue;
            obj.Text = value ?? global::System.String.Empty;
        }

        public static void Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(global::Microsoft.UI.Xaml.Controls.ContentControl obj, object value, string targetNullValue)
        {
            if (value == null && targetNullValue != null)
                value = global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(object), targetNullValue);
            obj.Content = value;
        }

        public static void Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(global::Microsoft.UI.Xaml.Controls.Control obj, bool value)
        {
            obj.IsEnabled = value;
        }

        public static void Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(global::Microsoft.UI.Xaml.Controls.FontIcon obj, string value, string targetNullValue)
        {
            if (value == null && targetNullValue != null)
                value = targetNullValue;
            obj.Glyph = value ?? global::System.String.Empty;
        }

        public static void Set_Microsoft_UI_Xaml_Controls_IconElement_Foreground(global::Microsoft.UI.Xaml.Controls.IconElement obj, global::Microsoft.UI.Xaml.Media.Brush value, string targetNullValue)
        {
            if (value == null && targetNullValue != null)
                value = (global::Microsoft.UI.Xaml.Media.Brush)global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Brush), targetNullValue);
            obj.Foreground = value;
        }

        public static void Set_Microsoft_UI_Xaml_Controls_Primitives_RangeBase_Value(global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase obj, double value)
        {
            obj.Value = value;
        }
    }
};
