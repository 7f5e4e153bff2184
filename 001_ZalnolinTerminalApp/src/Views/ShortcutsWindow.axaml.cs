/*
 * Avalonia window that shows a read-only list of shortcuts, which the caller supplies to the
 * constructor.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Zalnolin.Terminal.App.ViewModels;
using System.Collections.Generic;

namespace Zalnolin.Terminal.App.Views;

public partial class ShortcutsWindow : Window
{
    public ShortcutsWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() runs InitializeComponent first, so List exists before its items are
    /// assigned.
    /// </summary>
    public ShortcutsWindow(IReadOnlyList<Shortcut> shortcuts) : this()
    {
        List.ItemsSource = shortcuts;
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
