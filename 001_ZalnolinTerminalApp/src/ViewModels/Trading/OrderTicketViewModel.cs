/*
 * Holds the state of a ticket for one new order: a tradable symbol, an order kind, and text fields
 * for volume, prices, stops, deviation and expiry. Every edit runs Revalidate, which turns the
 * text into error messages and into the CanBuy, CanSell and CanPlace flags that gate the commands.
 * OnQuote swaps the cached QuoteSlot for the selected symbol and refreshes the bid, ask and spread
 * shown. Changing the volume or the symbol queues a delayed margin request, and each new request
 * cancels the one before it. Buy, Sell and Place rebuild an OrderTicket from the text and send it
 * through the session's order service, moving State from Editing to Sending to Done, where
 * ShowOutcome fills the result fields; NewOrder returns to Editing.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.Protocol;
using Zalnolin.Terminal.Core.Trading;
using Zalnolin.Terminal.Core.Units;

namespace Zalnolin.Terminal.App.ViewModels.Trading;

/// <summary>
/// Revalidate enables sending only in Editing, and SendAsync returns at once unless the state is
/// Editing, so a ticket cannot start a second send while one is in flight.
/// </summary>
public enum TicketState
{
    Editing,
    Sending,
    Done
}

/// <summary>
/// ShowOutcome maps Filled and Placed to Success, Rejected to Refused, and every other outcome kind
/// to Unknown.
/// </summary>
public enum ResultTone
{
    Success,
    Refused,
    Unknown
}

public sealed partial class OrderTicketViewModel : ObservableObject, ILiveQuoteTarget
{
    private readonly TerminalSession _session;
    private readonly TimeProvider _time;
    /// <summary>
    /// Belongs to the newest margin request; QueueCalc cancels it before anything else.
    /// </summary>
    private CancellationTokenSource? _calcCts;
    /// <summary>
    /// Last quote slot for the selected symbol; Revalidate, RefreshPrices and the price seeding all
    /// read it, and OnQuote compares it with == to skip repeats.
    /// </summary>
    private QuoteSlot _quote;

    /// <summary>
    /// The constructor selects the first entry, so a new ticket opens in market mode with Buy and
    /// Sell rather than Place.
    /// </summary>
    public IReadOnlyList<OrderTypeChoice> Types { get; } =
    [
        new OrderTypeChoice(OrderKind.Market, "Market execution"),
        new OrderTypeChoice(OrderKind.BuyLimit, "Buy limit"),
        new OrderTypeChoice(OrderKind.SellLimit, "Sell limit"),
        new OrderTypeChoice(OrderKind.BuyStop, "Buy stop"),
        new OrderTypeChoice(OrderKind.SellStop, "Sell stop")
    ];

    /// <summary>
    /// ExpiryIndex is cast to and compared with ExpiryChoice, so the order of these texts is read
    /// as that enum's values.
    /// </summary>
    public IReadOnlyList<string> ExpiryChoices { get; } =
        ["Good till cancelled", "Today", "Specified"];

    /// <summary>
    /// Filled once at construction with only the catalog symbols marked Tradable.
    /// </summary>
    public IReadOnlyList<SymbolInfo> Symbols { get; }

    public PriceDisplay Bid { get; } = new();
    public PriceDisplay Ask { get; } = new();

    [ObservableProperty] private SymbolInfo _symbol;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsPending), nameof(IsMarket))] private OrderTypeChoice _type;
    [ObservableProperty] private string _volumeText;
    [ObservableProperty] private string _priceText = "";
    [ObservableProperty] private string _slText = "";
    [ObservableProperty] private string _tpText = "";
    [ObservableProperty] private string _deviationText = "";
    [ObservableProperty] private string _comment = "";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsExpirySpecified))] private int _expiryIndex;
    [ObservableProperty] private string _expiryText = "";

    /// <summary>
    /// A null error means the field is accepted; Revalidate rewrites these fields on each pass.
    /// </summary>
    [ObservableProperty] private string? _volumeError;
    [ObservableProperty] private string? _priceError;
    [ObservableProperty] private string? _slError;
    [ObservableProperty] private string? _tpError;
    [ObservableProperty] private string? _expiryError;
    [ObservableProperty] private string? _deviationError;
    /// <summary>
    /// Notes are set only for market orders, when one side is refused and the other is not.
    /// </summary>
    [ObservableProperty] private string? _sellNote;
    [ObservableProperty] private string? _buyNote;
    [ObservableProperty] private bool _canSell;
    [ObservableProperty] private bool _canBuy;
    [ObservableProperty] private bool _canPlace;

    [ObservableProperty] private string _spreadText = "";
    /// <summary>
    /// Shows an ellipsis until the first margin result, a dash while the volume is invalid, and
    /// "not available" when the request fails.
    /// </summary>
    [ObservableProperty] private string _marginText = "…";
    [ObservableProperty] private string _pointValueText = "";
    [ObservableProperty] private string _quoteNote = "";

    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsEditing), nameof(IsSending), nameof(IsDone))]
    private TicketState _state;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsSuccess), nameof(IsRefused), nameof(IsUnknown))]
    private ResultTone _resultTone;

    [ObservableProperty] private string _resultTitle = "";
    [ObservableProperty] private string _resultText = "";
    [ObservableProperty] private string _resultDetail = "";

    /// <summary>
    /// The backing fields are assigned directly, so the generated change hooks do not run here;
    /// _quote must be set before Revalidate and RefreshPrices read it.
    /// </summary>
    public OrderTicketViewModel(TerminalSession session, SymbolInfo symbol,
        long? volume = null, TimeProvider? time = null)
    {
        _session = session;
        _time = time ?? TimeProvider.System;
        Symbols = session.Catalog.Symbols.Where(s => s.Tradable).ToList();
        _symbol = symbol;
        _volumeText = Volume.FormatLots(volume ?? DefaultVolume(symbol));
        _type = Types[0];
        _quote = session.Quotes.Get(symbol.Index);
        Revalidate();
        RefreshPrices();
        QueueCalc();
    }

    /// <summary>
    /// Names the symbol whose quotes this ticket wants; OnQuote still drops slots for any other
    /// index.
    /// </summary>
    public SymbolInfo? QuoteSymbol => Symbol;
    public event Action? CloseRequested;

    public bool IsPending => Type.Kind != OrderKind.Market;
    public bool IsMarket => !IsPending;
    public bool IsExpirySpecified => ExpiryIndex == (int)ExpiryChoice.Specified;
    public bool IsEditing => State == TicketState.Editing;
    public bool IsSending => State == TicketState.Sending;
    public bool IsDone => State == TicketState.Done;
    public bool IsSuccess => ResultTone == ResultTone.Success;
    public bool IsRefused => ResultTone == ResultTone.Refused;
    public bool IsUnknown => ResultTone == ResultTone.Unknown;

    /// <summary>
    /// Computed from Symbol, so OnSymbolChanged raises its change notice by hand.
    /// </summary>
    public string Title => "New order · " + Symbol.Name;

    /// <summary>
    /// Null until a send completes; NewOrder clears it again.
    /// </summary>
    public OrderOutcome? LastOutcome { get; private set; }

    /// <summary>
    /// Starts at 1000 or MinVolume, whichever is larger, rounds to the step when one is set, then
    /// caps at MaxVolume; with MinVolume 500, MaxVolume 800 and no step the result is 800.
    /// </summary>
    public static long DefaultVolume(SymbolInfo s)
    {
        var v = Math.Max(s.MinVolume, 1000);
        if (s.VolumeStep > 0) v = Volume.RoundToStep(v, s.VolumeStep, Rounding.HalfUp);
        return Math.Min(v, s.MaxVolume);
    }

    public void OnQuote(QuoteSlot q)
    {
        // Slots for other symbols, or the same slot again, change nothing.
        if (q.Index != Symbol.Index || q == _quote) return;
        _quote = q;
        RefreshPrices();
        Revalidate();
    }

    /// <summary>
    /// Without a quote the prices go blank; the spread is Ask minus Bid in the quote's raw units,
    /// not formatted with Symbol.Digits.
    /// </summary>
    private void RefreshPrices()
    {
        Bid.Set(_quote.HasQuote ? _quote.Bid : null, Symbol.Digits);
        Ask.Set(_quote.HasQuote ? _quote.Ask : null, Symbol.Digits);
        SpreadText = _quote.HasQuote
            ? (_quote.Ask - _quote.Bid).ToString(CultureInfo.InvariantCulture)
            : "—";
        QuoteNote = _quote.HasQuote ? "" : "No price right now: orders are off until the server quotes this symbol.";
    }

    partial void OnSymbolChanged(SymbolInfo value)
    {
        // The quote is swapped first because everything after it reads _quote. Price, stop loss
        // and take profit are cleared because they were typed for the previous symbol.
        _quote = _session.Quotes.Get(value.Index);
        PriceText = SlText = TpText = "";
        // The volume is reset only when it parses and breaks the new symbol's limits; text that
        // does not parse is left for Revalidate to flag.
        if (TradeRules.TryParseLots(VolumeText, out var v) && TradeRules.CheckVolume(value, v) != null)
            VolumeText = Volume.FormatLots(DefaultVolume(value));
        OnPropertyChanged(nameof(Title));
        RefreshPrices();
        Revalidate();
        QueueCalc();
    }

    partial void OnTypeChanged(OrderTypeChoice value)
    {
        // Seeds an empty price from the ask for buy kinds and from the bid for sell kinds, and
        // only when a quote exists, so a typed price is kept.
        if (value.Kind != OrderKind.Market && string.IsNullOrWhiteSpace(PriceText) && _quote.HasQuote)
        {
            var buying = value.Kind is OrderKind.BuyLimit or OrderKind.BuyStop;
            PriceText = Symbol.FormatPrice(buying ? _quote.Ask : _quote.Bid);
        }
        Revalidate();
    }

    partial void OnVolumeTextChanged(string value)
    {
        Revalidate();
        QueueCalc();
    }

    partial void OnPriceTextChanged(string value) => Revalidate();
    partial void OnSlTextChanged(string value) => Revalidate();
    partial void OnTpTextChanged(string value) => Revalidate();
    partial void OnDeviationTextChanged(string value) => Revalidate();

    partial void OnExpiryIndexChanged(int value)
    {
        // Seeds one day ahead, cut to a whole minute: 90,061,234 ms becomes 1,501 × 60,000 =
        // 90,060,000 ms.
        if (value == (int)ExpiryChoice.Specified && string.IsNullOrWhiteSpace(ExpiryText))
            ExpiryText = Fmt.ExpiryField(_time.GetUtcNow().AddDays(1).ToUnixTimeMilliseconds() / 60_000 * 60_000);
        Revalidate();
    }

    partial void OnExpiryTextChanged(string value) => Revalidate();

    [RelayCommand] private void VolumeUp() => StepVolume(+1);
    [RelayCommand] private void VolumeDown() => StepVolume(-1);

    private void StepVolume(int dir)
    {
        // A VolumeStep of 0 still moves by one unit.
        var step = Math.Max(1, Symbol.VolumeStep);
        // Adds one step, then rounds back toward where it came from. For example, 1.23 lots with
        // step 0.1 going up becomes 1.3, and 1.3 becomes 1.4. The result is kept between the
        // symbol's minimum and maximum volume.
        var next = TradeRules.TryParseLots(VolumeText, out var p)
            ? Volume.RoundToStep(p + dir * step, step, dir > 0 ? Rounding.Down : Rounding.Up)
            : DefaultVolume(Symbol);
        // A volume that does not parse is replaced by DefaultVolume instead of being stepped.
        VolumeText = Volume.FormatLots(Math.Clamp(next, Symbol.MinVolume, Symbol.MaxVolume));
    }

    /// <summary>
    /// Runs after every field change and again before each send, so the flags reflect the newest
    /// quote and text.
    /// </summary>
    public void Revalidate()
    {
        // Once Sending or Done, basics is false, so all three send flags go false.
        var editing = State == TicketState.Editing;

        VolumeError = TradeRules.TryParseLots(VolumeText, out var volume)
            ? TradeRules.CheckVolume(Symbol, volume)?.Message
            : "Enter a volume in lots, up to 4 decimals.";

        // The hint says an empty stop is allowed, so empty text counts as a successful parse.
        bool slOk = TradeRules.TryParsePrice(SlText, Symbol.Digits, out var slPrice);
        bool tpOk = TradeRules.TryParsePrice(TpText, Symbol.Digits, out var tpPrice);
        var priceHint = $"Enter a price with up to {Symbol.Digits} decimals, or leave it empty.";
        SlError = slOk ? null : priceHint;
        TpError = tpOk ? null : priceHint;

        // Cleared on each pass so messages from an earlier pass or from the other order kind do
        // not linger; SlError and TpError were already rewritten above.
        PriceError = ExpiryError = DeviationError = BuyNote = SellNote = null;

        var basics = VolumeError == null && slOk && tpOk && _quote.HasQuote && editing;

        if (IsMarket)
        {
            if (!string.IsNullOrWhiteSpace(DeviationText))
            {
                // NumberStyles.None accepts digits only, so signs and decimals fail; values above
                // 1,000,000 are refused too. Empty text leaves the deviation out of the order.
                if (!long.TryParse(DeviationText.Trim(), NumberStyles.None,
                        CultureInfo.InvariantCulture, out var d) || d > 1_000_000)
                    DeviationError = "Whole points, or leave it empty for the account's setting.";
            }

            // Buy stops are checked against the bid and sell stops against the ask; without a
            // quote or with unparsed stops both lists stay empty.
            var buyStops = slOk && tpOk && _quote.HasQuote
                ? TradeRules.CheckStops(Symbol, OrderSide.Buy, _quote.Bid, slPrice, tpPrice)
                : [];
            var sellStops = slOk && tpOk && _quote.HasQuote
                ? TradeRules.CheckStops(Symbol, OrderSide.Sell, _quote.Ask, slPrice, tpPrice)
                : [];

            if (buyStops.Count > 0 && sellStops.Count > 0)
            {
                // Both directions refused: the problem is the stops, not the market.
                if (SlError == null)
                    SlError = buyStops.Concat(sellStops).FirstOrDefault(e => e.Field == TicketField.StopLoss)?.Message;
                // Only a still-empty error is filled, from the first TakeProfit issue, buy issues
                // before sell.
                if (TpError == null)
                    TpError = buyStops.Concat(sellStops).FirstOrDefault(e => e.Field == TicketField.TakeProfit)?.Message;
            }
            else
            {
                // With only one side refused, the field errors stay clear and a note explains why
                // that button is off.
                if (buyStops.Count > 0) BuyNote = "Buy is off: " + LowerFirst(buyStops[0].Message);
                if (sellStops.Count > 0) SellNote = "Sell is off: " + LowerFirst(sellStops[0].Message);
            }

            var fields = basics && DeviationError == null;
            CanBuy = fields && buyStops.Count == 0;
            CanSell = fields && sellStops.Count == 0;
            // Place is for pending kinds only.
            CanPlace = false;
        }
        else
        {
            CanBuy = CanSell = false;
            long? price = null;
            // TryParsePrice can succeed with a null price on empty text, so null is treated as
            // missing here.
            if (!TradeRules.TryParsePrice(PriceText, Symbol.Digits, out price) || price == null)
                PriceError = $"Enter the order price with up to {Symbol.Digits} decimals.";
            else if (_quote.HasQuote)
                PriceError = TradeRules.CheckPendingPrice(Symbol, Type.Kind, price.Value,
                    _quote.Bid, _quote.Ask)?.Message;

            // Stops are checked against the price the order would open at.
            if (price is { } p0 && PriceError == null && slOk && tpOk)
                foreach (var issue in TradeRules.CheckStops(Symbol,
                             TradeRules.SideOf(Type.Kind), p0, slPrice, tpPrice))
                {
                    // ??= keeps a parse error ahead of a stop rule message; the side comes from
                    // the pending kind.
                    if (issue.Field == TicketField.StopLoss) SlError ??= issue.Message;
                    else TpError ??= issue.Message;
                }

            // Only a specified expiry needs input; Today and good-till-cancelled are computed or
            // absent.
            if (ExpiryIndex == (int)ExpiryChoice.Specified)
            {
                if (!Fmt.TryParseExpiry(ExpiryText, out var ms))
                    ExpiryError = "Use yyyy.mm.dd hh:mm (server time, UTC).";
                else if (ms <= _time.GetUtcNow().ToUnixTimeMilliseconds())
                    ExpiryError = "The expiry must be in the future.";
            }

            CanPlace = basics && PriceError == null && SlError == null && TpError == null && ExpiryError == null;
        }
    }

    /// <summary>
    /// Today gives the last millisecond of the current UTC day, the next UTC midnight minus 1 ms;
    /// any other choice that is not Specified gives null.
    /// </summary>
    private long? ExpiryMs() => (ExpiryChoice)ExpiryIndex switch
    {
        ExpiryChoice.Today => (_time.GetUtcNow().UtcDateTime.Date.AddDays(1) - DateTime.UnixEpoch).Ticks / TimeSpan.TicksPerMillisecond - 1,
        ExpiryChoice.Specified => Fmt.TryParseExpiry(ExpiryText, out var ms) ? ms : null,
        _ => null
    };

    [RelayCommand]
    private Task Sell() => SendMarketAsync(OrderSide.Sell);

    [RelayCommand]
    private Task Buy() => SendMarketAsync(OrderSide.Buy);

    private Task SendMarketAsync(OrderSide side)
    {
        // Revalidated here so a quote that moved since the last edit can still block the send.
        Revalidate();
        if (!(side == OrderSide.Buy ? CanBuy : CanSell)) return Task.CompletedTask;
        // The expected price is the shown ask for a buy and the shown bid for a sell; the
        // deviation is null when the field is empty.
        var (expected, deviation) = (side == OrderSide.Buy ? Ask.Points : Bid.Points,
            long.TryParse(DeviationText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var d)
                ? d : (long?)null);
        return SendAsync(Build(OrderKind.Market, side, null, expected, deviation));
    }

    [RelayCommand]
    private Task Place()
    {
        Revalidate();
        if (!CanPlace) return Task.CompletedTask;
        // CanPlace was true, so the price parsed to a value.
        TradeRules.TryParsePrice(PriceText, Symbol.Digits, out var price);
        return SendAsync(Build(Type.Kind, null, price, null, null));
    }

    private OrderTicket Build(OrderKind kind, OrderSide? side, long? price,
        long? expected, long? deviation)
    {
        // The parse results are ignored because callers build only after Revalidate passed. A
        // blank comment becomes null, and expiry is sent only for pending kinds.
        TradeRules.TryParseLots(VolumeText, out var volume);
        TradeRules.TryParsePrice(SlText, Symbol.Digits, out var sl);
        TradeRules.TryParsePrice(TpText, Symbol.Digits, out var tp);
        return new OrderTicket(
            Symbol, kind, side, volume, price, sl, tp,
            Comment: string.IsNullOrWhiteSpace(Comment) ? null : Comment.Trim(),
            Expiry: kind == OrderKind.Market ? null : ExpiryMs(),
            ExpectedPricePoints: expected,
            MaxDeviationPoints: deviation);
    }

    private async Task SendAsync(OrderTicket t)
    {
        // A second call during Sending or Done returns without sending.
        if (State != TicketState.Editing) return;
        State = TicketState.Sending;
        // Cleared before the await so the buttons stay off while the request is in flight.
        CanBuy = CanSell = CanPlace = false;
        var outcome = await _session.Orders.PlaceAsync(t);
        LastOutcome = outcome;
        ShowOutcome(t, outcome);
        State = TicketState.Done;
    }

    /// <summary>
    /// Filled reads the returned position and Placed the returned order; every other kind shows the
    /// ticket's own description.
    /// </summary>
    private void ShowOutcome(OrderTicket t, OrderOutcome r)
    {
        var d = Symbol.Digits;
        switch (r.Kind)
        {
            case OrderOutcomeKind.Filled:
                var p = r.Result!.Position!;
                ResultTone = ResultTone.Success;
                ResultTitle = "Order filled";
                ResultText = $"{(p.Side == "buy" ? "Buy" : "Sell")} {Fmt.Lots(p.Lots)} {p.Symbol} at {Fmt.PriceOf(p.OpenPrice, d)}";
                // A stop loss or take profit of 0 or null is left out of the detail line.
                var net = $"Position #{p.Id}"
                    + (p.Sl is { } sl && sl != 0 ? $" · SL {Fmt.PriceOf(sl, d)}" : "")
                    + (p.Tp is { } tp && tp != 0 ? $" · TP {Fmt.PriceOf(tp, d)}" : "");
                ResultDetail = net;
                break;
            case OrderOutcomeKind.Placed:
                var o = r.Result!.Order!;
                ResultTone = ResultTone.Success;
                ResultTitle = "Order placed";
                ResultText = $"{TradeRules.KindText(TradeRules.ParseWire(o.Type))} {Fmt.Lots(o.Lots)} {o.Symbol} at {Fmt.PriceOf(o.Price, d)}";
                // An order with no expiry is shown as good till cancelled.
                ResultDetail = $"Order #{o.Id} · " +
                    (o.Expiry is { } e ? "expires " + Fmt.Time(e) + " UTC" : "good till cancelled");
                break;
            case OrderOutcomeKind.Rejected:
                ResultTone = ResultTone.Refused;
                ResultTitle = "Order not accepted";
                ResultText = r.Message ?? "Refused by the server.";
                ResultDetail = Capitalize(t.Describe()) + ". Nothing was opened.";
                break;
            default:
                ResultTone = ResultTone.Unknown;
                ResultTitle = "No answer from the server";
                ResultText = r.Message ?? "Check your positions before you send it again.";
                // Shows the first eight characters of the client order id so the request can be
                // matched later.
                ResultDetail = Capitalize(t.Describe()) + " · request " + r.ClientOrderId[..8];
                break;
        }
    }

    [RelayCommand]
    private void NewOrder()
    {
        // Field texts are kept, so the same order can be edited and sent again; Revalidate turns
        // the flags back on.
        State = TicketState.Editing;
        LastOutcome = null;
        Revalidate();
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();

    /// Recomputes the margin. Typing fast shouldn't fire a request per keystroke.
    private void QueueCalc()
    {
        // Cancelled before the volume check, so a stale result cannot overwrite the dash set
        // below.
        _calcCts?.Cancel();
        if (!TradeRules.TryParseLots(VolumeText, out var v) || TradeRules.CheckVolume(Symbol, v) != null)
        {
            MarginText = "—";
            PointValueText = "";
            return;
        }
        var cts = _calcCts = new CancellationTokenSource();
        // The symbol is captured so the request stays tied to the symbol chosen when it was
        // queued.
        var sym = Symbol;
        // The task is not awaited; CalcAsync catches cancellation and API or transport errors
        // itself.
        _ = CalcAsync(sym, v, cts.Token);
    }

    private async Task CalcAsync(SymbolInfo sym, long volume, CancellationToken ct)
    {
        try
        {
            // A change within 150 ms cancels this call before any request goes out.
            await Task.Delay(150, ct);
            var c = await _session.Rest.CalcAsync(sym.Name, Scaled.Format(volume, 4), ct);
            // Cancellation can land after the response arrives, so the result of a superseded call
            // is dropped here.
            if (ct.IsCancellationRequested) return;
            MarginText = Fmt.Money(c.Margin) + " " + c.Currency;
            PointValueText = c.PointValue.ToString("0.00##", CultureInfo.InvariantCulture)
                + " " + c.Currency + " per point";
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is ApiException or TransportException)
        {
            // A superseded call that fails leaves the newer call's text untouched.
            if (!ct.IsCancellationRequested) { MarginText = "not available"; PointValueText = ""; }
        }
    }

    /// <summary>
    /// Used to fold a stop rule message into "Buy is off: …"; an empty string comes back unchanged.
    /// </summary>
    private static string LowerFirst(string s) => s.Length == 0 ? s : char.ToLowerInvariant(s[0]) + s[1..];
    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
