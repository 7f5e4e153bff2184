/*
 * Shows an order ticket window bound to its view model, closing itself when that view model raises
 * CloseRequested.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Zalnolin.Terminal.App.ViewModels.Trading;
using System.Text.Json;

namespace Zalnolin.Terminal.App.Views;

public partial class OrderWindow : Window
{
    /// <summary>
    /// Leaves DataContext unset, so bindings have no source.
    /// </summary>
    public OrderWindow()
    {
        InitializeComponent();
    }

    public OrderWindow(OrderTicketViewModel vm)
    {
        InitializeComponent();
        SymbolBox.ItemTemplate = SymbolItemTemplate;
        DataContext = vm;
        vm.CloseRequested += Close;
    }
}
