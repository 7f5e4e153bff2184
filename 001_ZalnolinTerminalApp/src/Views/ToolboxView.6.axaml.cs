/*
 * Builds in code the grid row for one closed position, binding each cell to a property of the
 * row's data context and toggling up/down style classes from bound flags.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;

namespace Zalnolin.Terminal.App.Views;

/// <summary>Renders the ToolboxViewModel's tabs + grid. All logic lives in the VM.</summary>
public partial class ToolboxView : UserControl
{
    /// <summary>Builds one closed-position row: times, ticket, symbol, side, volume, prices, costs and profit.</summary>
    private static Control BuildClosedPositionRow()
    {
        var row = new Grid();
        row.Classes.Add("deal");
        // Ten fixed widths total 936 pixels, so the final star column (Profit) gets whatever width
        // is left after them and the 20 pixels of side margin.
        row.ColumnDefinitions = new ColumnDefinitions("150,80,90,56,70,92,150,92,86,70,*");
        row.Margin = new Thickness(10, 0, 10, 0);

        row.Children.Add(Cell(0, "OpenTime", "muted"));
        row.Children.Add(Cell(1, "Ticket", "muted"));

        var symbol = Cell(2, "Symbol");
        symbol.FontWeight = FontWeight.Medium;
        row.Children.Add(symbol);

        var side = Cell(3, "Type");
        // The binding and its negation keep exactly one of up or down applied to the side cell.
        side.BindClass("up", new Binding("IsBuy"), null);
        side.BindClass("down", new Binding("!IsBuy"), null);
        row.Children.Add(side);

        row.Children.Add(Cell(4, "Volume", "num"));
        row.Children.Add(Cell(5, "OpenPrice", "num"));

        var closeTime = Cell(6, "CloseTime", "muted");
        // The extra left gap visually separates the closing fields from the opening ones.
        closeTime.Margin = new Thickness(16, 0, 0, 0);
        row.Children.Add(closeTime);

        row.Children.Add(Cell(7, "ClosePrice", "num"));
        row.Children.Add(Cell(8, "Commission", "num", "muted"));
        row.Children.Add(Cell(9, "Swap", "num", "muted"));

        var profit = Cell(10, "Profit", "num");
        // Profit uses two separate properties rather than one negation, so the classes are not
        // forced to be opposites.
        profit.BindClass("up", new Binding("ProfitUp"), null);
        profit.BindClass("down", new Binding("ProfitDown"), null);
        row.Children.Add(profit);

        return row;
    }
}
