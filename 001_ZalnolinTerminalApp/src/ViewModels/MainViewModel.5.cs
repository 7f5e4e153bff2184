/*
 * Observable window-wide settings of the main view model, each written out as a property whose
 * setter follows one pattern: return early when the value is unchanged, otherwise raise
 * PropertyChanging for the property and for the derived properties listed with it, store the
 * value, then raise PropertyChanged in the same order. Several setters run a hook between storing
 * and notifying: it syncs the draw-tool buttons, pushes the trade-line flag to every chart tab, or
 * fires PanelsChanged after correcting the lower-left tab. OnSelectedChartChanged moves the
 * PropertyChanged subscription and the IsActive flag from the previous chart tab to the new one.
 * Commands are built on first read and cached in the private fields below.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zalnolin.Terminal.App.ViewModels.Trading;
using Zalnolin.Terminal.Charts;
using Zalnolin.Terminal.Core.Market;

namespace Zalnolin.Terminal.App.ViewModels;

/// <summary>
/// Holds the whole window state. <see cref="Charts"/> is the tab strip itself,
/// one entry per chart tab; the drawing tool and the panel toggles are shared
/// by every tab.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Backing fields for the lazily built commands. Each stays null until its command property is
    /// first read, and is reused after that, so every binding gets the same command instance.
    /// </summary>
    private RelayCommand? _toggleSoundsCommand;
    private RelayCommand<SymbolInfo>? _newAlertCommand;
    private RelayCommand<string>? _orderAtMenuPriceCommand;
    private RelayCommand? _alertAtMenuPriceCommand;
    private RelayCommand? _refreshChartCommand;
    private AsyncRelayCommand? _saveChartPictureCommand;

    public bool IsLine
    {
        get => _isLine;
        set
        {
            // An unchanged value returns before any event, so a binding that writes back the value
            // it just read raises no notifications and cannot loop.
            if (_isLine == value)
            {
                return;
            }

            OnPropertyChanging(nameof(IsLine));
            _isLine = value;
            OnPropertyChanged(nameof(IsLine));
        }
    }

    public bool Tiled
    {
        get => _tiled;
        set
        {
            if (_tiled == value)
            {
                return;
            }

            OnPropertyChanging(nameof(Tiled));
            // TiledCharts is announced together with Tiled, so views bound to it re-read it when
            // the flag flips.
            OnPropertyChanging(nameof(TiledCharts));
            _tiled = value;
            OnPropertyChanged(nameof(Tiled));
            OnPropertyChanged(nameof(TiledCharts));
        }
    }

    /// <summary>The active UI theme — "system", "dark" or "light".</summary>
    public string Theme
    {
        get => _theme;
        // Tells the compiler that _theme is non-null once the setter has run, so assigning Theme
        // in a constructor satisfies nullable analysis for the field.
        [MemberNotNull(nameof(_theme))]
        set
        {
            if (_theme == value)
            {
                return;
            }

            // The three ThemeIs flags are announced with Theme. For example, going from "dark" to
            // "light" lets views bound to both the dark and the light flag refresh in one change.
            OnPropertyChanging(nameof(Theme));
            OnPropertyChanging(nameof(ThemeIsSystem));
            OnPropertyChanging(nameof(ThemeIsDark));
            OnPropertyChanging(nameof(ThemeIsLight));
            _theme = value;
            OnPropertyChanged(nameof(Theme));
            OnPropertyChanged(nameof(ThemeIsSystem));
            OnPropertyChanged(nameof(ThemeIsDark));
            OnPropertyChanged(nameof(ThemeIsLight));
        }
    }
    /// <summary>The drawing tool currently in hand. One tool for every chart;
    /// its toolbar button is shown checked.</summary>
    public ObjectKind? DrawTool
    {
        get => _drawTool;
        set
        {
            if (_drawTool == value)
            {
                return;
            }

            OnPropertyChanging(nameof(DrawTool));
            _drawTool = value;
            // The hook runs before PropertyChanged, so when listeners hear of the new tool the
            // toolbar button check states already match it.
            OnDrawToolChanged(value);
            OnPropertyChanged(nameof(DrawTool));

        }
    }

    /// <summary>
    /// Whether trade lines are drawn; the value is pushed to every chart tab.
    /// </summary>
    public bool ShowTradeLines
    {
        get => _showTradeLines;
        set
        {
            if (_showTradeLines == value)
            {
                return;
            }

            OnPropertyChanging(nameof(ShowTradeLines));
            _showTradeLines = value;
            // The new flag reaches every open tab's chart model before ShowTradeLines itself is
            // announced.
            OnShowTradeLinesChanged(value);
            OnPropertyChanged(nameof(ShowTradeLines));

        }
    }

    /// <summary>
    /// Adds / removes the Market Watch (left) pane.
    /// </summary>
    public bool ShowMarketWatch
    {
        get => _showMarketWatch;
        set
        {
            if (_showMarketWatch == value)
            {
                return;
            }

            OnPropertyChanging(nameof(ShowMarketWatch));
            OnPropertyChanging(nameof(ShowLeftPanel));
            _showMarketWatch = value;
            // PanelsChanged fires from the hook before the ShowMarketWatch and ShowLeftPanel
            // change events are raised.
            OnShowMarketWatchChanged(value);
            OnPropertyChanged(nameof(ShowMarketWatch));
            OnPropertyChanged(nameof(ShowLeftPanel));

        }
    }

    /// <summary>
    /// Whether the lower-left band shows the navigator. Together with
    /// <see cref="ShowDataWindow"/> it decides the lower-left layout; panel
    /// changes fire <c>PanelsChanged</c>.
    /// </summary>
    public bool ShowNavigator
    {
        get => _showNavigator;
        set
        {
            if (_showNavigator == value)
            {
                return;
            }

            OnPropertyChanging(nameof(ShowNavigator));
            // Hiding or showing the navigator can change ShowLowerLeft, ShowLeftPanel and
            // NavigatorInFront as well, so all three are announced.
            OnPropertyChanging(nameof(ShowLowerLeft));
            OnPropertyChanging(nameof(ShowLeftPanel));
            OnPropertyChanging(nameof(NavigatorInFront));
            _showNavigator = value;
            // The hook corrects LowerLeftTab first and only then fires PanelsChanged.
            OnShowNavigatorChanged(value);
            OnPropertyChanged(nameof(ShowNavigator));
            OnPropertyChanged(nameof(ShowLowerLeft));
            OnPropertyChanged(nameof(ShowLeftPanel));
            OnPropertyChanged(nameof(NavigatorInFront));

        }
    }

    /// <summary>
    /// Whether the lower-left band shows the data window. Together with
    /// <see cref="ShowNavigator"/> it decides the lower-left layout.
    /// </summary>
    public bool ShowDataWindow
    {
        get => _showDataWindow;
        set
        {
            if (_showDataWindow == value)
            {
                return;
            }

            OnPropertyChanging(nameof(ShowDataWindow));
            // Mirrors the ShowNavigator setter, but announces DataWindowInFront instead of
            // NavigatorInFront.
            OnPropertyChanging(nameof(ShowLowerLeft));
            OnPropertyChanging(nameof(ShowLeftPanel));
            OnPropertyChanging(nameof(DataWindowInFront));
            _showDataWindow = value;
            OnShowDataWindowChanged(value);
            OnPropertyChanged(nameof(ShowDataWindow));
            OnPropertyChanged(nameof(ShowLowerLeft));
            OnPropertyChanged(nameof(ShowLeftPanel));
            OnPropertyChanged(nameof(DataWindowInFront));

        }
    }

    /// <summary>
    /// Whether the Toolbox is drawn (and whether it claims its column in the grid).
    /// </summary>
    public bool ShowToolbox
    {
        get => _showToolbox;
        set
        {
            if (_showToolbox == value)
            {
                return;
            }

            OnPropertyChanging(nameof(ShowToolbox));
            _showToolbox = value;
            // The hook only fires PanelsChanged. Unlike the other panels, no derived property is
            // announced here.
            OnShowToolboxChanged(value);
            OnPropertyChanged(nameof(ShowToolbox));

        }
    }

    public bool ShowToolbar
    {
        get => _showToolbar;
        set
        {
            if (_showToolbar == value)
            {
                return;
            }

            OnPropertyChanging(nameof(ShowToolbar));
            _showToolbar = value;
            OnPropertyChanged(nameof(ShowToolbar));
        }
    }

    public bool ShowStatusBar
    {
        get => _showStatusBar;
        set
        {
            if (_showStatusBar == value)
            {
                return;
            }

            OnPropertyChanging(nameof(ShowStatusBar));
            _showStatusBar = value;
            OnPropertyChanged(nameof(ShowStatusBar));
        }
    }

    public bool FullScreen
    {
        get => _fullScreen;
        set
        {
            if (_fullScreen == value)
            {
                return;
            }

            OnPropertyChanging(nameof(FullScreen));
            _fullScreen = value;
            OnPropertyChanged(nameof(FullScreen));
        }
    }

    public int LowerLeftTab
    {
        get => _lowerLeftTab;
        set
        {
            if (_lowerLeftTab == value)
            {
                return;
            }

            OnPropertyChanging(nameof(LowerLeftTab));
            // Switching the lower-left tab changes which panel is in front, so both front flags
            // are announced along with the index.
            OnPropertyChanging(nameof(NavigatorInFront));
            OnPropertyChanging(nameof(DataWindowInFront));
            _lowerLeftTab = value;
            OnPropertyChanged(nameof(LowerLeftTab));
            OnPropertyChanged(nameof(NavigatorInFront));
            OnPropertyChanged(nameof(DataWindowInFront));
        }
    }

    public bool Scanning
    {
        get => _scanning;
        set
        {
            if (_scanning == value)
            {
                return;
            }

            OnPropertyChanging(nameof(Scanning));
            _scanning = value;
            OnPropertyChanged(nameof(Scanning));
        }
    }

    public bool OneClickEnabled
    {
        get => _oneClickEnabled;
        set
        {
            if (_oneClickEnabled == value)
            {
                return;
            }

            OnPropertyChanging(nameof(OneClickEnabled));
            _oneClickEnabled = value;
            OnPropertyChanged(nameof(OneClickEnabled));
        }
    }

    public bool ShowTradePanel
    {
        get => _showTradePanel;
        set
        {
            if (_showTradePanel == value)
            {
                return;
            }

            OnPropertyChanging(nameof(ShowTradePanel));
            _showTradePanel = value;
            OnPropertyChanged(nameof(ShowTradePanel));
        }
    }

    public string Notice
    {
        get => _notice;
        set
        {
            if (_notice == value)
            {
                return;
            }

            OnPropertyChanging(nameof(Notice));
            // HasNotice is announced with Notice, so a view bound to it updates whenever the text
            // changes, including changes to or from an empty string.
            OnPropertyChanging(nameof(HasNotice));
            _notice = value;
            OnPropertyChanged(nameof(Notice));
            OnPropertyChanged(nameof(HasNotice));
        }
    }

    public ResultTone NoticeTone
    {
        get => _noticeTone;
        set
        {
            // The default comparer for the enum gives plain value equality, so setting the same
            // tone again raises nothing.
            if (EqualityComparer<ResultTone>.Default.Equals(_noticeTone, value))
            {
                return;
            }

            OnPropertyChanging(nameof(NoticeTone));
            // The three Notice tone flags are announced together. A change such as Success to
            // Refused can flip two of them at once.
            OnPropertyChanging(nameof(NoticeSuccess));
            OnPropertyChanging(nameof(NoticeRefused));
            OnPropertyChanging(nameof(NoticeUnknown));
            _noticeTone = value;
            OnPropertyChanged(nameof(NoticeTone));
            OnPropertyChanged(nameof(NoticeSuccess));
            OnPropertyChanged(nameof(NoticeRefused));
            OnPropertyChanged(nameof(NoticeUnknown));
        }
    }

    public bool UpdateReady
    {
        get => _updateReady;
        set
        {
            if (_updateReady == value)
            {
                return;
            }

            OnPropertyChanging(nameof(UpdateReady));
            _updateReady = value;
            OnPropertyChanged(nameof(UpdateReady));
        }
    }

    public string UpdateVersion
    {
        get => _updateVersion;
        set
        {
            if (_updateVersion == value)
            {
                return;
            }

            OnPropertyChanging(nameof(UpdateVersion));
            _updateVersion = value;
            OnPropertyChanged(nameof(UpdateVersion));
        }
    }

    public string CurrentProfile
    {
        get => _currentProfile;
        set
        {
            if (_currentProfile == value)
            {
                return;
            }

            OnPropertyChanging(nameof(CurrentProfile));
            // ProfileText is announced with CurrentProfile, so any text bound to it follows a
            // profile switch.
            OnPropertyChanging(nameof(ProfileText));
            _currentProfile = value;
            OnPropertyChanged(nameof(CurrentProfile));
            OnPropertyChanged(nameof(ProfileText));
        }
    }

    public bool HasProfiles
    {
        get => _hasProfiles;
        set
        {
            if (_hasProfiles == value)
            {
                return;
            }

            OnPropertyChanging(nameof(HasProfiles));
            _hasProfiles = value;
            OnPropertyChanged(nameof(HasProfiles));
        }
    }

    public bool HasTemplates
    {
        get => _hasTemplates;
        set
        {
            if (_hasTemplates == value)
            {
                return;
            }

            OnPropertyChanging(nameof(HasTemplates));
            _hasTemplates = value;
            OnPropertyChanged(nameof(HasTemplates));
        }
    }

    /// <summary>
    /// Either side may be null, for example when nothing was selected before or the selection was
    /// cleared. The old tab is unsubscribed before the new one is subscribed. Without the -=, every
    /// reselection of a tab would add another handler and OnChartPropertyChanged would run several
    /// times per change. RefreshToolbar runs in every case, so the toolbar always reflects the
    /// newly selected tab.
    /// </summary>
    private void OnSelectedChartChanged(ChartTabViewModel? oldValue, ChartTabViewModel? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.PropertyChanged -= OnChartPropertyChanged;
            oldValue.IsActive = false;
        }

        if (newValue is not null)
        {
            newValue.PropertyChanged += OnChartPropertyChanged;
            newValue.IsActive = true;
        }

        RefreshToolbar();
    }

    /// <summary>
    /// Each button ends up checked exactly when its Kind equals the new tool. Picking a tool
    /// therefore checks its button and unchecks whichever one was checked before.
    /// </summary>
    private void OnDrawToolChanged(ObjectKind? value)
    {
        foreach (var button in DrawToolButtons)
        {
            button.IsChecked = button.Kind == value;
        }
    }

    /// <summary>
    /// Writes the flag into the Model of each tab in Charts at the moment of the change.
    /// </summary>
    private void OnShowTradeLinesChanged(bool value)
    {
        foreach (var tab in Charts)
        {
            tab.Model.ShowTradeLines = value;
        }
    }

    /// <summary>
    /// The null-conditional call does nothing when no handler is attached to PanelsChanged.
    /// </summary>
    private void OnShowMarketWatchChanged(bool value)
    {
        PanelsChanged?.Invoke();
    }

    /// <summary>
    /// FixLowerLeftTab runs before PanelsChanged, so handlers see the corrected tab index rather
    /// than one that points at a panel that is now hidden.
    /// </summary>
    private void OnShowNavigatorChanged(bool value)
    {
        FixLowerLeftTab();
        PanelsChanged?.Invoke();
    }

    private void OnShowDataWindowChanged(bool value)
    {
        FixLowerLeftTab();
        PanelsChanged?.Invoke();
    }

    private void OnShowToolboxChanged(bool value)
    {
        PanelsChanged?.Invoke();
    }

    /// <summary>
    /// Each ??= builds the command on the first read and returns the cached one afterwards. No
    /// CanExecute delegate is given, so the command can always execute.
    /// </summary>
    public IRelayCommand ToggleSoundsCommand =>
        _toggleSoundsCommand ??= new RelayCommand(ToggleSounds);

    /// <summary>
    /// The typed command passes its SymbolInfo parameter on to NewAlert.
    /// </summary>
    public IRelayCommand<SymbolInfo> NewAlertCommand =>
        _newAlertCommand ??= new RelayCommand<SymbolInfo>(NewAlert);

    /// <summary>
    /// The string command parameter is handed to OrderAtMenuPrice unchanged.
    /// </summary>
    public IRelayCommand<string> OrderAtMenuPriceCommand =>
        _orderAtMenuPriceCommand ??= new RelayCommand<string>(OrderAtMenuPrice);

    public IRelayCommand AlertAtMenuPriceCommand =>
        _alertAtMenuPriceCommand ??= new RelayCommand(AlertAtMenuPrice);

    public IRelayCommand RefreshChartCommand =>
        _refreshChartCommand ??= new RelayCommand(RefreshChart);

    /// <summary>
    /// The async command awaits SaveChartPicture. With the toolkit's default settings it cannot be
    /// started again while a save is still running.
    /// </summary>
    public IAsyncRelayCommand SaveChartPictureCommand =>
        _saveChartPictureCommand ??= new AsyncRelayCommand(SaveChartPicture);

}
