using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.App.ViewModels.Trading;
using Zalnolin.Terminal.Charts;
using Zalnolin.Terminal.Core.Alerts;
using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.Protocol;
using Zalnolin.Terminal.Core.State;
using Zalnolin.Terminal.Core.Trading;
using Zalnolin.Terminal.Core.Units;

namespace Zalnolin.Terminal.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>The template a new chart opens with when one is saved under this name.</summary>
    public const string DefaultTemplate = "default";

    private readonly PriceAlertBook _alertBook;
    private readonly ChartObjectStore _objectStore;
    private WorkspaceStore? _workspaceStore;
    private readonly QuoteSlot[] _buffer;
    private readonly List<ILiveQuoteTarget> _live;
    private readonly HashSet<string> _lineBusy;
    private readonly string _titleAccount;
    private int _accountVersion, _journalVersion;
    private bool _dealsDirty, _checking;
    private long _historyAt, _lastStatusAt, _noticeUntil;
    private string? _chosenLanguage;

    // Backing fields of the hand-written properties in MainViewModel.5.
    private bool _isLine, _tiled, _fullScreen, _scanning, _oneClickEnabled, _updateReady, _hasProfiles, _hasTemplates;
    private bool _showTradeLines, _showMarketWatch, _showNavigator, _showDataWindow, _showToolbox, _showToolbar,
        _showStatusBar, _showTradePanel;
    private string _theme;
    private ObjectKind? _drawTool;
    private int _lowerLeftTab;
    private string? _notice, _updateVersion, _currentProfile;
    private ResultTone _noticeTone;
    private ChartTabViewModel? _selectedChart;

    [ObservableProperty] private bool _isCandles;
    [ObservableProperty] private bool _isBars;
    [ObservableProperty] private bool _crosshairOn;
    [ObservableProperty] private bool _isOnline;
    [ObservableProperty] private bool _isReconnecting;
    [ObservableProperty] private bool _isOffline;
    [ObservableProperty] private int _selectedToolboxTab;
    [ObservableProperty] private string _connectionText = "";
    [ObservableProperty] private string _pingText = "—";
    [ObservableProperty] private string _serverTimeText = "";

    public MainViewModel(SessionHandle handle, TimeProvider? time, ChartObjectStore objects, WorkspaceStore workspace)
    {
        Handle = handle;
        Time = time ?? TimeProvider.System;
        _objectStore = objects;
        _alertBook = new PriceAlertBook();
        var catalog = Session.Catalog;
        _buffer = new QuoteSlot[catalog.Count];
        var account = Session.Account.Current?.Account;
        _titleAccount = account is null ? handle.ServerName : $"{account.Login}: {account.Name}";
        _live = [];
        _lineBusy = [];

        MarketWatch = new MarketWatchViewModel(catalog.Symbols);
        MarketWatch.ChartRequested += OpenChartFromQuote;
        MarketWatch.OrderRequested += OpenTicketFromQuote;
        Toolbox = new ToolboxViewModel(catalog) { History = new HistoryViewModel(Session.Rest, catalog, Time) };
        Navigator =
        [
            new NavNode(account?.Login ?? handle.ServerName, account?.Name, "IconInfo", []),
            new NavNode(Loc.T("Symbols"), catalog.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "IconFolder", [.. catalog.Symbols.Select(s => new NavNode(s.Name, s.Description, "IconPlus", []))])
                { IsExpanded = false },
            .. Enum.GetValues<IndicatorGroup>().Select(IndicatorFolder),
        ];

        Charts = [];
        TimeframeButtons = [.. TimeframeList.Select(TimeframeButtonFor)];
        DrawToolButtons = [.. Enum.GetValues<ObjectKind>().Select(k => new DrawToolButton(k, "Icon" + k))];
        DataWindow = new DataWindowViewModel();
        Profiles = [];
        Templates = [];

        AccountTitle = account is null ? handle.ServerName : $"{account.Login} · {account.Name}";
        AccountDetail = account is null ? "" : $"{(account.IsDemo ? Loc.T("Demo") : Loc.T("Real"))} · {account.Currency} · 1:{account.Leverage}";
        ServerLabel = handle.ServerName;
        IsSample = handle.IsSample;
        BrokerWebsite = handle.Server?.Website;
        BrokerPortal = handle.Server?.Portal;
        Theme = "system";
        Settings = new SettingsStore();
        _soundsOn = _crosshairOn = _showTradeLines = _showTradePanel = true;
        ApplyPanels(null);

        // The first frame loads the history, as a new deal would.
        _dealsDirty = true;
        PingAccess = PingServerAsync;
        Session.Stream!.TradeEvent += OnDeal;
        InitWorkspace(workspace);
        InitAlerts();
        BuildAccessRows();
    }

    /// <summary>The chart in front; the toolbar, title and menus follow it.</summary>
    public ChartTabViewModel? SelectedChart
    {
        get => _selectedChart;
        set
        {
            if (ReferenceEquals(_selectedChart, value))
            {
                return;
            }

            var old = _selectedChart;
            OnPropertyChanging(nameof(SelectedChart));
            _selectedChart = value;
            OnSelectedChartChanged(old, value);
            OnPropertyChanged(nameof(SelectedChart));
            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(HasChart));
        }
    }

    /// <summary>A level from the server in points; none, or zero, is no level.</summary>
    private static long? TakeLevel(decimal? level, ref int digits) =>
        level is { } v && v != 0 ? Price.FromDecimal(v, digits) : null;

    // ---------------- sounds ----------------

    [ObservableProperty] private bool _soundsOn;

    /// <summary>The cleanest sound output on this platform, resolved once at
    /// startup. Only the sounds switch decides whether anything plays.</summary>
    public ISoundPlayer Sounds { get; set; } = SoundKit.Best();

    private void ToggleSounds()
    {
        SoundsOn = !SoundsOn;
    }

    // ---------------- alerts ----------------

    /// <summary>The Price Alerts system: the shared book (stored with the
    /// workspace) and its rules view.</summary>
    public AlertsViewModel? Alerts { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMenuPrice), nameof(MenuBuyText), nameof(MenuSellText), nameof(MenuAlertText))]
    private string? _menuPriceText;

    // "New price alert…" opens the alerts tab, prepared for the given symbol,
    // else the selected chart's or the Market Watch selection's.
    private void NewAlert(SymbolInfo? symbol)
    {
        var target = symbol ?? SelectedChart?.Symbol ?? MarketWatch.SelectedRow?.Symbol;
        if (target != null) Alerts!.Prepare(target);
        // The alerts tab opens even when no symbol could be found.
        SelectedToolboxTab = 3;
    }

    private void InitAlerts()
    {
        var store = _workspaceStore;
        if (store != null) _alertBook.Load(store.LoadAlerts(ObjectStoreKey));
        // Every change to the book is saved under this workspace's key. A store set up after this
        // call is still used, because the field is read at save time.
        _alertBook.Changed += () => _workspaceStore?.SaveAlerts(ObjectStoreKey, _alertBook.Alerts);
        Alerts = new AlertsViewModel(Session.Catalog, () => Session.Quotes, _alertBook);
        Toolbox.Alerts = Alerts;
    }

    /// <summary>During the live quote sweep: every active alert is checked
    /// against its symbol's current bid/ask, and each trigger becomes a
    /// journal entry and a notice.</summary>
    private void CheckAlerts(ReadOnlySpan<QuoteSlot> slots, long now)
    {
        // When no alert is active, the sweep skips the per-slot work entirely.
        if (!_alertBook.Alerts.Any(a => a.IsActive)) return;
        var catalog = Session.Catalog.Symbols;
        foreach (var slot in slots)
        {
            // Slots with no quote, or with an index outside the catalog, are skipped rather than
            // indexed.
            if (!slot.HasQuote || slot.Index < 0 || slot.Index >= catalog.Count) continue;
            var symbol = catalog[slot.Index];
            foreach (var fired in _alertBook.Check(symbol.Name, slot.Bid, slot.Ask, now))
            {
                // Only the two bid conditions report the bid, and every other condition is
                // reported against the ask.
                var side = fired.Condition is AlertCondition.BidAtOrAbove or AlertCondition.BidAtOrBelow ? "bid" : "ask";
                var message = $"Alert: {symbol.Name} {PriceAlert.ConditionText(fired.Condition).ToLowerInvariant()} {symbol.FormatPrice(fired.PricePoints)} reached ({side} {symbol.FormatPrice(fired.TriggeredPrice.GetValueOrDefault())})";
                // The journal gets the message without its leading "Alert: " prefix, which is
                // seven characters long. The notice keeps the full text.
                Session.Journal.Add(now, JournalLevel.Info, "alert", message[7..]);
                SetNotice(ResultTone.Unknown, message, SoundKind.Alert);
            }
        }
    }

    /// <summary>Every terminal sound funnels through here; the sounds option
    /// gates it.</summary>
    private void PlaySound(SoundKind kind)
    {
        if (SoundsOn) Sounds.Play(kind);
    }

    public bool HasMenuPrice => !string.IsNullOrEmpty(MenuPriceText);

    // The chart menu's quick-order entries are concrete: where the clicked
    // price sits against the live quote decides limit or stop for each side.
    public string MenuBuyText => HasMenuPrice
        ? (_menuBuyKind == OrderKind.BuyLimit ? Loc.T("Buy limit") : Loc.T("Buy stop")) + " " + MenuPriceText : "";
    public string MenuSellText => HasMenuPrice
        ? (_menuSellKind == OrderKind.SellLimit ? Loc.T("Sell limit") : Loc.T("Sell stop")) + " " + MenuPriceText : "";
    public string MenuAlertText => HasMenuPrice ? Loc.T("Price alert at") + " " + MenuPriceText + "…" : Loc.T("New price alert…");

    private long _menuPoints;
    private OrderKind _menuBuyKind;
    private OrderKind _menuSellKind;

    /// <summary>Called by ChartView before opening the chart's right-click
    /// menu: the clicked valuescale price and where it sits against the
    /// live quote decide the entries' status (below the ask: buy limit,
    /// above the bid: sell limit) and prefill their price text.</summary>
    public void PrepareChartMenu(ChartTabViewModel tab, double? price)
    {
        SelectedChart = tab;
        var symbol = tab.Symbol;
        var bid = tab.OneClick.Bid.Points;
        var ask = tab.OneClick.Ask.Points;
        // With no usable price or no live bid and ask, the menu text is cleared. HasMenuPrice then
        // turns false, the order entries go blank, and the alert entry falls back to its generic
        // text.
        if (price is not { } value || double.IsNaN(value) || value <= 0 || bid == null || ask == null)
        {
            MenuPriceText = "";
            return;
        }
        // The price becomes integer points at the symbol's digits, rounding halves away from zero.
        // For example, 1.23456 at 5 digits gives 123456 points, and 1.234565 gives 123457.
        var points = (long)Math.Round(value * Math.Pow(10, symbol.Digits), MidpointRounding.AwayFromZero);
        // Buy is a limit strictly below the ask, and sell is a limit strictly above the bid. A
        // click exactly on the quote therefore yields stop orders on both sides.
        _menuBuyKind = points < ask ? OrderKind.BuyLimit : OrderKind.BuyStop;
        _menuSellKind = points > bid ? OrderKind.SellLimit : OrderKind.SellStop;
        _menuPoints = points;
        // Clearing first makes the next assignment a real change even when the formatted text is
        // unchanged, so the menu texts and their notifications are raised again for the new limit
        // or stop kinds.
        MenuPriceText = "";
        MenuPriceText = symbol.FormatPrice(points);
    }

    // The menu's order entries carry side "buy" or "sell": each opens a
    // ticket of the prepared pending kind at the menu price.
    private void OrderAtMenuPrice(string? side)
    {
        var tab = SelectedChart;
        if (tab == null || !HasMenuPrice) return;
        // Any side other than "sell", null included, opens the buy kind.
        var kind = side == "sell" ? _menuSellKind : _menuBuyKind;
        var ticket = OpenTicket(tab.Symbol);
        // This assumes the ticket offers the prepared kind. First throws if it does not.
        ticket.Type = ticket.Types.First(x => x.Kind == kind);
        ticket.PriceText = MenuPriceText!;
    }
}
