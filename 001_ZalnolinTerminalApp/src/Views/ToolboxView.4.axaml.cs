/*
 * Defines a shared template that builds a fresh VirtualizingStackPanel on request.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Zalnolin.Terminal.App.Views;

public partial class ToolboxView : UserControl
{
    /// <summary>
    /// The lambda runs on every Build, so panels are never shared between controls.
    /// </summary>
    private static readonly ITemplate<Panel?> ToolItemsPanel =
        new FuncTemplate<Panel?>(() => new VirtualizingStackPanel());
}
