using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.Charts;
using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.Protocol;
using Zalnolin.Terminal.Core.Units;

namespace Zalnolin.Terminal.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>The keyboard shortcuts shown in the help list.</summary>
    public static IReadOnlyList<Shortcut> Shortcuts { get; } =
    [
        new("F9", "New order window", "Trading"),
        new("Esc", "Put the drawing tool down; cancel a drag", "Trading"),
        new("Delete", "Delete the selected object", "Chart"),
        new("+  /  −", "Zoom in / out (chart in focus)", "Chart"),
        new("← / →", "Scroll back / forward (chart in focus)", "Chart"),
        new("End", "Go to the latest bar (chart in focus)", "Chart"),
        new("Alt+1 / Alt+2 / Alt+3", "Bar chart / candlesticks / line chart", "Chart"),
        new("Ctrl+G", "Grid on or off", "Chart"),
        new("Ctrl+L", "Volumes on or off", "Chart"),
        new("Ctrl+F", "Crosshair on or off", "Chart"),
        new("Ctrl+I", "Indicators on the chart", "Chart"),
        new("Ctrl+Tab / Ctrl+Shift+Tab", "Next / previous chart", "Window"),
        new("Ctrl+F4", "Close the chart", "Window"),
        new("Alt+R", "Tile charts or show them as tabs", "Window"),
        new("Ctrl+M / Ctrl+N / Ctrl+D / Ctrl+T", "Market Watch / Navigator / Data Window / Toolbox: open or close", "Window"),
        new("F11", "Full screen on or off", "Window"),
        new("Ctrl+O", "Options", "Window"),
        new("F1", "This list", "Window")];

    /// <summary>Opens or updates the chart of <paramref name="sym"/> at the selected chart's
    /// timeframe.</summary>
    private void OpenChartFromQuote(SymbolInfo sym)
    {
        // With no chart selected, the chart opens at M15; the chart type is always bars, whatever
        // the selected chart shows.
        OpenChart(sym, SelectedChart?.Timeframe ?? Timeframe.M15, ChartType.Bars);
    }

    /// <summary>Puts an order ticket for <paramref name="sym"/> on screen.</summary>
    private void OpenTicketFromQuote(SymbolInfo sym)
    {
        OpenNewOrder(sym);
    }

    /// <summary>Notes that a deal came in.</summary>
    private void OnDeal(EventFrame frame)
    {
        // Only a flag is set here; the frame's contents are not read, so deals are picked up
        // wherever the flag is checked.
        _dealsDirty = true;
    }

    /// <summary>
    /// A null price stays null instead of becoming zero, so a missing quote is never sent as a
    /// price of 0.
    /// </summary>
    private static long? ToPrice(decimal? v, int digits)
        => v is { } c ? Price.FromDecimal(c, digits) : null;

    /// <summary>One navigator folder for <paramref name="group"/>, holding every indicator of
    /// that group.</summary>
    private static NavNode IndicatorFolder(IndicatorGroup group)
        => new(Loc.T(group.ToString()), null, "IconFolder",
               [.. Enum.GetValues<IndicatorKind>()
                       .Where(k => IndicatorConfig.GroupOf(k) == group)
                       .Select(k => new NavNode(
                           Loc.T(IndicatorConfig.DisplayName(k)), null, "IconIndicator", Array.Empty<NavNode>(), k))]);

    private static TimeframeButton TimeframeButtonFor(Timeframe tf) => new(tf);

    /// <summary>Measures how quickly the server at <paramref name="uri"/> answers.</summary>
    private static async Task<int?> PingServerAsync(Uri uri)
    {
        // A fresh client per ping is disposed when the method returns.
        using var http = new HttpClient();
        // Two is passed to the ping along with no cancellation token; ConfigureAwait(true) brings
        // the result back on the calling context, so the UI thread may use it.
        return await ServerDirectory.PingAsync(http, uri, 2, default).ConfigureAwait(true);
    }

    /// <summary>Closes every position in the row's symbol, at market. The confirmation lists
    /// what is bought, sold and net, because the row's NET figure alone never shows which way
    /// the exposure runs.</summary>
    [RelayCommand]
    public async Task CloseSymbol(ExposureRow? row)
    {
        // A null row or a symbol the catalog does not know ends the call quietly, with no prompt.
        if (row == null || !Session.Catalog.TryGet(row.Symbol, out var s))
            return;
        // Positions are matched by symbol name; with no current account the list is empty and
        // nothing is asked.
        List<PositionDto> list = Session.Account.Current?.Positions.Where(p => p.Symbol == s.Name).ToList()
                                 ?? new List<PositionDto>();
        if (list.Count == 0)
            return;
        int num = list.Count;
        // The count sets the plural, so one position reads "1 EURUSD position" and three read "3
        // ... positions".
        if (!await AskAsync(new ConfirmRequest("Close all " + s.Name + " positions", $"Close {num} {s.Name} position{((num == 1) ? "" : "s")} at market (bought {row.BuyLots}, sold {row.SellLots}, net {row.NetLots} {row.Direction})? " + "Each closes at the price the server has when it gets the request. Positions in other symbols stay open.", "Close " + s.Name, true)))
            return;
        // Only reached after the trader confirms; cancelling the prompt sends nothing.
        var outcome = await Session.Orders.CloseSymbolAsync(s);
        ShowNotice(outcome, "close " + s.Name);
    }
}
