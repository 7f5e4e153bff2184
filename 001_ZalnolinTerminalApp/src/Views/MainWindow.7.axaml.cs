using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zalnolin.Terminal.App.Controls;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.App.ViewModels;

namespace Zalnolin.Terminal.App.Views;

public partial class MainWindow : Window, ITradeDialogs
{
    /// <summary>
    /// One row of the access-server menu: signal bars, server name and a muted figure.
    /// Clicking it reconnects through that server.
    /// </summary>
    private static Button BuildAccessServerRow()
    {
        var button = new Button();
        button.Classes.Add("menuRow");
        button.BindClass("current", new Binding("IsCurrent"), null!);
        // The command lives on the window's view model, not on the row's server item, so the
        // binding walks up to the enclosing Window and reads its DataContext. It walks the logical
        // tree: the flyout's popup is a window of its own, whose visual tree ends short of it.
        button.Bind(Button.CommandProperty, new Binding("DataContext.ConnectThroughCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window), Tree = TreeType.Logical }
        });
        // An empty binding passes the row's own DataContext, the server item, as the parameter,
        // which tells the command which server to connect through.
        button.Bind(Button.CommandParameterProperty, new Binding());

        // TExtension may return a binding rather than a fixed value, so both shapes are handled: a
        // binding is attached so the tip can follow later changes, anything else is set once as a
        // plain tip.
        var tip = new TExtension("Connect through this access server (asks for your password again)").ProvideValue(null!);
        if (tip is IBinding tipBinding)
            button.Bind(ToolTip.TipProperty, tipBinding);
        else
            ToolTip.SetTip(button, tip);

        var grid = new Grid();
        // The fixed 22-pixel first column holds the bars; the star column lets the name take the
        // remaining width while the figure keeps its natural size.
        grid.ColumnDefinitions = new ColumnDefinitions
        {
            new ColumnDefinition(new GridLength(22, GridUnitType.Pixel)),
            new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            new ColumnDefinition(GridLength.Auto),
        };
        button.Content = grid;

        var bars = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 3),
        };
        // Heights rise in steps of 3 (4, 7, 10, 13), and bottom alignment keeps the bars on one
        // baseline so they read as a staircase.
        bars.Children.Add(CreateSignalBar("Bar1", 4));
        bars.Children.Add(CreateSignalBar("Bar2", 7));
        bars.Children.Add(CreateSignalBar("Bar3", 10));
        bars.Children.Add(CreateSignalBar("Bar4", 13));
        grid.Children.Add(bars);

        var name = new TextBlock();
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.VerticalAlignment = VerticalAlignment.Center;
        name.Margin = new Thickness(8, 0, 0, 0);
        name.BindClass("currentName", new Binding("IsCurrent"), null!);
        grid.Children.Add(name);

        var detail = new TextBlock();
        Grid.SetColumn(detail, 2);
        detail.Bind(TextBlock.TextProperty, new Binding("PingText"));
        detail.VerticalAlignment = VerticalAlignment.Center;
        detail.Classes.Add("num");
        detail.Classes.Add("muted");
        grid.Children.Add(detail);

        return button;

        static Rectangle CreateSignalBar(string onProperty, double height)
        {
            var bar = new Rectangle();
            bar.Classes.Add("bar");
            bar.BindClass("on", new Binding(onProperty), null!);
            bar.Height = height;
            return bar;
        }
    }
}
