/*
 * Forwards the window's parameterless InitializeComponent to a two-argument overload, passing
 * itself.
 */
using Avalonia.Controls;

namespace Zalnolin.Terminal.App.Views;

public partial class TradeEditWindow : Window
{
    private void InitializeComponent() => InitializeComponent(null, this);
}
