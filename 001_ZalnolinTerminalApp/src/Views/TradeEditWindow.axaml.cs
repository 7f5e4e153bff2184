/*
 * Builds the trade edit window's controls in code and binds them to view-model properties;
 * IsPosition, IsOrder, IsSending and IsDone show or hide the sections.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Zalnolin.Terminal.App.Services;

namespace Zalnolin.Terminal.App.Views;

/// <summary>
/// Edits a position or a pending order: stop loss and take profit, an order's price
/// and expiry, closing a position at market (fully or in part) or deleting an order.
/// </summary>
public partial class TradeEditWindow : Window
{
    /// <summary>
    /// Named inputs and buttons are registered in a local name scope, which is attached to the
    /// window and completed only after the content is assigned.
    /// </summary>
    private static void InitializeComponent(IServiceProvider? isp, TradeEditWindow target)
    {
        var nameScope = new NameScope();

        object? T(string key) => new TExtension(key).ProvideValue(isp!);

        static Binding IsSet(string path) => new Binding(path) { Converter = ObjectConverters.IsNotNull };

        TextBlock Localized(string key, string? className = null)
        {
            var textBlock = new TextBlock();
            if (className != null)
                textBlock.Classes.Add(className);
            Apply(textBlock, TextBlock.TextProperty, T(key));
            return textBlock;
        }

        TextBlock FieldError(string path) => new TextBlock
        {
            Classes = { "fieldError" },
            [!TextBlock.TextProperty] = new Binding(path),
            [!Visual.IsVisibleProperty] = IsSet(path),
        };

        TextBox NumberBox(string path, string errorPath)
        {
            var box = new TextBox
            {
                Classes = { "input", "num" },
                [!TextBox.TextProperty] = new Binding(path),
            };
            box.BindClass("invalid", IsSet(errorPath), null!);
            return box;
        }

        StackPanel Quote(string captionKey, string path, string direction)
        {
            var digits = new StackPanel { Orientation = Orientation.Horizontal, FlowDirection = FlowDirection.LeftToRight };
            foreach (var (part, className) in new[] { ("Head", "pxHead"), ("Big", "pxBig"), ("Tail", "pxTail") })
            {
                digits.Children.Add(new TextBlock
                {
                    Classes = { className, direction },
                    [!TextBlock.TextProperty] = new Binding(path + "." + part),
                });
            }
            return new StackPanel { Children = { Localized(captionKey, "caption"), digits } };
        }

        Path Icon(string geometryKey, string brushKey, string visiblePath)
        {
            var path = new Path
            {
                Data = target.FindResource(geometryKey) as Geometry,
                StrokeThickness = 1.6,
                Width = 16,
                Height = 16,
                Stretch = Stretch.None,
                RenderTransform = TransformOperations.Parse("scale(1.5)"),
                [!Visual.IsVisibleProperty] = new Binding(visiblePath),
            };
            path.Bind(Shape.StrokeProperty, new DynamicResourceExtension(brushKey));
            return path;
        }

        target.Bind(Window.TitleProperty, new Binding("Title"));
        target.Width = 680;
        target.SizeToContent = SizeToContent.Height;
        target.MinHeight = 360;
        target.CanResize = false;
        target.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PxSurfaceBrush"));
        target.WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Header
        var headerTitle = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.TextProperty] = new Binding("Heading"),
        };
        headerTitle.BindClass("up", new Binding("IsBuy"), null!);
        headerTitle.BindClass("down", new Binding("!IsBuy"), null!);

        var profitCaption = Localized("Profit", "caption");
        profitCaption.HorizontalAlignment = HorizontalAlignment.Right;

        var profit = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            [!TextBlock.TextProperty] = new Binding("ProfitText"),
        };
        profit.BindClass("up", new Binding("ProfitUp"), null!);
        profit.BindClass("down", new Binding("ProfitDown"), null!);

        var header = new Border
        {
            Padding = new Thickness(22, 16, 22, 14),
            BorderThickness = new Thickness(0, 0, 0, 1),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("PxBorderBrush"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 2,
                        Children =
                        {
                            headerTitle,
                            new TextBlock
                            {
                                Classes = { "faint" },
                                FontSize = 11.5,
                                [!TextBlock.TextProperty] = new Binding("SubHeading"),
                            },
                        },
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        VerticalAlignment = VerticalAlignment.Center,
                        Spacing = 0,
                        [!Visual.IsVisibleProperty] = new Binding("IsPosition"),
                        Children = { profitCaption, profit },
                    },
                },
            },
        };

        // Order price and expiry
        var priceBox = NumberBox("PriceText", "PriceError");

        var expirationCombo = new ComboBox
        {
            Classes = { "input" },
            [!ItemsControl.ItemsSourceProperty] = new Binding("ExpiryChoices"),
            [!SelectingItemsControl.SelectedIndexProperty] = new Binding("ExpiryIndex"),
        };

        var expirationBox = new TextBox
        {
            Margin = new Thickness(0, 6, 0, 0),
            Watermark = "yyyy.mm.dd hh:mm (UTC)",
            Classes = { "input" },
            [!TextBox.TextProperty] = new Binding("ExpiryText"),
            [!Visual.IsVisibleProperty] = new Binding("IsExpirySpecified"),
        };
        expirationBox.BindClass("invalid", IsSet("ExpiryError"), null!);

        var orderGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("196,12,196"),
            [!Visual.IsVisibleProperty] = new Binding("IsOrder"),
            Children =
            {
                new StackPanel { Children = { Localized("Price", "fieldLabel"), priceBox, FieldError("PriceError") } },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 2,
                    Children = { Localized("Expiry", "fieldLabel"), expirationCombo, expirationBox, FieldError("ExpiryError") },
                },
            },
        };

        // Stop loss and take profit
        var slBox = NumberBox("SlText", "SlError");
        slBox.Name = "SlBox";
        Apply(slBox, TextBox.WatermarkProperty, T("none"));
        nameScope.Register("SlBox", slBox);

        var tpBox = NumberBox("TpText", "TpError");
        tpBox.Name = "TpBox";
        Apply(tpBox, TextBox.WatermarkProperty, T("none"));
        nameScope.Register("TpBox", tpBox);

        var levelsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("196,12,196"),
            Children =
            {
                new StackPanel { Children = { Localized("Stop loss", "fieldLabel"), slBox, FieldError("SlError") } },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 2,
                    Children = { Localized("Take profit", "fieldLabel"), tpBox, FieldError("TpError") },
                },
            },
        };

        var levelsNote = Localized("Leave a field empty to remove that level.", "note");
        levelsNote.VerticalAlignment = VerticalAlignment.Center;

        var modifyButton = new Button
        {
            Name = "ModifyButton",
            Classes = { "secondary" },
            MinWidth = 120,
            [Grid.ColumnProperty] = 1,
            [!Button.CommandProperty] = new Binding("ModifyCommand"),
            [!InputElement.IsEnabledProperty] = new Binding("CanModify"),
        };
        Apply(modifyButton, ContentControl.ContentProperty, T("Modify"));
        nameScope.Register("ModifyButton", modifyButton);

        var modifyRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10,
            Children = { levelsNote, modifyButton },
        };

        // Close at market
        var closeTitle = Localized("Close at market");
        closeTitle.FontWeight = FontWeight.SemiBold;

        var closeVolumeBox = NumberBox("CloseVolumeText", "CloseVolumeError");
        closeVolumeBox.Name = "CloseVolumeBox";
        nameScope.Register("CloseVolumeBox", closeVolumeBox);

        var closeButton = new Button
        {
            Name = "CloseButton",
            Classes = { "primary" },
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 34,
            FontSize = 12.5,
            [Grid.ColumnProperty] = 1,
            [!Button.CommandProperty] = new Binding("ClosePositionCommand"),
            [!InputElement.IsEnabledProperty] = new Binding("CanClose"),
            [!ContentControl.ContentProperty] = new Binding("CloseButtonText"),
        };
        nameScope.Register("CloseButton", closeButton);

        var closeCard = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 6, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding("IsPosition"),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    closeTitle,
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("140,*"),
                        ColumnSpacing = 12,
                        Children =
                        {
                            new StackPanel { Children = { Localized("Volume (lots)", "fieldLabel"), closeVolumeBox } },
                            closeButton,
                        },
                    },
                    FieldError("CloseVolumeError"),
                    Localized("A smaller volume closes part of the position. It closes at the server’s price when the request arrives.", "note"),
                },
            },
        };

        // Delete order
        var deleteNote = Localized("Deleting removes the order. Nothing is opened.", "note");
        deleteNote.VerticalAlignment = VerticalAlignment.Center;

        var deleteButton = new Button
        {
            Name = "DeleteButton",
            Classes = { "danger" },
            MinWidth = 120,
            [Grid.ColumnProperty] = 1,
            [!Button.CommandProperty] = new Binding("DeleteCommand"),
            [!InputElement.IsEnabledProperty] = new Binding("CanDelete"),
        };
        Apply(deleteButton, ContentControl.ContentProperty, T("Delete order"));
        nameScope.Register("DeleteButton", deleteButton);

        var deleteRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 6, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding("IsOrder"),
            Children = { deleteNote, deleteButton },
        };

        var fields = new StackPanel
        {
            Margin = new Thickness(22, 16, 18, 16),
            Spacing = 12,
            Children = { orderGrid, levelsGrid, modifyRow, closeCard, deleteRow },
        };

        // Quotes side panel
        var positionNote = Localized("Stop loss and take profit are measured from the price the position closes at: bid for a buy, ask for a sell.", "note");
        Grid.SetRow(positionNote, 1);
        positionNote.Margin = new Thickness(0, 14, 0, 0);
        positionNote.Bind(Visual.IsVisibleProperty, new Binding("IsPosition"));

        var orderNote = Localized("Stop loss and take profit are measured from the order price.", "note");
        Grid.SetRow(orderNote, 1);
        orderNote.Margin = new Thickness(0, 14, 0, 0);
        orderNote.Bind(Visual.IsVisibleProperty, new Binding("IsOrder"));

        var cancelButton = new Button
        {
            Classes = { "link" },
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 24, 0, 0),
            [Grid.RowProperty] = 3,
            [!Button.CommandProperty] = new Binding("CloseCommand"),
        };
        Apply(cancelButton, ContentControl.ContentProperty, T("Cancel"));

        var sidePanel = new Border
        {
            [Grid.ColumnProperty] = 1,
            BorderThickness = new Thickness(1, 0, 0, 0),
            Padding = new Thickness(18, 16, 18, 16),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("PxSectionTintBrush"),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("PxBorderBrush"),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 12,
                        Children = { Quote("BID", "Bid", "down"), Quote("ASK", "Ask", "up") },
                    },
                    positionNote,
                    orderNote,
                    cancelButton,
                },
            },
        };

        // Sending overlay
        var sendingText = Localized("Sending… waiting for the server’s answer", "muted");
        sendingText.HorizontalAlignment = HorizontalAlignment.Center;

        var sendOnceText = Localized("The request is sent once. It is never sent again by the terminal.", "note");
        sendOnceText.HorizontalAlignment = HorizontalAlignment.Center;

        var sendingOverlay = new Border
        {
            [Grid.ColumnSpanProperty] = 2,
            Opacity = 0.94,
            [!Visual.IsVisibleProperty] = new Binding("IsSending"),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("PxSurfaceBrush"),
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 10,
                Children =
                {
                    new ProgressBar { IsIndeterminate = true, Width = 180 },
                    sendingText,
                    sendOnceText,
                },
            },
        };

        var form = new Grid
        {
            [Grid.RowProperty] = 1,
            ColumnDefinitions = new ColumnDefinitions("*,236"),
            [!Visual.IsVisibleProperty] = new Binding("!IsDone"),
            Children = { fields, sidePanel, sendingOverlay },
        };

        // Result
        var resultIcon = new Border
        {
            Classes = { "resultIcon" },
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new Panel
            {
                Children =
                {
                    Icon("IconCheck", "PxBuyBrush", "IsSuccess"),
                    Icon("IconRefused", "PxSellBrush", "IsRefused"),
                    Icon("IconWarning", "PxWarningBrush", "IsUnknown"),
                },
            },
        };
        resultIcon.BindClass("success", new Binding("IsSuccess"), null!);
        resultIcon.BindClass("refused", new Binding("IsRefused"), null!);
        resultIcon.BindClass("unknown", new Binding("IsUnknown"), null!);

        var resultTitle = new TextBlock
        {
            FontSize = 17,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("ResultTitle"),
        };

        var resultDetail = new TextBlock
        {
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("ResultText"),
        };

        var okButton = new Button
        {
            [Grid.RowProperty] = 1,
            Classes = { "primary" },
            HorizontalAlignment = HorizontalAlignment.Right,
            MinWidth = 110,
            Height = 34,
            [!Button.CommandProperty] = new Binding("CloseCommand"),
        };
        Apply(okButton, ContentControl.ContentProperty, T("OK"));

        var result = new Grid
        {
            [Grid.RowProperty] = 1,
            RowDefinitions = new RowDefinitions("*,Auto"),
            Margin = new Thickness(22, 0, 22, 18),
            MinHeight = 260,
            [!Visual.IsVisibleProperty] = new Binding("IsDone"),
            Children =
            {
                new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 10,
                    MaxWidth = 520,
                    Children = { resultIcon, resultTitle, resultDetail },
                },
                okButton,
            },
        };

        target.Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children = { header, form, result },
        };

        NameScope.SetNameScope(target, nameScope);
        nameScope.Complete();
    }

    private static void Apply(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        // A translation lookup may return either a binding or a plain value, so this binds the
        // first and sets the second.
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
