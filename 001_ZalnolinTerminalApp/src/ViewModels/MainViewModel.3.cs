using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.App.ViewModels.Trading;
using Zalnolin.Terminal.Charts;
using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.Protocol;
using Zalnolin.Terminal.Core.State;
using Zalnolin.Terminal.Core.Trading;
using Zalnolin.Terminal.Core.Units;

namespace Zalnolin.Terminal.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Move a position's stop loss or take profit, or a pending order's price or levels, to where its line was
    /// dropped on the chart. Checks the new level locally, asks first unless one-click is on, and reports the
    /// server's answer in the notice line. A line already being modified is left alone.
    /// </summary>
    public async Task<TradeOutcome?> MoveTradeLineAsync(ChartTabViewModel tab, TradeLine line, double price)
    {
        var symbol = tab.Symbol;

        // A second drop on a line whose modification is still in flight returns null here, before
        // any check or question. Only one request per line key can be outstanding, and the finally
        // block releases the key however the method leaves.
        if (!_lineBusy.Add(line.Key))
        {
            return null;
        }
        try
        {
            // The drag's double is converted to exact fixed point here and only here.
            if (!TryPoints(price, symbol.Digits, out var points) || points <= 0)
            {
                // Zero and negative prices are refused together with unparseable ones, and in
                // every refusal case nothing is sent.
                Refuse(tab, line, "that is not a valid price");
                return null;
            }

            var account = Session.Account.Current;
            // With no account state there is nothing to modify, so this returns without a notice.
            if (account is null) return null;                                // no account state: nothing to modify
            var quote = Session.Quotes.Get(symbol.Index);
            var digits = symbol.Digits;

            if (!line.IsOrder)
            {
                var position = account.Positions.FirstOrDefault(p => p.Id == line.Ticket);
                if (position is null)
                {
                    Refuse(tab, line, "the position is no longer open");
                    return null;
                }

                var buys = position.Side == "buy";
                // Dragging the entry line of a position sets a stop loss or a take profit. The
                // chart decides which from where the line was dropped, and the rest of this branch
                // uses that kind, not the line's own.
                var move = line.Kind == TradeLineKind.Entry
                    ? ChartRenderer.EntryTarget(line, price)
                    : line.Kind;
                long? stop = TakeLevel(position.Sl, ref digits);
                long? take = TakeLevel(position.Tp, ref digits);
                var current = move == TradeLineKind.StopLoss ? stop : take;
                // A drop at the exact fixed-point value already set sends nothing and shows no
                // notice. Comparing whole points avoids the near-misses a double comparison would
                // give.
                if (current == points) return null;                         // dropped where it was

                if (move == TradeLineKind.StopLoss) stop = points;
                else take = points;

                // The quote is checked only after the early return above, so a drop back onto the
                // current level never complains about a missing price.
                if (!quote.HasQuote)
                {
                    Refuse(tab, line, "there is no price for this symbol now");
                    return null;
                }
                // The stops are checked against the price the position would close at: the bid for
                // a buy and the ask for a sell. Only the first refusal is shown.
                var refusal = TradeRules.CheckStops(
                    symbol, buys ? OrderSide.Buy : OrderSide.Sell, buys ? quote.Bid : quote.Ask, stop, take);
                if (refusal.Count > 0) { Refuse(tab, line, Lower(refusal[0].Message)); return null; }

                var what = move == TradeLineKind.StopLoss ? "stop loss" : "take profit";
                if (!OneClickEnabled && !await AskAsync(new ConfirmRequest(
                    "Modify position",
                    $"Set the {what} of #{position.Id} {position.Side} {Fmt.Lots(position.Lots)} {symbol.Name} to {symbol.FormatPrice(points)}{(current is { } cc ? " (now " + symbol.FormatPrice(cc) + ")" : "")}?",
                    "Modify"))) return null;

                // Hold the line where it was dropped until the server's answer arrives; the finally block clears it.
                tab.Model.SetLineDrag(new TradeLineDrag(line, price, Sending: true));
                var outcome = await Session.Orders.ModifyPositionAsync(symbol, position.Id, stop, take);
                ShowNotice(outcome, $"#{position.Id} {symbol.Name}");
                return outcome;
            }

            // A pending order: only the line that moved changes.
            var pending = account.Orders.FirstOrDefault(o => o.Id == line.Ticket);
            if (pending is null)
            {
                Refuse(tab, line, "the order is no longer pending");
                return null;
            }
            var wasKind = TradeRules.ParseWire(pending.Type);
            var wasSide = TradeRules.SideOf(wasKind);
            var wasPrice = Price.FromDecimal(pending.Price, digits);
            long? tp = TakeLevel(pending.Sl, ref digits);
            long? sl = TakeLevel(pending.Tp, ref digits);
            long? was;
            string moved;
            switch (line.Kind)
            {
                case TradeLineKind.StopLoss:   was = tp; tp = points; moved = "stop loss"; break;
                case TradeLineKind.TakeProfit: was = sl; sl = points; moved = "take profit"; break;
                default:                       was = wasPrice; wasPrice = points; moved = "price"; break;
            }
            // Nothing moved, so nothing is sent and no notice is shown.
            if (was == points) return null;

            // A moved entry must stay on its own side of the live market.
            if (line.Kind == TradeLineKind.Pending)
            {
                if (!quote.HasQuote)
                {
                    Refuse(tab, line, "there is no price for this symbol now");
                    return null;
                }
                if (TradeRules.CheckPendingPrice(symbol, wasKind, wasPrice, quote.Bid, quote.Ask) is { } off)
                {
                    Refuse(tab, line, Lower(off.Message));
                    return null;
                }
            }

            // The levels are checked against the order's price, which here is already the new one
            // when the entry line moved.
            var layout = TradeRules.CheckStops(symbol, wasSide, wasPrice, tp, sl);
            if (layout.Count > 0) { Refuse(tab, line, Lower(layout[0].Message)); return null; }

            if (!OneClickEnabled && !await AskAsync(new ConfirmRequest(
                "Modify pending order",
                $"Set the {moved} of order #{pending.Id} {TradeRules.KindText(wasKind).ToLowerInvariant()} {Fmt.Lots(pending.Lots)} {symbol.Name} to {symbol.FormatPrice(points)}{(was is { } ow ? " (now " + symbol.FormatPrice(ow) + ")" : "")}?",
                "Modify"))) return null;

            tab.Model.SetLineDrag(new TradeLineDrag(line, price, Sending: true));
            // The order's expiry is sent back unchanged, so moving a line never alters how long
            // the order lives.
            var reply = await Session.Orders.ModifyOrderAsync(symbol, pending.Id, wasPrice, tp, sl, pending.Expiry);
            ShowNotice(reply, $"order #{pending.Id} {symbol.Name}");
            return reply;
        }
        finally
        {
            // The busy key is released before the hold is looked at, so a new drag of the same
            // line can start as soon as this reply is handled.
            _lineBusy.Remove(line.Key);
            // Only if it is still OURS: an older drag's reply may land after a newer one has been sent, and
            // clearing then would drop that newer hold and let the ruler snap back mid-flight.
            if (tab.Model.LineDrag?.Line.Key == line.Key) tab.Model.SetLineDrag(null);
        }
    }

    /// <summary>
    /// The drag's double becomes a fixed-point value at the symbol's digits, or not at all. It is written at
    /// those digits in the invariant culture and parsed back exactly.
    /// </summary>
    private static bool TryPoints(double price, int digits, out long points)
    {
        points = 0;
        // NaN and infinity cannot be formatted into a price, so they are turned down before the
        // parse.
        if (double.IsNaN(price) || double.IsInfinity(price)) return false;
        try
        {
            // The double is rounded to the symbol's digits as text and then parsed exactly, so
            // binary noise never reaches the price. For example, at 5 digits 1.234565000001
            // becomes "1.23457".
            points = Price.Parse(price.ToString("F" + digits, System.Globalization.CultureInfo.InvariantCulture), digits);
            return true;
        }
        catch (System.Exception ex) when (ex is UnitsRangeException or System.OverflowException or System.FormatException)
        {
            return false;
        }
    }

    private void Refuse(ChartTabViewModel tab, TradeLine line, string why) =>
        SetNotice(ResultTone.Refused, $"#{line.Ticket} {tab.Symbol.Name}: not changed, {why}. Nothing was sent.");

    /// <summary>Lower-cases the first letter so a sentence can carry the message inside it.</summary>
    private static string Lower(string s) => s.Length == 0 ? s : char.ToLowerInvariant(s[0]) + s[1..].TrimEnd('.');

    /// <summary>
    /// The lower-left card is ONE card with two tabs, and only one shows at a time. Navigator is the
    /// default, and a closed tab is reopened from its View menu entry.
    /// </summary>
    public bool NavigatorInFront => LowerLeftTab == 0 && ShowNavigator;
    public bool DataWindowInFront => LowerLeftTab == 1 && ShowDataWindow;

    [RelayCommand]
    private void SelectLowerLeftTab(string? tab) => LowerLeftTab = tab == "1" ? 1 : 0;

    /// <summary>Whether the lower card is on at all.</summary>
    public bool ShowLowerLeft => ShowNavigator || ShowDataWindow;

    /// <summary>
    /// Either the Market Watch or the lower card on the left.
    /// </summary>
    public bool ShowLeftPanel => ShowMarketWatch || ShowLowerLeft;

    /// <summary>Raised when a panel's visibility changes.</summary>
    public event Action? PanelsChanged;

    /// <summary>
    /// Keep the lower card on the tab that has something open. Closing the Navigator has to leave
    /// the Data Window showing, and the other way round: one card never sits empty while the other is open.
    /// </summary>
    private void FixLowerLeftTab()
    {
        // Only switches when the shown tab is closed and the other is open. With both closed the
        // tab stays where it is, and the card itself is hidden by ShowLowerLeft.
        if (LowerLeftTab == 0 && !ShowNavigator && ShowDataWindow) LowerLeftTab = 1;
        else if (LowerLeftTab == 1 && !ShowDataWindow && ShowNavigator) LowerLeftTab = 0;
    }

    [RelayCommand]
    private void ToggleMarketWatch() => ShowMarketWatch = !ShowMarketWatch;

    [RelayCommand]
    private void ToggleToolbox() => ShowToolbox = !ShowToolbox;

    [RelayCommand]
    private void ToggleToolbar() => ShowToolbar = !ShowToolbar;

    [RelayCommand]
    private void ToggleStatusBar() => ShowStatusBar = !ShowStatusBar;

    [RelayCommand]
    private void ToggleFullScreen() => FullScreen = !FullScreen;

    /// <summary>
    /// Navigator's card button and View menu item: open-or-close IN THE FRONT. An open-but-hidden tab is
    /// brought to the front, so "open Data Window, then Navigator" does not leave Navigator open and buried.
    /// </summary>
    [RelayCommand]
    private void ToggleNavigator()
    {
        // Closes only when Navigator is both open and in front. If it is open but behind the Data
        // Window, the press brings it forward instead.
        if (ShowNavigator && LowerLeftTab == 0)
        {
            ShowNavigator = false;
            return;
        }
        ShowNavigator = true;
        LowerLeftTab = 0;
    }

    [RelayCommand]
    private void ToggleDataWindow()
    {
        // Same rule as ToggleNavigator, for tab 1.
        if (ShowDataWindow && LowerLeftTab == 1)
        {
            ShowDataWindow = false;
            return;
        }
        ShowDataWindow = true;
        LowerLeftTab = 1;
    }

    /// <summary>
    /// The lower card's close button closes the tab it is showing.
    /// </summary>
    [RelayCommand]
    private void CloseLowerLeftTab()
    {
        if (LowerLeftTab == 1) ShowDataWindow = false;
        else ShowNavigator = false;
    }

    /// <summary>
    /// The panel switches, snapshotted for the workspace file and applied back from it.
    /// </summary>
    public PanelState CapturePanels() => new(
        ShowMarketWatch, ShowNavigator, ShowDataWindow, ShowToolbox, ShowToolbar, ShowStatusBar);

    public void ApplyPanels(PanelState? p)
    {
        if (p is null)
        {
            // No saved panels: the defaults.
            p = new PanelState(true, true, false, true, true, true);
        }
        ShowMarketWatch = p.MarketWatch;
        ShowNavigator = p.Navigator;
        ShowDataWindow = p.DataWindow;
        ShowToolbox = p.Toolbox;
        ShowToolbar = p.Toolbar;
        ShowStatusBar = p.StatusBar;
        // Navigator wins when both are saved open. When neither is, tab 1 is chosen, but the card
        // is hidden anyway.
        LowerLeftTab = ShowNavigator ? 0 : 1;
    }

    public DataWindowViewModel DataWindow { get; }

    /// <summary>The server's access points, with their measured pings.</summary>
    public ObservableCollection<AccessRow> AccessRows { get; } = [];

    /// <summary>The title bar shows which server the trader is on.</summary>
    public string ServerTitle => Handle.ServerName;

    /// <summary>Wired by the window: pings one address, answering with the milliseconds.</summary>
    public Func<Uri, Task<int?>>? PingAccess { get; set; }

    /// <summary>
    /// Wired by the window: sign in again, through a chosen access point, or from scratch to switch account.
    /// </summary>
    public Action<SignInStart?>? SignInAgain { get; set; }

    private string? AccountLogin => Session.Account.Current?.Account.Login;

    /// <summary>Reset the list to the server's access points, marking the current one.</summary>
    private void BuildAccessRows()
    {
        AccessRows.Clear();
        var server = Handle.Server;
        if (server is not null)
        {
            foreach (var a in server.AccessPoints)
                AccessRows.Add(new AccessRow(a.Name, a, current: a.Name == Handle.AccessPoint?.Name));
            return;
        }
        AccessRows.Add(new AccessRow(
            Handle.IsSample ? Loc.T("Built-in sample server") : Handle.ServerName, null, current: true));
    }

    [RelayCommand]
    private async Task RescanAsync()
    {
        // The rows are built only if the list is empty, so a rescan keeps the current order and
        // marks.
        if (AccessRows.Count == 0) BuildAccessRows();
        Scanning = true;
        try
        {
            // Every row shows the placeholder before any ping starts, so rows that answer late do
            // not show stale values.
            foreach (var r in AccessRows) r.PingText = "…";
            await Task.WhenAll(AccessRows.Select(async r =>
            {
                var a = r.Point;
                // Rows with an access point are pinged through the window's delegate. Every row is
                // pinged at the same time, so the scan takes as long as the slowest ping.
                if (a is not null) r.SetPing(await PingAccess!(a.Address));
                else r.SetPing(Session.Stream?.PingMs);                  // the row already connected through
            }));
            // Fastest first. Reordering never reconnects.
            var sorted = AccessRows.OrderBy(r => r.Ms ?? int.MaxValue).ToList();
            for (var i = 0; i < sorted.Count; i++)
                if (!ReferenceEquals(AccessRows[i], sorted[i])) AccessRows.Move(AccessRows.IndexOf(sorted[i]), i);
        }
        finally { Scanning = false; }
    }

    [RelayCommand]
    private void ConnectThrough(AccessRow? row)
    {
        // Reconnecting needs a real access point and a known server. The current row and the
        // built-in sample row do nothing.
        if (row is null || row.IsCurrent || row.Point is null || Handle.Server is null) return;
        // The login is passed on so the new sign-in starts on the same account.
        SignInAgain?.Invoke(new SignInStart(Handle.Server.Name, row.Point.Name, AccountLogin));
    }

    /// <summary>
    /// Null asks for a fresh sign-in, which is how the account is switched.
    /// </summary>
    [RelayCommand]
    private void DoSwitchAccount() => SignInAgain?.Invoke(null);

    /// <summary>Wired by the window: shows the order and edit windows.</summary>
    public ITradeDialogs? Dialogs { get; set; }

    public bool HasNotice => Notice is not null;
    public bool NoticeSuccess => NoticeTone == ResultTone.Success;
    public bool NoticeRefused => NoticeTone == ResultTone.Refused;
    public bool NoticeUnknown => NoticeTone == ResultTone.Unknown;

    /// <summary>Session only. Defaults off and is never persisted.</summary>
    public bool OneClickAccepted { get; private set; }

    /// <summary>Open ticket windows follow the live stream too, so the price refreshes while the trader types.</summary>
    public IReadOnlyList<ILiveQuoteTarget> LiveTargets => _live;

    /// <summary>Called for each new chart tab so its quick frame-signal is wired in exactly one place.</summary>
    private void WireTrading(ChartTabViewModel tab) => tab.OneClick.Pressed += OnOneClickPressed;

    /// <summary>
    /// Which instrument a newly opened trade starts on: the active chart, else the one selected in Market
    /// Watch, else the catalog's first tradable symbol.
    /// </summary>
    private SymbolInfo DefaultSymbol() =>
        SelectedChart?.Symbol
        ?? MarketWatch.SelectedRow?.Symbol
        ?? Session.Catalog.Symbols.First(s => s.Tradable);

    /// <summary>Open the order form for a symbol, for the caller to show (the window does on the UI thread).</summary>
    public OrderTicketViewModel OpenNewOrder(SymbolInfo? symbol = null) => OpenTicket(symbol ?? DefaultSymbol(), null);

    [RelayCommand]
    private void NewOrder(SymbolInfo? symbol) => OpenNewOrder(symbol);

    private OrderTicketViewModel OpenTicket(SymbolInfo symbol, long? volume = null)
    {
        var vm = new OrderTicketViewModel(Session, symbol, volume, Time);
        Attach(vm);
        // The ticket leaves the live-quote list when it closes, so closed windows stop receiving
        // prices.
        vm.CloseRequested += () => Detach(vm);
        Dialogs?.ShowOrder(vm);
        return vm;
    }

    private TradeEditViewModel OpenEdit(TradeEditViewModel vm)
    {
        Attach(vm);
        // The edit pane gets the current positions straight away instead of waiting for the next
        // account update.
        if (Session.Account.Current is { } a) vm.OnAccount(a.Positions);
        vm.CloseRequested += () => Detach(vm);
        Dialogs?.ShowEdit(vm);
        return vm;
    }

    public void Attach(ILiveQuoteTarget t)
    {
        // Attaching twice never adds a second entry, so one Detach is always enough.
        if (!_live.Contains(t)) _live.Add(t);
    }

    public void Detach(ILiveQuoteTarget t) => _live.Remove(t);

    [RelayCommand]
    private void ModifyPosition(PositionRow? row) => EditPosition(row);

    [RelayCommand]
    private void ModifyOrder(OrderRow? row) => EditOrder(row);

    /// <summary>
    /// Open the Edit pane for a position; pass null to edit the one selected in the Toolbox.
    /// </summary>
    public TradeEditViewModel? EditPosition(PositionRow? row)
    {
        row ??= Toolbox.SelectedPosition;
        if (row is null || !Session.Catalog.TryGet(row.Dto.Symbol, out var symbol)) return null;
        return OpenEdit(new TradeEditViewModel(Session, symbol, row.Dto, Time));
    }

    public TradeEditViewModel? EditOrder(OrderRow? row)
    {
        row ??= Toolbox.SelectedOrder;
        if (row is null || !Session.Catalog.TryGet(row.Dto.Symbol, out var symbol)) return null;
        return OpenEdit(new TradeEditViewModel(Session, symbol, row.Dto, Time));
    }

    /// <summary>
    /// With one-click on, the position closes at once. With it off, nothing is sent: the position's edit
    /// window opens instead.
    /// </summary>
    [RelayCommand]
    public async Task ClosePositionQuick(PositionRow? row)
    {
        row ??= Toolbox.SelectedPosition;
        if (row is null || !Session.Catalog.TryGet(row.Dto.Symbol, out var symbol)) return;
        // With one-click off, nothing is sent. The edit window is opened instead of a
        // confirmation.
        if (!OneClickEnabled) { EditPosition(row); return; }
        var outcome = await Session.Orders.ClosePositionAsync(symbol, row.Dto.Id, null);
        ShowNotice(outcome, $"#{row.Dto.Id} {symbol.Name}");
    }

    [RelayCommand]
    public async Task CancelOrderQuick(OrderRow? row)
    {
        row ??= Toolbox.SelectedOrder;
        if (row is null || !Session.Catalog.TryGet(row.Dto.Symbol, out var symbol)) return;
        // With one-click on, the order is deleted with no question asked.
        if (!OneClickEnabled && !await AskAsync(new ConfirmRequest(
                "Delete pending order",
                $"Delete {row.Type} {row.Volume} {row.Symbol} at {row.Price} (order #{row.Ticket})?",
                "Delete order", Danger: true))) return;
        var outcome = await Session.Orders.CancelOrderAsync(symbol, row.Dto.Id);
        ShowNotice(outcome, $"order #{row.Dto.Id} {symbol.Name}");
    }

    /// <summary>
    /// Close every open position, each at the server's price when it gets the request.
    /// </summary>
    [RelayCommand]
    public async Task CloseAll()
    {
        // The count in the question is the one at this moment. The server closes whatever is open
        // when it gets the request.
        var n = Session.Account.Current?.Positions.Count ?? 0;
        if (n == 0) return;
        // Always confirmed, even with one-click on.
        if (!await AskAsync(new ConfirmRequest(
                "Close all positions",
                $"Close all {n} open position{(n == 1 ? "" : "s")} at market? Each closes at the price the server has when it gets the request.",
                "Close all", Danger: true))) return;
        var outcome = await Session.Orders.CloseAllAsync();
        ShowNotice(outcome, "close all");
    }

    /// <summary>
    /// One-click trading. Turning it ON needs the one-time confirmation; turning it off never does.
    /// </summary>
    [RelayCommand]
    public async Task ToggleOneClick()
    {
        // Switching off never asks and is not journalled.
        if (OneClickEnabled) { OneClickEnabled = false; return; }
        // The confirmation is asked for once per session. Later turns on in the same session skip
        // it.
        if (!OneClickAccepted)
        {
            OneClickAccepted = await AskAsync(new ConfirmRequest(
                "One-click trading",
                "With one-click trading on, a press on Sell or Buy on a chart sends a market order at once, and a row's close button closes the position at once, with no window to check first. Orders fill at the server's price when it gets them. Turn it on?",
                "Turn on one-click trading"));
            if (!OneClickAccepted) return;
        }
        OneClickEnabled = true;
        // Only turning it on is written to the journal.
        Session.Journal.Add(Time.GetUtcNow().ToUnixTimeMilliseconds(), Core.State.JournalLevel.Info, "trade",
            "one-click trading on");
    }

    [RelayCommand]
    private void ToggleTradePanel() => ShowTradePanel = !ShowTradePanel;

    [RelayCommand]
    private void DismissNotice() => Notice = null;

    /// <summary>
    /// With one-click on, a press sends a market order at the panel's volume with no dialog; with it off, the
    /// order ticket opens instead. One order at a time per panel.
    /// </summary>
    private async void OnOneClickPressed(OneClickViewModel panel, OrderSide side, long volume, long seenPrice)
    {
        // With one-click off, the press opens a ticket preset to the panel's volume, and the busy
        // flag is not touched.
        if (!OneClickEnabled) { OpenTicket(panel.Symbol, volume); return; }
        // A second press while an order from this panel is in flight is dropped, not queued.
        if (panel.IsBusy) return;
        panel.IsBusy = true;
        try
        {
            var symbol = panel.Symbol;
            // The price the trader saw goes with the order.
            var ticket = new OrderTicket(symbol, OrderKind.Market, side, volume, ExpectedPricePoints: seenPrice);
            var placed = await Session.Orders.PlaceAsync(ticket);
            var d = panel.Symbol.Digits;
            PositionDto p;
            switch (placed.Kind)
            {
                case OrderOutcomeKind.Filled:
                    p = placed.Result!.Position;
                    SetNotice(ResultTone.Success,
                        $"{(p.Side == "buy" ? "Buy" : "Sell")} {Fmt.Lots(p.Lots)} {p.Symbol} filled at {Fmt.PriceOf(p.OpenPrice, d)} · position #{p.Id}");
                    break;
                case OrderOutcomeKind.Rejected:
                    // The first letter of the description is capitalised so it can start the
                    // sentence.
                    SetNotice(ResultTone.Refused, $"{char.ToUpperInvariant(ticket.Describe()[0])}{ticket.Describe()[1..]} not accepted: {placed.Message}");
                    break;
                default:
                    SetNotice(ResultTone.Unknown, $"{char.ToUpperInvariant(ticket.Describe()[0])}{ticket.Describe()[1..]}: {placed.Message}");
                    break;
            }
        }
        finally { panel.IsBusy = false; }
    }

    /// <summary>Colour it by what the server REPLIED, always worded as the request the panel sent.</summary>
    private void ShowNotice(TradeOutcome r, string what)
    {
        // Any outcome that is neither a success nor unknown is shown as refused.
        var tone = r.Kind switch
        {
            TradeOutcomeKind.Done => ResultTone.Success,
            TradeOutcomeKind.Unknown => ResultTone.Unknown,
            _ => ResultTone.Refused,
        };
        // Never claims a success word on a failed reply.
        SetNotice(tone, tone == ResultTone.Success ? Cap(what) + ": " + r.Message : Cap(what) + ": " + r.Message);
    }
}
