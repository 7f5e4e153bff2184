/*
 * Builds parts of the main window's layout in code: a heading row showing the view model's heading
 * and account number, a chart tab header with a close button, and a metric tile container. The
 * builders share no state. Each call returns a new control tree whose bindings resolve against the
 * DataContext it inherits where it is placed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Zalnolin.Terminal.App.ViewModels;

namespace Zalnolin.Terminal.App.Views;

public partial class MainWindow : Window, ITradeDialogs
{
    // Title name + account number side by side.
    private Control BuildTitle()
    {
        // Ellipsis trimming lets the star column shrink the heading, so the account number in the
        // Auto column stays fully visible.
        var title = new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Heading"), FontSize = 11.5, Classes = { "muted" }, TextTrimming = TextTrimming.CharacterEllipsis };
        // The same DwHeading value toggles a style class on both this text and its grid (line
        // below), so styles can target either element.
        title.BindClass("dwHeading", new Avalonia.Data.Binding("DwHeading"), null);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Avalonia.Thickness(10,1,12,1) };
        grid.BindClass("heading", new Avalonia.Data.Binding("DwHeading"), null);
        grid.Children.Add(title);
        grid.Children.Add(new TextBlock { [Grid.ColumnProperty] = 1, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("AccountNumberText"), FontSize = 11.5, Classes = { "num" }, Margin = new Avalonia.Thickness(12,0,0,0) });
        return grid;
    }

    // Per-chart tab header with its close control.
    private Control BuildChartTabClose()
    {
        // The command binds to CloseChartCommand on the window's view model, because the header's
        // own DataContext is the chart item; that item is passed as the parameter.
        var close = new Button { Classes = { "tabClose" }, [!Button.CommandProperty] = new Avalonia.Data.Binding("DataContext.CloseChartCommand") { RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) } }, [!Button.CommandParameterProperty] = new Avalonia.Data.Binding(), Content = new Avalonia.Controls.Shapes.Path { Data = this.FindResource("IconClose") as Geometry, [!Avalonia.Controls.Shapes.Shape.StrokeProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("PxText3Brush"), StrokeThickness = 1.2, Width = 8, Height = 8, Stretch = Avalonia.Media.Stretch.Uniform } };
        // The returned value may be a binding or a plain object, so both cases are handled below.
        var tip = new Zalnolin.Terminal.App.Services.TExtension("Close chart").ProvideValue(null!);
        if (tip is Avalonia.Data.IBinding tipBinding)
            close.Bind(ToolTip.TipProperty, tipBinding);
        else
            ToolTip.SetTip(close, tip);
        // The header text and the close button sit side by side, 8 units apart.
        return new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Header"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                close
            }
        };
    }

    /// <summary>
    /// Each call returns a fresh, empty UniformGrid with no children or bindings.
    /// </summary>
    private Control BuildDwMetricTile() => new UniformGrid();
}
