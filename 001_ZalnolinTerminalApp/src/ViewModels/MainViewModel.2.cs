/*
 * Covers the main window's chart tabs, toolbar state, per-frame update, connection status,
 * language and theme choice, drawing tools and text labels. Charts and SelectedChart are the
 * shared state: opening a chart wires its events, adds it, selects it and starts loading it, while
 * most commands act only on SelectedChart and do nothing when there is none. ApplyFrame drains
 * queued quotes into a reused buffer and feeds them to the market watch, the alert check and each
 * chart on the same symbol. It then pulls account and journal changes only when their version
 * numbers move, and throttles history reloads and status text by elapsed time. RefreshToolbar
 * copies the selected chart's timeframe and type back into the toolbar after each change.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.Charts;
using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.Protocol;

namespace Zalnolin.Terminal.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private void AlertAtMenuPrice()
    {
        var chart = SelectedChart;
        if (chart is null)
        {
            return;
        }
        NewAlert(chart.Symbol);
        if (!HasMenuPrice)
        {
            return;
        }
        // Above the bid is “price goes above”; anywhere else the safer default is below.
        bool above = chart.OneClick.Bid.Points is { } bid && _menuPoints >= bid;
        // When the bid has no value the pattern fails, so the condition falls to index 1, "below".
        Alerts.ConditionIndex = above ? 0 : 1;
        Alerts.PriceText = MenuPriceText;
    }

    /// <summary>
    /// The load task is not awaited, so the refresh runs without blocking the caller.
    /// </summary>
    private void RefreshChart() => SelectedChart?.LoadAsync();

    private async Task SaveChartPicture()
    {
        // Both a selected chart and a dialog service are needed; without either nothing is saved.
        if (SelectedChart is { } chart && Dialogs is { } dialogs)
        {
            await dialogs.SaveChartPictureAsync(chart);
        }
    }

    public SessionHandle Handle { get; }

    public TerminalSession Session => Handle.Session;

    /// <summary>The single clock for this window: every relative time and age reads it.</summary>
    public TimeProvider Time { get; }

    public MarketWatchViewModel MarketWatch { get; }

    public ToolboxViewModel Toolbox { get; }

    /// <summary>Account → Symbols (→ Charts): the whole tree, in the product’s order.</summary>
    public IReadOnlyList<NavNode> Navigator { get; }

    public ObservableCollection<ChartTabViewModel> Charts { get; }

    /// <summary>Every opened chart while Window → Tile is on, for the grid view; otherwise null.</summary>
    public ObservableCollection<ChartTabViewModel>? TiledCharts => Tiled ? Charts : null;

    public IReadOnlyList<Timeframe> TimeframeList { get; } = Timeframes.All;

    /// <summary>
    /// “Account - [EURUSD,M1]”: the window title follows the active chart. Shown on the window itself,
    /// in Window → Windows and as the default picture title.
    /// </summary>
    public string WindowTitle
    {
        get
        {
            var chart = SelectedChart;
            // With no chart selected the title is the account part alone, with no bracketed symbol
            // or timeframe.
            return chart is null ? _titleAccount : $"{_titleAccount} - [{chart.Symbol.Name},{Timeframes.Label(chart.Timeframe)}]";
        }
    }

    public string AccountTitle { get; }

    public string AccountDetail { get; }

    public string ServerLabel { get; }

    public bool IsSample { get; }

    public Uri? BrokerWebsite { get; }

    public Uri? BrokerPortal { get; }

    public bool HasBrokerWebsite => BrokerWebsite is not null;

    public bool HasBrokerPortal => BrokerPortal is not null;

    public bool HasBrokerLinks => HasBrokerWebsite || HasBrokerPortal;

    public bool HasChart => SelectedChart is not null;

    // Toolbar state mirrors the selected chart.
    public IReadOnlyList<TimeframeButton> TimeframeButtons { get; }

    /// <summary>
    /// Any property change on a wired chart refreshes the whole toolbar rather than only the
    /// changed part.
    /// </summary>
    private void OnChartPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => RefreshToolbar();

    /// <summary>
    /// With no chart selected every null comparison is false, so all timeframe buttons and all
    /// three chart type flags end up unchecked.
    /// </summary>
    private void RefreshToolbar()
    {
        OnPropertyChanged(nameof(WindowTitle));
        foreach (var b in TimeframeButtons)
        {
            b.IsChecked = SelectedChart?.Timeframe == b.Timeframe;
        }
        IsCandles = SelectedChart?.ChartType == ChartType.Candles;
        IsBars = SelectedChart?.ChartType == ChartType.Bars;
        IsLine = SelectedChart?.ChartType == ChartType.Line;
    }

    /// <summary>
    /// ApplyFrame adds one entry here and one in FrameQuoteCounts per frame, and trims both by the
    /// same amount, so equal indexes describe the same frame.
    /// </summary>
    public List<double> FrameApplyMs { get; } = [];

    public List<int> FrameQuoteCounts { get; } = [];

    public ChartTabViewModel OpenChart(SymbolInfo symbol, Timeframe tf, ChartType type = ChartType.Candles, ChartLook? look = null)
    {
        // The tab is built with the per-account object store key, so drawn objects are kept per
        // server and login.
        var tab = new ChartTabViewModel(Session.Rest, symbol, tf, type, _objectStore, ObjectStoreKey);
        // A null look falls back to DefaultLook(); if that is also null the tab keeps its own
        // defaults.
        if ((look ?? DefaultLook()) is { } applied)
        {
            ApplyLook(tab, applied);
        }
        WireTrading(tab);
        WireObjects(tab);
        Charts.Add(tab);
        SelectedChart = tab;
        // Seeding the last known quote before loading lets the chart show a price before its
        // history arrives; LoadAsync is not awaited.
        tab.OnQuote(Session.Quotes.Get(symbol.Index));
        tab.LoadAsync();
        return tab;
    }

    public ChartTabViewModel? OpenChart(string symbol, Timeframe tf, ChartType type = ChartType.Candles)
        => Session.Catalog.TryGet(symbol, out var info) ? OpenChart(info, tf, type, null) : null;

    [RelayCommand]
    private void CloseChart(ChartTabViewModel? tab)
    {
        if (tab is null)
        {
            return;
        }
        // The index must be read before removal so the neighbour can be chosen; a tab not in the
        // list gives -1, which the clamp turns into the first chart. Whether it was selected is
        // read first too: on removal the tab strip writes its own pick into SelectedChart.
        int index = Charts.IndexOf(tab);
        bool wasSelected = SelectedChart == tab;
        Charts.Remove(tab);
        // An empty selection after removal also triggers the pick. Example: charts A, B, C with B
        // selected at index 1; after removal [A, C], Clamp(1, 0, 1) is 1, so C is chosen. Closing
        // C at index 2 gives Clamp(2, 0, 1) = 1, which is B.
        if (wasSelected || SelectedChart is null)
        {
            SelectedChart = Charts.Count == 0 ? null : Charts[Math.Clamp(index, 0, Charts.Count - 1)];
        }
    }

    [RelayCommand]
    private void SetTimeframe(Timeframe tf)
    {
        if (SelectedChart is { } chart)
        {
            chart.Timeframe = tf;
        }
        // The toolbar is refreshed even with no chart, so buttons return to the unchecked state.
        RefreshToolbar();
    }

    [RelayCommand]
    private void SetChartType(ChartType t)
    {
        if (SelectedChart is { } chart)
        {
            chart.ChartType = t;
        }
        RefreshToolbar();
    }

    [RelayCommand]
    private void ZoomIn() => Zoom(2);

    [RelayCommand]
    private void ZoomOut() => Zoom(-2);

    [RelayCommand]
    private void ScrollToEnd() => SelectedChart?.Model.ScrollToEnd();

    [RelayCommand]
    private void ToggleGrid()
    {
        if (SelectedChart is { } chart)
        {
            chart.Model.ShowGrid = !chart.Model.ShowGrid;
        }
    }

    [RelayCommand]
    private void ToggleVolumes()
    {
        if (SelectedChart is { } chart)
        {
            chart.Model.ShowVolumes = !chart.Model.ShowVolumes;
        }
    }

    [RelayCommand]
    private void AddIndicator(IndicatorKind kind)
    {
        var chart = SelectedChart;
        if (chart is null)
        {
            return;
        }
        // The current indicator count is passed so the default configuration can depend on how
        // many indicators the chart already has.
        chart.Model.AddIndicator(IndicatorConfig.Default(kind, chart.Model.Indicators.Count));
    }

    [RelayCommand]
    private void ClearIndicators() => SelectedChart?.Model.ClearIndicators();

    /// <summary>
    /// When no palette provider is set, the indicator list gets an empty palette.
    /// </summary>
    public Func<IReadOnlyList<string>>? IndicatorPalette { get; set; }

    public IndicatorListViewModel? OpenIndicatorList()
    {
        var chart = SelectedChart;
        if (chart is null)
        {
            return null;
        }
        // The list is created and returned even when there is no dialog service, so callers can
        // still use it.
        var list = new IndicatorListViewModel(chart.Model, chart.Header, IndicatorPalette?.Invoke() ?? Array.Empty<string>());
        Dialogs?.ShowIndicators(list);
        return list;
    }

    [RelayCommand]
    private void EditIndicators() => OpenIndicatorList();

    private void Zoom(int steps)
    {
        var chart = SelectedChart;
        if (chart is null)
        {
            return;
        }
        // The zoom anchor sits 40 pixels left of the plot's right edge. Example: with no callback,
        // or a null result, right is 900, so the anchor is 860.
        float right = ChartPlotRight?.Invoke(chart) ?? 900f;
        chart.Model.ZoomAt(steps, right - 40f, right);
    }

    public Func<ChartTabViewModel, float?>? ChartPlotRight { get; set; }

    public void ApplyFrame()
    {
        var watch = Stopwatch.StartNew();
        long now = Time.GetUtcNow().ToUnixTimeMilliseconds();
        var session = Session;
        // Drain fills _buffer and returns how many quotes it wrote; the span covers only that
        // part, so stale entries beyond count are never read.
        int count = session.Quotes.Drain(_buffer);
        var quotes = _buffer.AsSpan(0, count);
        MarketWatch.Apply(quotes, now, session.DailyOpen);
        CheckAlerts(quotes, now);
        if (count > 0 && Charts.Count > 0)
        {
            // Each quote goes to every tab with a matching symbol index, so two charts on one
            // symbol both receive it.
            foreach (var quote in quotes)
            {
                foreach (var tab in Charts)
                {
                    if (tab.Symbol.Index == quote.Index)
                    {
                        tab.OnQuote(quote);
                    }
                }
            }
        }
        // Decay runs every frame, even with no quotes, so market watch highlights fade over time.
        MarketWatch.Decay(now);

        int accountVersion = session.Account.Version;
        bool accountChanged = accountVersion != _accountVersion;
        // _accountVersion moves only when an account snapshot exists, so a version change while
        // Current is null is handled again on a later frame; accountChanged is still passed on as
        // true.
        if (accountChanged && session.Account.Current is { } account)
        {
            _accountVersion = accountVersion;
            Toolbox.Update(account);
            foreach (var tab in Charts)
            {
                tab.UpdateTradeLines(account.Positions, account.Orders);
            }
        }
        ApplyTradingFrame(now, accountChanged);

        int journalVersion = session.Journal.Version;
        if (journalVersion != _journalVersion)
        {
            _journalVersion = journalVersion;
            Toolbox.UpdateJournal(session.Journal.Snapshot());
        }
        // Marked deal changes reload history at most once per 2000 ms; the reload task is not
        // awaited.
        if (_dealsDirty && now - _historyAt >= 2000)
        {
            _dealsDirty = false;
            _historyAt = now;
            Toolbox.History.ReloadAsync();
        }
        // Status text is rebuilt at most every 250 ms rather than on every frame.
        if (now - _lastStatusAt >= 250)
        {
            _lastStatusAt = now;
            UpdateStatus();
        }

        FrameApplyMs.Add(watch.Elapsed.TotalMilliseconds);
        FrameQuoteCounts.Add(count);
        // Once 20000 samples have built up, the oldest 10000 are dropped from both lists together.
        if (FrameApplyMs.Count > 20000)
        {
            FrameApplyMs.RemoveRange(0, 10000);
            FrameQuoteCounts.RemoveRange(0, 10000);
        }
    }

    private void UpdateStatus()
    {
        var stream = Session.Stream;
        // No stream counts as Offline, and SignedOut also sets the offline flag, though it gets
        // its own text.
        var status = stream?.Status ?? ConnectionStatus.Offline;
        IsOnline = status == ConnectionStatus.Online;
        IsReconnecting = status is ConnectionStatus.Connecting or ConnectionStatus.Reconnecting;
        IsOffline = status is ConnectionStatus.Offline or ConnectionStatus.SignedOut;
        ConnectionText = status switch
        {
            ConnectionStatus.Online => Loc.T("Connected"),
            ConnectionStatus.Connecting => Loc.T("Connecting…"),
            ConnectionStatus.Reconnecting => Loc.T("Reconnecting…"),
            ConnectionStatus.SignedOut => Loc.T("Signed out: sign in again"),
            _ => Loc.T("Offline"),
        };
        // A missing ping shows a dash; a missing stream leaves the server time empty.
        PingText = stream?.PingMs is { } ping ? $"{ping} ms" : "—";
        ServerTimeText = stream is null ? "" : Fmt.ServerTime(stream.ServerNowMs);
    }

    [RelayCommand]
    private void ToggleTiled() => Tiled = !Tiled;

    [RelayCommand]
    private void ToggleCrosshair() => CrosshairOn = !CrosshairOn;

    [RelayCommand]
    private void CloseActiveChart()
    {
        if (SelectedChart is { } chart)
        {
            // Closing goes through CloseChartCommand so the same neighbour selection rule applies.
            CloseChartCommand.Execute(chart);
        }
    }

    /// <summary>The product’s Alt+Right / Alt+Left: the next/previous open chart.</summary>
    [RelayCommand]
    private void NextChart(string? step)
    {
        if (Charts.Count == 0)
        {
            return;
        }
        // Only the string "-1" steps backward; any other value, null included, steps forward. With
        // no selection i is -1.
        int delta = step == "-1" ? -1 : 1, i = SelectedChart is { } c ? Charts.IndexOf(c) : -1;
        // The double modulo keeps the index non-negative. Example: three charts, index 0, step
        // back: ((0 - 1) % 3 + 3) % 3 = 2. With no selection, forward gives 0 and back gives ((-2)
        // % 3 + 3) % 3 = 1.
        SelectedChart = Charts[((i + delta) % Charts.Count + Charts.Count) % Charts.Count];
    }

    [RelayCommand]
    private void ShowShortcuts() => Dialogs?.ShowShortcuts(Shortcuts);

    /// <summary>The theme means one thing everywhere: System follows the OS, the others pin the window.</summary>
    [RelayCommand]
    private void SetTheme(string? theme)
        => Theme = theme == "dark" || theme == "light" ? theme : "system";

    /// <summary>
    /// MDI “Windows” entry: makes the chosen opened chart the current window.
    /// </summary>
    [RelayCommand]
    private void SelectChart(ChartTabViewModel? chart)
    {
        // A chart that is not in Charts is ignored, so the selection only ever points at an open
        // tab.
        if (chart is not null && Charts.Contains(chart))
        {
            SelectedChart = chart;
        }
    }

    [RelayCommand]
    private void SetTiled(string? on) => Tiled = on == "True";

    [RelayCommand]
    private void ShowOptions() => Dialogs?.ShowOptions(this);

    public IReadOnlyList<LanguageItem> LanguageItems
    {
        // A new list is built on every read. A language whose native and English names match shows
        // once; otherwise it reads as "Native (English)".
        get
        {
            var items = new List<LanguageItem>();
            items.AddRange(Loc.Languages.Select(l => new LanguageItem(l.Code,
                l.NativeName == l.EnglishName ? l.NativeName : l.NativeName + " (" + l.EnglishName + ")",
                l.Code == ChosenLanguage)));
            return [.. items];
        }
    }

    /// <summary>
    /// Each read rebuilds LanguageItems to find the chosen entry.
    /// </summary>
    public LanguageItem? ChosenLanguageItem => LanguageItems.FirstOrDefault(i => i.IsChosen);

    /// <summary>
    /// ChosenLanguage and SetLanguage use this without a null check, so it has to be assigned
    /// before either runs.
    /// </summary>
    public SettingsStore? Settings { get; set; }

    // The installed language is not the chosen one: the file says what to apply at the next start, and the
    // menu follows the file so the check mark never lies about what will run.
    public string ChosenLanguage => _chosenLanguage ??= Settings!.LoadLanguage() ?? Loc.Current;

    [RelayCommand]
    public void SetLanguage(string? code)
    {
        // An unknown code leaves everything unchanged.
        var info = Loc.Info(code);
        if (info is null)
        {
            return;
        }
        // When saving fails, the cached choice and the menu stay as they were and a refused notice
        // is shown.
        if (!Settings!.SaveLanguage(info.Code))
        {
            SetNotice(Trading.ResultTone.Refused, "The language could not be saved on this computer.");
            return;
        }
        // The cache is updated only after a successful save, then the three dependent properties
        // are raised so the menu check mark moves.
        _chosenLanguage = info.Code;
        OnPropertyChanged(nameof(ChosenLanguage));
        OnPropertyChanged(nameof(LanguageItems));
        OnPropertyChanged(nameof(ChosenLanguageItem));
        // The notice uses the newly chosen language's translation of the message when it exists
        // and is not empty, and the English text otherwise.
        string tail = Loc.Load(info.Code)?.Strings.GetValueOrDefault("The language is used from the next start. Translations other than English are drafts until a native speaker reviews them.") is { Length: > 0 } text
            ? text : "The language is used from the next start. Translations other than English are drafts until a native speaker reviews them.";
        SetNotice(Trading.ResultTone.Success, info.NativeName + ": " + tail);
    }

    public bool ThemeIsSystem => Theme == "system";

    public bool ThemeIsDark => Theme == "dark";

    public bool ThemeIsLight => Theme == "light";

    /// <summary>The settings file is per account so two accounts can remember different objects.</summary>
    private string ObjectStoreKey => ServerLabelKey + "-" + (Session.Account.Current?.Account.Login ?? "none");

    /// <summary>
    /// Sample sessions share the prefix "sample". Example: server S with login 123 gives "S-123";
    /// with no account loaded the key ends in "-none".
    /// </summary>
    private string ServerLabelKey => Handle.IsSample ? "sample" : Handle.ServerName;

    public IReadOnlyList<DrawToolButton> DrawToolButtons { get; }

    [RelayCommand]
    private void SetDrawTool(ObjectKind kind) => DrawTool = DrawTool == kind ? null : kind;

    [RelayCommand]
    private void CancelDrawTool() => DrawTool = null;

    [RelayCommand]
    private void DeleteSelectedObject()
    {
        // Only the selected object on the selected chart is removed, by its id.
        if (SelectedChart?.Model is { } m && m.SelectedObject is { } o)
        {
            m.RemoveObject(o.Id);
        }
    }

    [RelayCommand]
    private void ClearObjects() => SelectedChart?.Model.ClearObjects();

    [RelayCommand]
    private void ToggleTradeLines() => ShowTradeLines = !ShowTradeLines;

    private void WireObjects(ChartTabViewModel tab)
    {
        // New charts take the current trade line setting so all tabs agree.
        tab.Model.ShowTradeLines = ShowTradeLines;
        // Both handlers start async work and discard the task, so the event returns at once.
        tab.TradeLineDropped += (t, line, price) => _ = MoveTradeLineAsync(t, line, price);
        tab.TextRequested += (t, o) => _ = EditTextAsync(t, o);
        // Trade lines for the account already open when the chart is created.
        if (Session.Account.Current is not null)
        {
            tab.UpdateTradeLines(Session.Account.Current.Positions, Session.Account.Current.Orders);
        }
    }

    public async Task EditTextAsync(ChartTabViewModel tab, ChartObject o)
    {
        // Without a dialog service the label is left untouched.
        if (Dialogs is null)
        {
            return;
        }
        // A cancelled edit of an empty label deletes it; a cancelled edit of a real one changes nothing.
        string? answer = await Dialogs.AskTextAsync("Text label", "Text", o.Text);
        if (answer is null)
        {
            if (o.Text.Length == 0)
            {
                tab.Model.RemoveObject(o.Id);
            }
            return;
        }
        // Trimming runs before the cap, so the 200-character limit counts visible text. Example: a
        // 250-character answer keeps its first 200 characters.
        answer = answer.Trim();
        if (answer.Length > 200)
        {
            answer = answer[..200];
        }
        if (answer.Length == 0)
        {
            tab.Model.RemoveObject(o.Id);                                  // An empty label is not a label.
            return;
        }
        // The edited label replaces the old object as a copy with only Text changed.
        tab.Model.ReplaceObject(o with { Text = answer }, true);
    }
}
