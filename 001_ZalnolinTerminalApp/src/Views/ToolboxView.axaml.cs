using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Zalnolin.Terminal.App.ViewModels;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Zalnolin.Terminal.App.Views;

public partial class ToolboxView : UserControl
{
    public ToolboxView()
    {
        InitializeComponent();
        PositionsList.ItemTemplate = new FuncDataTemplate<PositionRow>((_, _) => BuildPositionRow());
        PositionsList.ContextMenu = BuildPositionMenu();
        PositionsList.AddHandler(ContextRequestedEvent, OnListContextRequested, RoutingStrategies.Tunnel);
        PositionsList.AddHandler(PointerPressedEvent, OnPositionPressed, RoutingStrategies.Tunnel);
        ExposureList.AddHandler(ContextRequestedEvent, OnListContextRequested, RoutingStrategies.Tunnel);
        DealsList.ItemTemplate = new FuncDataTemplate<DealRow>((_, _) => BuildDealRow());
        ClosedList.ItemTemplate = new FuncDataTemplate<ClosedPositionRow>((_, _) => BuildClosedPositionRow());
    }

    /// <summary>
    /// Resolves through the window's DataContext, not this control's, so it is null until the view
    /// is attached to a visual tree.
    /// </summary>
    private MainViewModel? Main => TopLevel.GetTopLevel(this)?.DataContext as MainViewModel;
    private ToolboxViewModel? Box => DataContext as ToolboxViewModel;

    private async void OnExportHistory(object? sender, RoutedEventArgs e)
    {
        var history = Box?.History;
        var topLevel = TopLevel.GetTopLevel(this);
        if (history is null || topLevel?.StorageProvider is not { } storage) return;
        // Falls back to "account" when no account is current, so the suggested file name still has
        // a value.
        var account = Main?.Session.Account.Current?.Account.Login ?? "account";
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export history",
            SuggestedFileName = history.ExportFileName(account),
            DefaultExtension = "csv",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("CSV file") { Patterns = new[] { "*.csv" } },
            },
        });
        // Null means the user dismissed the picker; nothing is written.
        if (file is null) return;
        // The writer is declared after the stream, so it is disposed first and flushes its buffer
        // before the stream closes.
        await using var stream = await file.OpenWriteAsync();
        // Passing true writes a UTF-8 byte-order mark at the start of the file.
        await using var writer = new StreamWriter(stream, new UTF8Encoding(true));
        await writer.WriteAsync(history.ExportCsv());
    }

    private void OnCloseAllNet(object? sender, RoutedEventArgs e) => Main?.CloseAll();
    private void OnCloseSymbol(object? sender, RoutedEventArgs e)
    {
        if ((RowOf<ExposureRow>(sender) ?? Box?.SelectedExposure) is { } row) Main?.CloseSymbol(row);
    }
    /// <summary>
    /// Rows come from the sender's DataContext, so one handler serves every row template; a wrong
    /// row type yields null and the action is skipped, or falls to the selected row.
    /// </summary>
    private static T? RowOf<T>(object? sender) where T : class => (sender as Control)?.DataContext as T;

    /// <summary>
    /// Opens a list's menu at the pointer but placed on the list itself: opened by itself it would be
    /// placed on the row under the pointer, and close when that row is replaced as its profit moves.
    /// </summary>
    private static void OnListContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (sender is not Control { ContextMenu: { } menu } list || !e.TryGetPosition(list, out var at)) return;
        menu.Placement = PlacementMode.BottomEdgeAlignedLeft;
        menu.PlacementRect = new Rect(at, new Size(1, 1));
        menu.Open(list);
        e.Handled = true;
    }

    /// <summary>
    /// A double-click on a position, read on the list from the press's click count: a row is
    /// replaced as its profit moves, and a double-tap counts only when both presses hit the same element.
    /// </summary>
    private void OnPositionPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.ClickCount == 2 && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            && RowOf<PositionRow>(e.Source) is { } row) Main?.EditPosition(row);
    }

    private void OnOrderDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (RowOf<OrderRow>(sender) is { } row) Main?.EditOrder(row);
    }

    private void OnModifyPosition(object? sender, RoutedEventArgs e)
    {
        // From the list's menu there is no row: the selected position is edited.
        Main?.EditPosition(RowOf<PositionRow>(sender));
    }

    private void OnClosePosition(object? sender, RoutedEventArgs e)
    {
        Main?.ClosePositionQuick(RowOf<PositionRow>(sender));
    }

    private void OnModifyOrder(object? sender, RoutedEventArgs e)
    {
        if (RowOf<OrderRow>(sender) is { } row) Main?.EditOrder(row);
    }

    private void OnDeleteOrder(object? sender, RoutedEventArgs e)
    {
        if (RowOf<OrderRow>(sender) is { } row) Main?.CancelOrderQuick(row);
    }

    private void OnNewOrder(object? sender, RoutedEventArgs e)
    {
        // With no position or order row, or a symbol missing from the catalog, the new-order
        // dialog opens with null.
        var symbol = RowOf<PositionRow>(sender)?.Symbol ?? RowOf<OrderRow>(sender)?.Symbol ?? Box?.SelectedPosition?.Symbol;
        if (Main is { } main)
            main.OpenNewOrder(symbol is not null && main.Session.Catalog.TryGet(symbol, out var info)
                ? info : null);
    }

    private void OnCloseAll(object? sender, RoutedEventArgs e) => Main?.CloseAll();
}
