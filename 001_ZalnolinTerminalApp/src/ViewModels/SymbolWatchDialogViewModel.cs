using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.Units;

namespace Zalnolin.Terminal.App.ViewModels;

/// <summary>A named set of symbols with its category.</summary>
public sealed record SymbolSet(string Name, string Category);

/// <summary>
/// One Market Watch row: the symbol's bid, ask, spread and daily change, with the up/down
/// flashes of the last quote change.
/// </summary>
public sealed partial class SymbolRowViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public SymbolRowViewModel(SymbolInfo symbol) => Symbol = symbol;

    public SymbolInfo Symbol { get; }
    public string Name => Symbol.Name;
    public string Description => Symbol.Description;

    /// <summary>
    /// Zero in _bid or _ask means no previous quote, so the next quote sets a baseline without
    /// flashing. _flashUntil of zero means no flash is pending.
    /// </summary>
    private long _bid, _ask, _flashUntil;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _bidText = "—";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _askText = "—";
    /// <summary>Ask−Bid in points = the Spread column.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _spreadText = "";
    /// <summary>Change = Bid vs the daily open, e.g. "+0.12%".</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _changeText = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _bidFlashUp, _bidFlashDown;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _askFlashUp, _askFlashDown;
    /// <summary>Direction of the last Bid change.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _lastUp, _lastDown;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _changeUp, _changeDown;

    /// <summary>True while a flash is on.</summary>
    public bool IsFlashing => _flashUntil != 0;

    /// <summary>Update the row from a push snapshot ("—" if N/A); returns true if any
    /// flash turned on. Bid and Ask each compare with their own previous value.</summary>
    public bool Apply(QuoteSlot q, long now, long dailyOpen)
    {
        if (!q.HasQuote)
        {
            BidText = AskText = "—";
            // Clearing the stored prices keeps the first quote after a gap from flashing against
            // stale values.
            SpreadText = ChangeText = ""; _ask = _bid = 0;
            return false;
        }
        int digits = Symbol.Digits;
        bool up = _bid != 0 && q.Bid > _bid;           // Bid strictly higher
        bool down = _bid != 0 && q.Bid < _bid;
        bool aUp = _ask != 0 && q.Ask > _ask;
        bool aDown = _ask != 0 && q.Ask < _ask;        // Ask flashes on its own; only Bid sets the last direction
        _bid = q.Bid; _ask = q.Ask;
        BidText = Price.Format(q.Bid, digits); AskText = Price.Format(q.Ask, digits);
        long sPts = q.Ask - q.Bid;
        SpreadText = sPts.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Without a positive daily open the previous change text and colours stay as they were.
        if (dailyOpen > 0)
        {
            // The result is in hundredths of a percent. With an open of 10000 and a bid of 10123,
            // (123 × 10000) / 10000 gives 123, which shows as "+1.23%".
            long pct = Scaled.DivRound((q.Bid - dailyOpen) * 10000L, dailyOpen); // 2 decimals: 123 = 1.23%
            ChangeText = (pct > 0 ? "+" : "") + Scaled.Format(pct, 2) + "%";
            ChangeUp = pct > 0; ChangeDown = pct < 0;
        }
        // An unchanged quote keeps any running flash and its deadline. It only refreshes the text.
        if (!up && !down && !aUp && !aDown) return false;
        BidFlashUp = up; BidFlashDown = down; AskFlashUp = aUp; AskFlashDown = aDown;
        if (up || down) { LastUp = up; LastDown = down; } // the direction changes only on a Bid change
        // The time is in the same units as the now values passed to Decay. Each new move pushes
        // the deadline forward instead of stacking flashes.
        _flashUntil = now + 600; // the flash is just an indicator — kept short
        return true;
    }

    /// <summary>Turn the flash off once the deadline passes; returns true while any is still on.</summary>
    public bool Decay(long now)
    {
        // With no flash pending, the flags are left alone, so idle rows raise no property changes.
        if (_flashUntil == 0) return false;
        if (now < _flashUntil) return true;
        _flashUntil = 0;
        // LastUp and LastDown stay set after the flash ends; only the flash flags are reset.
        BidFlashUp = BidFlashDown = AskFlashUp = AskFlashDown = false;
        return false;
    }
}
