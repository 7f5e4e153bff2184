using CommunityToolkit.Mvvm.ComponentModel;
using Zalnolin.Terminal.Charts;

namespace Zalnolin.Terminal.App.ViewModels;

/// <summary>A docked drawing tool — <i>one</i> line or shape, pressed to put its tool
/// down.</summary>
public sealed partial class DrawToolButton : ObservableObject
{
    public DrawToolButton(ObjectKind kind, string icon)
    {
        Kind = kind;
        Icon = icon;
    }

    /// <summary>
    /// Kind and Icon are fixed at construction; only IsChecked changes afterwards.
    /// </summary>
    public ObjectKind Kind { get; }
    public string Icon { get; }

    /// <summary>The tool's display name, via <see cref="ChartObject.DisplayName"/>.</summary>
    public string Tip => ChartObject.DisplayName(Kind);

    /// <summary>
    /// IsChecked marks this tool as the one currently put down; the generated property notifies the
    /// view when it flips, so the docked button shows pressed or released.
    /// </summary>
    [ObservableProperty] private bool _isChecked;
}
