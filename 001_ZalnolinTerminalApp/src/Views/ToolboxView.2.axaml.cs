/*
 * Copies Box's journal text to the system clipboard on a button click.
 */
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Zalnolin.Terminal.App.ViewModels;
using Zalnolin.Terminal.Core;

namespace Zalnolin.Terminal.App.Views;

public partial class ToolboxView : UserControl
{
    private async void OnJournalClicked(object? sender, RoutedEventArgs e)
    {
        var s = Box;
        if (s == null) return;
        // Quits when no top-level window with a clipboard is reachable.
        if (TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard) return;

        // Only a sender tagged "selected" limits the copy to selected entries.
        var text = s.JournalText(selectedOnly: (sender as Control)?.Tag as string == "selected");
        // Empty text leaves the clipboard untouched.
        if (text.Length > 0)
            await clipboard.SetTextAsync(text);
    }
}
