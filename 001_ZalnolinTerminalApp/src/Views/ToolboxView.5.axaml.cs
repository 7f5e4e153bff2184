/*
 * Builds one deal row in code as an eleven-column Grid of TextBlocks bound by property path to the
 * row's data context. Style classes such as "balance", "bold", "up" and "down" switch on and off
 * through boolean bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Zalnolin.Terminal.App.Views;

public partial class ToolboxView : UserControl
{
    private static Control BuildDealRow()
    {
        // The ten fixed widths sum to 892 pixels, and the final "*" column takes the rest, so only
        // the Comment cell stretches.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("150,70,90,92,72,70,92,86,70,100,*"),
            Margin = new Thickness(10, 0, 10, 0)
        };
        row.Classes.Add("deal");
        row.BindClass("balance", new Binding("IsBalance"), null);

        // The helper captures row, so each cell joins the grid as soon as it is created.
        TextBlock AddCell(int column, string path, params string[] classes)
        {
            var cell = new TextBlock();
            Grid.SetColumn(cell, column);
            cell.Bind(TextBlock.TextProperty, new Binding(path));
            cell.Classes.AddRange(classes);
            row.Children.Add(cell);
            return cell;
        }

        AddCell(0, "Time", "muted");
        AddCell(1, "Ticket", "muted");

        var symbol = AddCell(2, "Symbol");
        symbol.FontWeight = FontWeight.Medium;

        var type = AddCell(3, "Type");
        // Uses the same IsBalance flag as the row's "balance" class.
        type.BindClass("bold", new Binding("IsBalance"), null);

        AddCell(4, "Entry", "muted");
        AddCell(5, "Volume", "num");
        AddCell(6, "Price", "num");
        AddCell(7, "Commission", "num", "muted");
        AddCell(8, "Swap", "num", "muted");

        // Profit can carry both "up" and "down" if ProfitUp and ProfitDown are both true; neither applies
        // when both are false.
        var profit = AddCell(9, "Profit", "num");
        profit.BindClass("up", new Binding("ProfitUp"), null);
        profit.BindClass("down", new Binding("ProfitDown"), null);

        var comment = AddCell(10, "Comment", "faint");
        comment.Margin = new Thickness(16, 0, 0, 0);
        // Long comments end in an ellipsis inside the star column.
        comment.TextTrimming = TextTrimming.CharacterEllipsis;

        return row;
    }
}
