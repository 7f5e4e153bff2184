using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalnolin.Terminal.App.ViewModels;

namespace Zalnolin.Terminal.App.Views;

/// <summary>Workspace embeds this as a tool (library + chart-tool insertion).</summary>
public partial class ToolboxView : UserControl
{
    /// <summary>
    /// Shared by every row across all three lists; the factory ignores its data and builds a fresh
    /// grid, so each row binds by name to whatever item it is given.
    /// </summary>
    private static readonly FuncDataTemplate<object> RowTemplate = new((_, _) =>
    {
        // Fixed widths for label, status and value keep columns aligned between rows; detail takes
        // the remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("150,64,90,*"),
            Margin = new Thickness(10, 0, 10, 0),
        };

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("muted");
        label.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(label);

        var status = new TextBlock();
        Grid.SetColumn(status, 1);
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        status.VerticalAlignment = VerticalAlignment.Center;
        status.Classes.Add("faint");
        // Status and detail both toggle "warn" and "down" from the same flags, so a warning or
        // fault shows on both cells together.
        status.BindClass("warn", new Binding("IsWarning"), null);
        status.BindClass("down", new Binding("IsDown"), null);
        grid.Children.Add(status);

        var value = new TextBlock();
        Grid.SetColumn(value, 2);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.Classes.Add("faint");
        value.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(value);

        var detail = new TextBlock();
        Grid.SetColumn(detail, 3);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        // Long details are cut with an ellipsis to keep one line per row, and the tooltip below
        // shows the full text.
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        detail.VerticalAlignment = VerticalAlignment.Center;
        detail.BindClass("warn", new Binding("IsWarning"), null);
        detail.BindClass("down", new Binding("IsDown"), null);
        detail.Bind(ToolTip.TipProperty, new Binding("Detail"));
        grid.Children.Add(detail);

        return grid;
    });

    public ToolboxView()
    {
        // A layout failure is caught so the panel shows a readable message instead of failing the
        // whole workspace.
        try
        {
            AvaloniaXamlLoader.Load(this);
        }
        catch (Exception ex)
        {
            StartupTrace.Try("ToolboxView XAML:\n" + ex);
            Content = new TextBlock
            {
                Text = "Tools panel failed to load. See TidegatePro-startup.log in your app-data TidegatePro folder.",
                Foreground = Avalonia.Media.Brushes.Tomato,
                Margin = new Avalonia.Thickness(12),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            };
            // Stops here because the named lists below exist only when the layout loaded.
            return;
        }
        // The names must match the ListBox names in the layout; the null-forgiving operator
        // assumes they are present.
        RebuildLibrary(this.FindControl<ListBox>("Indicators")!, IndicatorLibrary.Indicators);
        RebuildLibrary(this.FindControl<ListBox>("Drawings")!, IndicatorLibrary.Drawings);
        RebuildLibrary(this.FindControl<ListBox>("Advanced")!, IndicatorLibrary.AdvancedTools);
    }
}
