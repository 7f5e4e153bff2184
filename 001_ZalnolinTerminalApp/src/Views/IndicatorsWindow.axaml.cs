using Avalonia.Controls;
using Zalnolin.Terminal.App.ViewModels;

namespace Zalnolin.Terminal.App.Views;

/// <summary>Indicators on a chart: select one, configure its parameters and colour,
/// restore defaults, apply, or remove it (bound to IndicatorListViewModel).</summary>
public partial class IndicatorsWindow : Window
{
    /// <summary>
    /// Only loads the XAML; all state and commands live in IndicatorListViewModel bound as
    /// DataContext.
    /// </summary>
    public IndicatorsWindow() => InitializeComponent();
}
