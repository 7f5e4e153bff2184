using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zalnolin.Terminal.App.Controls;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.App.ViewModels;
using Zalnolin.Terminal.App.ViewModels.Trading;

namespace Zalnolin.Terminal.App.Views;

public partial class MainWindow : Window, ITradeDialogs
{
    private readonly UiTicker _ticker;
    // Below this width the chrome compresses (compact: narrower panels, tighter ribbon).
    internal const double CompactWidth = 1260;
    private WindowState _beforeFullScreen;

    // Open non-modal owned windows; modal dialogs go through ShowDialog.
    public List<Window> TradeWindows { get; } = new();

    // Panel widths are preserved across toggles: a hidden panel goes to
    // width/height 0 and restores to what the user had set, not to a fixed
    // default.
    private GridLength _leftWidth = new(372);
    private GridLength _lowerHeight = new(210);
    private GridLength _toolboxHeight = new(232);

    // Designer-only.
    public MainWindow() => InitializeComponent();

    public MainWindow(MainViewModel vm, bool startTimer = true, bool fitToScreen = true)
    {
        InitializeComponent();
        ChartTabs.ItemTemplate = new FuncDataTemplate<ChartTabViewModel>((_, _) => BuildChartTabClose());
        ChartTiles.ItemTemplate = new FuncDataTemplate<ChartTabViewModel>((_, _) => BuildChartTile(null!));
        AccessList.ItemTemplate = new FuncDataTemplate<AccessRow>((_, _) => BuildAccessServerRow());
        DataContext = vm;
        // The ViewModel resolves a chart tab to its live view's right edge
        // for the time axis.
        vm.ChartPlotRight = tab => ViewFor(tab)?.PlotRight;
        vm.Dialogs = this;
        vm.IndicatorPalette = () =>
        {
            var theme = ChartThemes.For(ActualThemeVariant);
            return [.. theme.IndicatorColors.Select(c => $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}")];
        };

        vm.WindowInfo = () => new WindowInfo(Width, Height,
            WindowState == WindowState.Maximized, vm.Theme);
        // Workspace state is applied here before first paint, so the restored
        // theme and window geometry don't flicker from defaults.
        if (vm.RestoredWorkspace is { } ws)
        {
            if (ws.Theme is { } theme)
            {
                // Any theme value other than dark or light falls back to system.
                vm.Theme = theme is "dark" or "light" ? theme : "system";
                ApplyTheme(vm.Theme);
            }
            // Saved sizes below 800x500 are ignored and the default size is kept.
            if (ws.Width >= 800 && ws.Height >= 500) { Width = ws.Width; Height = ws.Height; }
            if (ws.Maximized) WindowState = WindowState.Maximized;
        }
        // A first run (no workspace at all) fills the screen; a restored
        // session keeps its saved state.
        bool firstStart = vm.RestoredWorkspace == null;
        // Runs on Opened because the screen, its working area and its scaling are only known once
        // the window is shown.
        if (fitToScreen) Opened += (_, _) => FitToScreen(firstStart);
        SizeChanged += (_, e) => UpdateDensity(e.NewSize.Width);

        vm.PanelsChanged += LayoutPanels;
        LayoutPanels();
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.FullScreen)) ApplyFullScreen(vm.FullScreen);
            else if (e.PropertyName == nameof(MainViewModel.Theme)) ApplyTheme(vm.Theme);
        };

        // Click anywhere on a chart (even empty space) to select it.
        ChartTiles.AddHandler(PointerPressedEvent, (_, e) =>
        {
            // Walks up from the clicked element to the first ancestor bound to a chart tab, so
            // clicks on empty chart areas still select it.
            for (var c = e.Source as Visual; c != null; c = c.GetVisualParent())
                if (c is { DataContext: ChartTabViewModel tab }) { vm.SelectedChart = tab; break; }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        // Right-click on a chart opens the chart context menu.
        AddHandler(Control.ContextRequestedEvent, OnChartContextRequested,
            RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);

        // Saved on Closing, while the window's size and state can still be read through
        // WindowInfo.
        Closing += (_, _) => vm.SaveWorkspace();

        _ticker = new UiTicker(vm);
        _ticker.Frame += OnFrame;
        if (startTimer) _ticker.Start();
        // The ticker is told when the window gains or loses focus.
        Activated += (_, _) => _ticker.SetActive(true);
        Deactivated += (_, _) => _ticker.SetActive(false);
        // The ticker is disposed before the handle, so no frame fires while the handle is being
        // released.
        Closed += async (_, _) =>
        {
            _ticker.Dispose();
            await vm.Handle.DisposeAsync();
        };
    }

    public MainViewModel? ViewModel => DataContext as MainViewModel;
    public UiTicker Ticker => _ticker;

    // Per tick, only live views whose window hosts us draw.
    private void OnFrame()
    {
        // ChartView.Live holds views from every window; only the ones hosted by this window are
        // drawn here.
        foreach (var view in ChartView.Live)
            if (TopLevel.GetTopLevel(view) == this) view.OnFrame();
        var vm = ViewModel;
        if (vm != null && vm.ShowDataWindow)
            vm.DataWindow.Update(vm.SelectedChart, ChartThemes.For(ActualThemeVariant));
    }

    private ChartView? ViewFor(ChartTabViewModel tab)
    {
        foreach (var view in ChartView.Live)
            if (ReferenceEquals(view.DataContext, tab) && view.IsEffectivelyVisible) return view;
        return null;
    }

    // The two ticket windows: non-modal owned windows tracked in TradeWindows.
    public void ShowOrder(OrderTicketViewModel vm) => ShowTradeWindow(new OrderWindow(vm), vm);
    public void ShowEdit(TradeEditViewModel vm) => ShowTradeWindow(new TradeEditWindow(vm), vm);

    private void ShowTradeWindow(Window w, ILiveQuoteTarget vm)
    {
        TradeWindows.Add(w);
        // On close the window leaves TradeWindows and its ticket stops receiving live quotes.
        w.Closed += (_, _) => { TradeWindows.Remove(w); ViewModel?.Detach(vm); };
        w.Show(this);
    }

    // Thin modal pass-throughs.
    public async Task<bool> ConfirmAsync(ConfirmRequest request) =>
        await new ConfirmWindow { DataContext = request }.ShowDialog<bool>(this);

    public void ShowIndicators(IndicatorListViewModel vm)
    {
        var w = new IndicatorsWindow { DataContext = vm };
        TradeWindows.Add(w);
        w.Closed += (_, _) => TradeWindows.Remove(w);
        w.Show(this);
    }

    public async Task<string?> AskTextAsync(string title, string label, string initial) =>
        await new PromptWindow(title, label, initial).ShowDialog<string>(this);

    public void ShowShortcuts(IReadOnlyList<Shortcut> shortcuts)
    {
        var w = new ShortcutsWindow(shortcuts);
        TradeWindows.Add(w);
        w.Closed += (_, _) => TradeWindows.Remove(w);
        w.Show(this);
    }

    private void OnExit(object? sender, RoutedEventArgs e) => Close();

    // The one-click button and menu item flip their own check when clicked; once the command is
    // done (a Cancel on its confirmation included) the clicked one shows the model's value again.
    private async void OnToggleOneClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm) return;
        await vm.ToggleOneClickCommand.ExecuteAsync(null);
        (sender as Control)?.SetCurrentValue(sender is MenuItem ? MenuItem.IsCheckedProperty
            : Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, vm.OneClickEnabled);
    }

    // A lower-left header flips its own check when clicked, but its command always brings its tab
    // to the front, the one already there included, so the clicked header stays lit.
    private void OnLowerLeftHeader(object? sender, RoutedEventArgs e) =>
        (sender as Control)?.SetCurrentValue(Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, true);

    private static void ApplyTheme(string theme)
    {
        if (Application.Current is { } app)
            app.RequestedThemeVariant = theme switch
            {
                "dark" => ThemeVariant.Dark,
                "light" => ThemeVariant.Light,
                _ => ThemeVariant.Default,
            };
    }

    private async void OnOpenWebsite(object? sender, RoutedEventArgs e)
    {
        if (ViewModel?.BrokerWebsite is { } uri)
            await Launcher.LaunchUriAsync(uri);
    }

    // Opens the folder the stores write in, under LocalAppData.
    private async void OnOpenDataFolder(object? sender, RoutedEventArgs e)
    {
        var dir = WorkspaceStore.DefaultRoot;
        Directory.CreateDirectory(dir);
        await Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(dir));
    }

    public void ShowOptions(MainViewModel vm)
    {
        var w = new OptionsWindow();
        w.DataContext = vm;
        TradeWindows.Add(w);
        w.Closed += (_, _) => TradeWindows.Remove(w);
        w.Show(this);
    }

    internal void UpdateDensity(double width) => Classes.Set("compact", width < CompactWidth);

    private void FitToScreen(bool firstStart)
    {
        // Falls back to the primary screen when the window's screen cannot be found; with no
        // screen at all nothing is changed.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen == null) return;
        var wa = screen.WorkingArea;
        var k = screen.Scaling;
        if (firstStart)
        {
            // A first run has no saved geometry, so it maximizes and skips the clamping below.
            WindowState = WindowState.Maximized;
            return;
        }
        // Maximized or full-screen windows are sized by the platform, so only a Normal window is
        // clamped.
        if (WindowState != WindowState.Normal) return;
        var areaW = wa.Width / k;
        var areaH = wa.Height / k;
        // A window that already fits the working area and whose top-left corner lies on it is left
        // where the user put it.
        if (Width <= areaW && Height <= areaH && wa.Contains(Position)) return;
        Width = Math.Min(Width, areaW);
        Height = Math.Min(Height, areaH);
        // Width and Height are in DIPs while WorkingArea and Position are in device pixels, so
        // sizes are scaled by k before centring; at scaling 1.5 a 1000-wide window in a 1920 px
        // area lands at X + (1920 - 1500) / 2 = X + 210.
        Position = new PixelPoint(wa.X + (int)((wa.Width - Width * k) / 2),
                                  wa.Y + (int)((wa.Height - Height * k) / 2));
    }

    // Panel flags collapse widths/heights to 0; each splitter hides with its
    // panel.
    internal void LayoutPanels()
    {
        var vm = ViewModel;
        if (vm == null) return;

        var cols = WorkspaceGrid.ColumnDefinitions;
        Hide(cols[0], !vm.ShowLeftPanel, ref _leftWidth, l => cols[0].Width = l);
        MainSplitter.IsVisible = vm.ShowLeftPanel;

        var rows = LeftGrid.RowDefinitions;
        if (vm.ShowMarketWatch && vm.ShowLowerLeft)
        {
            // With both left panels shown, market watch takes the remaining space and the lower
            // panel keeps a fixed height.
            rows[0].Height = new GridLength(1, GridUnitType.Star);
            // Restores the remembered lower height only when the row is collapsed or star-sized,
            // so a height the user dragged is kept.
            if (!rows[2].Height.IsAbsolute || rows[2].Height.Value == 0) rows[2].Height = _lowerHeight;
        }
        else
        {
            // Remembers the lower panel's height before it becomes star or 0, so showing both
            // panels again brings back the user's height.
            if (rows[2].Height.IsAbsolute && rows[2].Height.Value > 0) _lowerHeight = rows[2].Height;
            rows[0].Height = vm.ShowMarketWatch ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            rows[2].Height = vm.ShowLowerLeft ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        }
        LeftSplitter.IsVisible = vm.ShowMarketWatch && vm.ShowLowerLeft;

        var right = RightGrid.RowDefinitions;
        Hide(right[2], !vm.ShowToolbox, ref _toolboxHeight, l => right[2].Height = l);
        ToolboxSplitter.IsVisible = vm.ShowToolbox;
    }

    private static void Hide(DefinitionBase d, bool hide, ref GridLength saved, Action<GridLength> set)
    {
        // Anything that is not a ColumnDefinition is treated as a RowDefinition.
        var current = d is ColumnDefinition c ? c.Width : ((RowDefinition)d).Height;
        if (hide)
        {
            // Only a positive absolute size is saved, so hiding an already hidden panel doesn't
            // overwrite the remembered size with 0.
            if (current.IsAbsolute && current.Value > 0) saved = current;
            set(new GridLength(0));
        }
        else if (current.IsAbsolute && current.Value == 0) set(saved);
    }

    private void ApplyFullScreen(bool on)
    {
        if (on)
        {
            // Entering full screen from full screen records Normal, so leaving restores a usable
            // state instead of staying full screen.
            _beforeFullScreen = WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState;
            WindowState = WindowState.FullScreen;
        }
        else WindowState = _beforeFullScreen;
    }

    private void OnChartContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        for (var node = e.Source as Visual; node != null; node = node.GetVisualParent())
        {
            if (node is ChartView chartView && node.DataContext is ChartTabViewModel tab)
            {
                // Price is null when the pointer position isn't available, for example when the
                // menu is opened from the keyboard.
                var price = e.TryGetPosition(chartView, out var p) ? chartView.PriceAt(p) : (double?)null;
                OpenChartMenu(chartView, tab, price);
                e.Handled = true;
                return;
            }
        }
    }

    // Binds the resource menu to the clicked chart and price, and shows it.
    // Returns the menu that was opened.
    internal ContextMenu? OpenChartMenu(ChartView view, ChartTabViewModel tab, double? price)
    {
        if (ViewModel is not { } vm) return null;
        // Returns null when the window has no view model or the ChartMenu resource is not a
        // ContextMenu.
        if (Resources["ChartMenu"] is not ContextMenu menu) return null;
        // The view model is prepared before the menu opens, so its items bind to the clicked tab
        // and price.
        vm.PrepareChartMenu(tab, price);
        menu.DataContext = vm;
        menu.Open(view);
        return menu;
    }
}
