using CommunityToolkit.Mvvm.ComponentModel;
using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.Units;

namespace Zalnolin.Terminal.App.ViewModels.Trading;

/// <summary>An open ticket or edit window that follows its symbol's quote every frame.</summary>
public interface ILiveQuoteTarget
{
    SymbolInfo QuoteSymbol { get; }
    void OnQuote(QuoteSlot quote);
}

/// <summary>The expiry combo's entries, in their order.</summary>
public enum ExpiryChoice { GoodTillCancelled, Today, Specified }

/// <summary>
/// A live price as points and as text, split the way dealers read it: the head, the big figure
/// and the last (fractional) digit, e.g. 1.08 | 25 | 3. No price reads as a dash.
/// </summary>
public sealed partial class PriceDisplay : ObservableObject
{
    [ObservableProperty] private long? _points;
    [ObservableProperty] private string _text = "—";
    [ObservableProperty] private string _head = "";
    [ObservableProperty] private string _big = "—";
    [ObservableProperty] private string _tail = "";

    public void Set(long? points, int digits)
    {
        Points = points;
        if (points is not { } p)
        {
            (Text, Head, Big, Tail) = ("—", "", "—", "");
            return;
        }
        var text = Price.Format(p, digits);
        // An odd number of digits ends in a fractional pip, shown small after the big figure.
        var tail = digits % 2 == 1 ? 1 : 0;
        // The big figure is the two digits before the tail, with a decimal point between them kept in.
        var start = text.Length - tail;
        for (var seen = 0; start > 0 && seen < 2; start--)
            if (char.IsDigit(text[start - 1])) seen++;
        Text = text;
        Head = text[..start];
        Big = text[start..^tail];
        Tail = text[^tail..];
    }
}
