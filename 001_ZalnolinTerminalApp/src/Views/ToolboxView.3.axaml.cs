using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.App.ViewModels;

namespace Zalnolin.Terminal.App.Views;

// Positions panel: one row per open position, 13 columns, the last one holding the close button (X icon).
public partial class ToolboxView : UserControl
{
    // Context menu of the positions list. It sits on the list, not on a row: a row is replaced
    // whenever its profit moves, and a menu on it would close with it. It acts on the selection.
    private ContextMenu BuildPositionMenu()
    {
        var menu = new ContextMenu();
        var modify = new MenuItem();
        SetLocalized(modify, HeaderedSelectingItemsControl.HeaderProperty, "Modify or close…");
        modify.Click += OnModifyPosition;
        menu.Items.Add(modify);

        var close = new MenuItem();
        SetLocalized(close, HeaderedSelectingItemsControl.HeaderProperty, "Close position");
        close.Click += OnClosePosition;
        menu.Items.Add(close);

        menu.Items.Add(new Separator());

        var newOrder = new MenuItem { InputGesture = KeyGesture.Parse("F9") };
        SetLocalized(newOrder, HeaderedSelectingItemsControl.HeaderProperty, "New order");
        newOrder.Click += OnNewOrder;
        menu.Items.Add(newOrder);

        var closeAll = new MenuItem();
        SetLocalized(closeAll, HeaderedSelectingItemsControl.HeaderProperty, "Close all positions…");
        closeAll.Click += OnCloseAll;
        menu.Items.Add(closeAll);
        return menu;
    }

    // Row template of the positions list: 13-column grid, close button.
    private Border BuildPositionRow()
    {
        var row = new Border();
        row.Classes.Add("row");

        // There are 13 widths, and the column indices passed to Cell below must match them. Profit
        // (11) is the only star column and takes the leftover width. Column 12 is 34 px, sized for
        // the close button.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("96,64,130,50,60,84,84,84,84,70,74,*,34") };
        grid.Classes.Add("pos");

        var symbol = Cell(0, "Symbol");
        symbol.FontWeight = FontWeight.Medium;
        grid.Children.Add(symbol);
        grid.Children.Add(Cell(1, "Ticket", "muted"));
        grid.Children.Add(Cell(2, "Time", "muted"));

        var side = Cell(3, "Type");
        // IsBuy and !IsBuy are complementary, so exactly one of up/down is always set.
        side.BindClass("up", new Binding("IsBuy"), null!);
        side.BindClass("down", new Binding("!IsBuy"), null!);
        grid.Children.Add(side);

        grid.Children.Add(Cell(4, "Volume", "num"));
        grid.Children.Add(Cell(5, "OpenPrice", "num"));
        grid.Children.Add(Cell(6, "Sl", "num", "muted"));
        grid.Children.Add(Cell(7, "Tp", "num", "muted"));
        grid.Children.Add(Cell(8, "Price", "num"));
        grid.Children.Add(Cell(9, "Swap", "num", "muted"));
        grid.Children.Add(Cell(10, "Commission", "num", "muted"));

        var profit = Cell(11, "Profit", "num", "strong");
        // These are two separate flags. When neither ProfitUp nor ProfitDown is true, the cell gets
        // neither colour class.
        profit.BindClass("up", new Binding("ProfitUp"), null!);
        profit.BindClass("down", new Binding("ProfitDown"), null!);
        grid.Children.Add(profit);

        // It acts on press: the row may be replaced before the button is released.
        var closeButton = new Button { HorizontalAlignment = HorizontalAlignment.Right, ClickMode = ClickMode.Press };
        Grid.SetColumn(closeButton, 12);
        closeButton.Classes.Add("rowClose");
        closeButton.Click += OnClosePosition;
        SetLocalized(closeButton, ToolTip.TipProperty, "Close position");

        // The geometry is looked up once, when the row is built. The stroke brush is a dynamic
        // resource, so it follows theme changes.
        var icon = new Path
        {
            Data = this.FindResource("IconClose") as Geometry,
            [!Shape.StrokeProperty] = new DynamicResourceExtension("PxText3Brush"),
            StrokeThickness = 1.3,
            Width = 8,
            Height = 8,
            Stretch = Stretch.Uniform,
        };
        closeButton.Content = icon;
        grid.Children.Add(closeButton);

        row.Child = grid;
        return row;
    }

    private static TextBlock Cell(int column, string path, params string[] classes)
    {
        // The path is resolved against the row's DataContext.
        var text = new TextBlock { [!TextBlock.TextProperty] = new Binding(path) };
        Grid.SetColumn(text, column);
        text.Classes.AddRange(classes);
        return text;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // A localized value that comes back as a binding is bound, so the text follows later
        // language changes. Any other value is set once.
        var value = new TExtension(key).ProvideValue(null!);
        if (value is IBinding binding) target.Bind(property, binding);
        else target.SetValue(property, value);
    }
}
