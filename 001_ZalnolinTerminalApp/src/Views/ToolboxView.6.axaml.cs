using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Zalnolin.Terminal.Core.Models;
using Zalnolin.Terminal.Services;
using Zalnolin.Terminal.ViewModels;

namespace Zalnolin.Terminal.App.Views;

/// <summary>Renders the ToolboxViewModel's tabs + grid. All logic lives in the VM.</summary>
public partial class ToolboxView : UserControl
{
    public ToolboxView()
    {
        InitializeComponent();

        // The DataGrid loads rows lazily as the user scrolls (UI thread). Pre-fetch
        // at most one 400px batch per frame while the viewport nears the bottom, so
        // LoadMore never runs in a burst (the loading=true / hasMore=false race),
        // while still keeping up with fast scrolls.
        if (this.FindControl<ListBox>("OrdersBook") is { } book)
            book.AddHandler(ScrollViewer.ScrollChangedEvent, (_, _) => QueueLoadMore());
        if (this.FindControl<DataGrid>("OrdersGrid") is { } grid)
            grid.AddHandler(ScrollViewer.ScrollChangedEvent, (_, _) => QueueLoadMore());
    }

    /// <summary>Requests at most one more page per frame while scrolled near the bottom.</summary>
    private void QueueLoadMore()
    {
        if (_loadQueued) return;
        // Skips when no more pages exist or a load is already in flight, so scroll events during a
        // fetch never stack another request.
        if (DataContext is not ToolboxViewModel vm || !vm.OrdersHasMore || vm.OrdersLoading) return;
        if (this.FindControl<ScrollViewer>("OrdersScroller") is not { } sv) return;

        // Set before posting so every scroll event until the posted callback runs is dropped,
        // giving at most one queued check at a time.
        _loadQueued = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Cleared first, so the next scroll event can queue again even if this check loads
            // nothing.
            _loadQueued = false;
            // Conditions are re-read inside the callback because the DataContext, loading state or
            // scroll position may have changed since posting. Example: Offset 1200 + Viewport 500
            // = 1700 ≥ Extent 2000 − 400 = 1600, so a page loads.
            if (DataContext is ToolboxViewModel cur && cur.OrdersHasMore && !cur.OrdersLoading
                && sv.Offset.Y + sv.Viewport.Height >= sv.Extent.Height - 400)
            {
                cur.LoadMoreOrders();
            }
        });
    }

    private bool _loadQueued;

    /// <summary>Builds one closed-deal row: times, ticket, symbol, side, volume, prices, costs and profit.</summary>
    private static Control BuildDealRow()
    {
        var row = new Grid();
        row.Classes.Add("deal");
        // Eleven columns, indexed 0 to 10 by the cells below; the last star column takes the
        // remaining width.
        row.ColumnDefinitions = new ColumnDefinitions("150,80,90,56,70,92,150,92,86,70,*");
        row.Margin = new Thickness(10, 0, 10, 0);

        row.Children.Add(Cell(0, "Time", "muted"));
        row.Children.Add(Cell(1, "Ticket", "muted"));

        var symbol = Cell(2, "Symbol");
        symbol.FontWeight = FontWeight.Medium;
        row.Children.Add(symbol);

        var side = Cell(3, "Side");
        side.BindClass("up", new Binding("IsBuy"), null);
        // Side gets exactly one of "up" or "down", since IsBuy and its negation are always
        // opposite.
        side.BindClass("down", new Binding("!IsBuy"), null);
        row.Children.Add(side);

        row.Children.Add(Cell(4, "Volume", "num"));
        row.Children.Add(Cell(5, "OpenPrice", "num"));

        var closeTime = Cell(6, "CloseTime", "muted");
        closeTime.Margin = new Thickness(16, 0, 0, 0);
        row.Children.Add(closeTime);

        row.Children.Add(Cell(7, "ClosePrice", "num"));
        row.Children.Add(Cell(8, "Commission", "num", "muted"));
        row.Children.Add(Cell(9, "Swap", "num", "muted"));

        var profit = Cell(10, "Profit", "num");
        profit.BindClass("up", new Binding("IsProfit"), null);
        // Profit is bound to two separate flags, so a value that is neither profit nor loss gets
        // neither colour class.
        profit.BindClass("down", new Binding("IsLoss"), null);
        row.Children.Add(profit);

        return row;
    }

    /// <summary>A text cell in the given column, bound to <paramref name="path"/>.</summary>
    private static TextBlock Cell(int column, string path, params string[] classes)
    {
        var cell = new TextBlock();
        Grid.SetColumn(cell, column);
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        cell.Classes.AddRange(classes);
        return cell;
    }
}
