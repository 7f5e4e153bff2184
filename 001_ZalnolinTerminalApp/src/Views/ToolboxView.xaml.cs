using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Zalnolin.Terminal.App.Views;

public partial class ToolboxView : UserControl
{
    // 목록 항목을 세로로 가상화하여 배치하는 패널 템플릿
    private static readonly FuncTemplate<Panel?> VirtualizingItemsPanel =
        new(() => new VirtualizingStackPanel());

    public event Action<string>? ToolbarItemSelected;

    // 클릭 시 외부로 전달할 공통 이벤트 핸들러
    private void OnItemTapped(object? sender, TappedEventArgs e)
    {
        // Only a sender that is a Control with a string Tag is reported; any other sender or Tag
        // is ignored silently.
        if (sender is Control control && control.Tag is string toolName)
        {
            // The null-conditional call skips reporting when no handler is attached.
            ToolbarItemSelected?.Invoke(toolName);
        }
    }
}
