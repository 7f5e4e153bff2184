/*
 * Holds two MainWindow helpers: a check for whether keyboard focus sits in a text-editing control,
 * and a chart tile built in code. The tile is a Border holding a DockPanel, with a header grid
 * (title and close button) docked on top and the chart content filling the rest. Every binding in
 * the tile reads the tile's own DataContext, one chart item, except the close command, which comes
 * from the window's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using Zalnolin.Terminal.Charts;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.App.Controls;
using Zalnolin.Terminal.App.ViewModels;
using System;
using System.Linq;
using System.Windows.Input;

namespace Zalnolin.Terminal.App.Views;

public partial class MainWindow : Window, Zalnolin.Terminal.App.ViewModels.ITradeDialogs
{
    /// <summary>True if focus is inside a TextBox, NumericUpDown, or another editable control —
    /// in which case we must not steal single-character key presses from the user.</summary>
    private bool IsTextInputFocused()
    {
        var f = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Avalonia.Visual;
        // Walking up the visual parents means a focused element inside one of these editors still
        // counts, not only the editor itself.
        while (f != null)
        {
            if (f is TextBox || f is Avalonia.Controls.NumericUpDown || f is Avalonia.Controls.AutoCompleteBox)
                return true;
            f = f.GetVisualParent() as Avalonia.Visual;
        }
        return false;
    }

    // ---- Chart tile: header with title and close button, chart content below ----
    Control BuildChartTile(IServiceProvider serviceProvider)
    {
        var tile = new Border();
        tile.Classes.Add("tile");
        // Toggles the "active" style class whenever the item's IsActive value changes.
        tile.BindClass("active", new Binding("IsActive"), null!);

        var dock = new DockPanel();
        tile.Child = dock;

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Classes.Add("tileHeader");
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);

        var title = new TextBlock
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            FontSize = 11.5,
            FontWeight = FontWeight.Medium,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Header"));
        header.Children.Add(title);

        var close = new Button();
        Grid.SetColumn(close, 1);
        close.Classes.Add("tabClose");
        // The tile's DataContext is the chart item, so the command is looked up on the enclosing
        // Window's DataContext instead.
        close.Bind(Button.CommandProperty, new Binding("DataContext.CloseChartCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        });
        // An empty Binding passes the chart item itself as the parameter, telling the command
        // which chart to close.
        close.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(close, new TExtension("Close chart").ProvideValue(serviceProvider));

        var icon = new Avalonia.Controls.Shapes.Path
        {
            Data = this.FindResource("IconClose") as Geometry,
            StrokeThickness = 1.2,
            Width = 8,
            Height = 8,
            Stretch = Stretch.Uniform,
        };
        // A resource observable keeps the stroke in step if the brush resource changes, unlike a
        // one-time lookup.
        icon.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, icon.GetResourceObservable("PxText3Brush"));
        close.Content = icon;
        header.Children.Add(close);

        var content = new ContentControl
        {
            ContentTemplate = this.FindResource("ChartContent") as IDataTemplate,
        };
        // The whole chart item becomes the content and is rendered through the ChartContent
        // template.
        content.Bind(ContentControl.ContentProperty, new Binding());
        dock.Children.Add(content);

        return tile;
    }
}
