/*
 * Dialog window that closes with true on confirm or false on cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Zalnolin.Terminal.App.Views;

public partial class ConfirmWindow : Window
{
    public ConfirmWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The value becomes a ShowDialog result.
    /// </summary>
    private void OnConfirm(object? sender, RoutedEventArgs e) => Close(true);
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);
}
