using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using Zalnolin.Terminal.Charts;
using Zalnolin.Terminal.Core;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.App.Controls;
using Zalnolin.Terminal.App.ViewModels;
using System;
using System.Linq;
using System.Windows.Input;

namespace Zalnolin.Terminal.App.Views;

public partial class MainWindow : Window, Zalnolin.Terminal.App.ViewModels.ITradeDialogs
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel();
        // Restores the saved autoscale-all setting onto the toggle, defaulting to checked when
        // settings are unavailable; any failure leaves the XAML default.
        try { ScaleToggleButton.IsChecked = ViewModel?.Settings.Settings.ChartAutoscaleAll ?? true; } catch { }
    }

    public Zalnolin.Terminal.App.ViewModels.MainViewModel ViewModel => (Zalnolin.Terminal.App.ViewModels.MainViewModel)DataContext!;

    // ── Local chart keyboard shortcuts ──
    // Bubble-phase handler: keys reach the Window after the focused child. The marker button
    // (now on the chart card) intercepts M before it bubbles, so this only handles keys
    // not already claimed by a UI button — and skips when focus is in a TextBox.
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Keys already claimed by a focused child, or arriving before a view model exists, go
        // straight to the base handler.
        if (e.Handled || ViewModel is null) { base.OnKeyDown(e); return; }
        // Single-letter shortcuts are suppressed while typing so L, A and Q reach the editor
        // instead.
        if (IsTextInputFocused()) { base.OnKeyDown(e); return; }

        switch (e.Key)
        {
            case Key.L:
                ViewModel.SelectedChartPanel.Preferences.IsLogScale =
                    !ViewModel.SelectedChartPanel.Preferences.IsLogScale;
                e.Handled = true;
                break;
            case Key.A:
                // Ctrl+A is left unhandled so select-all and other handlers still see it.
                if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) break; // let Ctrl+A pass through
                // Clearing both autoscale fields makes the chart treat its autoscale as never run,
                // which forces a fresh fit.
                ViewModel.SelectedChartPanel.Preferences.AutoscaleInitialized = false;
                ViewModel.SelectedChartPanel.Preferences.LastAutoscaleAt = default;
                e.Handled = true;
                break;
            case Key.Q:
                if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) break; // let Ctrl+Q pass through
                if (ViewModel.BracketOrderCommand.CanExecute(null))
                    ViewModel.BracketOrderCommand.Execute(null);
                // Q is marked handled even when the command cannot execute, so the key never
                // bubbles further.
                e.Handled = true;
                break;
        }

        // Unhandled keys, including the Ctrl combinations above, are passed on to the base Window.
        if (!e.Handled) base.OnKeyDown(e);
    }

    /// <summary>True if focus is inside a TextBox, NumericUpDown, or another editable control —
    /// in which case we must not steal single-character key presses from the user.</summary>
    private bool IsTextInputFocused()
    {
        // Walks from the focused element up the visual tree, so focus inside a template part of an
        // editable control still counts.
        var f = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Avalonia.Visual;
        while (f != null)
        {
            if (f is TextBox || f is Avalonia.Controls.NumericUpDown || f is Avalonia.Controls.AutoCompleteBox)
                return true;
            f = f.GetVisualParent() as Avalonia.Visual;
        }
        return false;
    }

    /// <summary>
    /// TradingView-style separator drag: a thin divider sits between the
    /// chart canvas and the indicator pane stack. Dragging it resizes a
    /// specific pane by writing the pointer's offset from the top of the
    /// panes area back into the right pane's user-height cap (clamped to
    /// the indicator's natural minimum). Survives a re-wire because the
    /// drag operates on whichever pane is currently mounted at the panes
    /// stack idx 0; the dispose hook detaches if that pane goes away.
    /// </summary>
    void IndicatorSeparator_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Avalonia.Controls.Border sep) return;
        if (PaneHostStack.Children.Count == 0) return;
        // Only the pane mounted at index 0 of the stack is resizable from this separator; any
        // other child type aborts the drag.
        if (PaneHostStack.Children[0] is not IndicatorPaneView pane) return;
        // A LineTick segment is a fixed-ratio mini-chart, not a user-sized
        // indicator pane — the separator only appears for it to service the
        // pane-drag / close-X affordance, so a stray drag is a no-op here.
        if (pane.ViewModel?.IsSegment ?? true) return;

        _draggingPane = pane;
        _paneDragStart = e.GetPosition(IndicatorPaneArea);
        // The start height is captured once per press so each move computes from the original size
        // rather than accumulating deltas.
        _paneDragStartHeight = pane.Bounds.Height;
        // Capturing the pointer keeps move and release events on the separator even when the
        // cursor leaves its thin strip during a fast drag.
        e.Pointer.Capture(sep);
        e.Handled = true;
    }

    void IndicatorSeparator_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_draggingPane is null) return;
        if (sender is not Avalonia.Controls.Border sep) return;
        // Moves that arrive without this separator holding capture are ignored, so a stale
        // _draggingPane cannot resize anything.
        if (e.Pointer.Captured != sep) return;

        var current    = e.GetPosition(IndicatorPaneArea);
        // Vertical drag: shrink-pane = pointer moves UP (negative delta). Add
        // the negated delta so dragging up grows the indicator above and
        // dragging down shrinks it.
        double dy      = current.Y - _paneDragStart.Y;
        // Dragging up gives a negative dy, so subtracting it grows the pane. Example: start height
        // 120 and dy -30 gives a target of 150.
        double target  = Math.Max(0, _paneDragStartHeight - dy);
        // Cap at one-third of the inner area so the indicator can never
        // crowd out the candlesticks. The descriptor height is the fallback when
        // the panes area hasn't laid out yet — fixed bundles can exceed
        // it gracefully via overflow rather than getting clipped.
        double innerHeight = IndicatorPaneArea.Bounds.Height;
        // With a laid-out area of 600 the cap is 200. Below 1 px the area is treated as not yet
        // measured, so six times the descriptor height becomes the cap instead.
        double max = innerHeight > 1
            ? innerHeight / 3.0
            : _draggingPane.Descriptor.Height * 6.0;
        // The minimum is applied after the one-third cap, so if max falls below
        // IndicatorPaneView.MinHeight, MinHeight still wins in Math.Clamp.
        target = Math.Clamp(target, IndicatorPaneView.MinHeight, max);
        _draggingPane.ViewModel.SetUserHeight(target);
        e.Handled = true;
    }

    void IndicatorSeparator_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not Avalonia.Controls.Border sep) return;
        if (_draggingPane is null) return;
        e.Pointer.Capture(null);
        // Clearing the pane ends the drag; later moves return early until the next press.
        _draggingPane = null;
        e.Handled = true;
    }

    // ---- ITradeDialogs (MainWindow IS the owner; no Owner property needed) ----
    public async System.Threading.Tasks.Task<(bool confirmed, double pct, bool stopAtBE, double beTrigPct)?>
        ShowSimplePartialDialogAsync(string source, double currentPrice, double avgPrice,
                                     Zalnolin.Terminal.Execution.Position position)
        => await Zalnolin.Terminal.App.Controls.SimplePartialDialog.ShowAsync(
               this, source, currentPrice, avgPrice, position);

    // ---- Chart tile: header with title and close button, chart content below ----
    Control BuildChartTile(IServiceProvider serviceProvider)
    {
        var tile = new Border();
        tile.Classes.Add("tile");
        // The "active" class follows the panel's IsActive, so styling marks the selected tile.
        tile.BindClass("active", new Binding("IsActive"), null!);

        var dock = new DockPanel();
        tile.Child = dock;

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Classes.Add("tileHeader");
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);

        var title = new TextBlock
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            FontSize = 11.5,
            FontWeight = FontWeight.Medium,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);

        var close = new Button();
        Grid.SetColumn(close, 1);
        close.Classes.Add("tabClose");
        // The close command lives on the window's view model, not the tile's, so the binding
        // searches up to the Window ancestor.
        close.Bind(Button.CommandProperty, new Binding("DataContext.CloseChartPanelCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        });
        // An empty binding passes the tile's own data context, the chart panel, as the parameter
        // to close.
        close.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(close, new TExtension("Close chart").ProvideValue(serviceProvider));

        var icon = new Avalonia.Controls.Shapes.Path
        {
            Data = this.FindResource("IconClose") as Geometry,
            StrokeThickness = 1.2,
            Width = 8,
            Height = 8,
            Stretch = Stretch.Uniform,
        };
        // Binding the stroke to a resource observable lets the icon follow theme changes instead
        // of keeping a one-off brush.
        icon.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, icon.GetResourceObservable("PxText3Brush"));
        close.Content = icon;
        header.Children.Add(close);

        var content = new ContentControl
        {
            ContentTemplate = this.FindResource("ChartContent") as IDataTemplate,
        };
        // The tile's data context becomes the content, rendered through the "ChartContent"
        // template.
        content.Bind(ContentControl.ContentProperty, new Binding());
        dock.Children.Add(content);

        return tile;
    }

    // ---- Multi-window management ----

#pragma warning disable CS0067 // events disconnected at detach time
    public event EventHandler<ChartDetachRequest>? DetachRequested;
    public event EventHandler<ChartDetachRequest>? TransferRequested;
#pragma warning restore CS0067

    // Pane-resize drag state (TV-style separator). _draggingPane is non-null
    // exactly while the user is mid-drag on the separator.
    IndicatorPaneView? _draggingPane;
    Avalonia.Point _paneDragStart;
    double _paneDragStartHeight;

    // ---- Multi-window chart transfers (Detach / Transfer) ----
    // With the per-chart-panel window model, each StaticChartWindow owns its own
    // ChartView permanently: PopOut creates a StaticChartWindow directly (see
    // Zalnolin.Terminal.App.ViewModels.MainViewModel.PopOutChartPanel) and close-back
    // removes the SlotEntry and closes the StaticChartWindow. The DetachRequested /
    // TransferRequested events on this MainWindow remain in place for the
    // App.axaml.cs hookup that still references them.
}
