using Zalnolin.Terminal.App.ViewModels.Trading;

namespace Zalnolin.Terminal.App.ViewModels;

/// <summary>
/// Danger flags a destructive action; how it is styled is left to the view.
/// </summary>
public sealed record ConfirmRequest(string Title, string Message, string ConfirmText, bool Danger = false);

/// <summary>Implemented by the view — opens the modal dialogs for order placement, editing,
/// confirmations and other prompts.</summary>
public interface ITradeDialogs
{
    void ShowOrder(OrderTicketViewModel vm);
    void ShowEdit(TradeEditViewModel vm);
    /// <summary>
    /// Completes with true only when the user accepts; Cancel or closing the dialog gives false.
    /// </summary>
    Task<bool> ConfirmAsync(ConfirmRequest request);
    void ShowIndicators(IndicatorListViewModel vm); // ✎ next to a chart indicator
    /// <summary>
    /// An empty string is a real answer and differs from null, which means the prompt was
    /// dismissed.
    /// </summary>
    Task<string?> AskTextAsync(string title, string label, string initial); // null = Cancel / Esc
    void ShowShortcuts(IReadOnlyList<Shortcut> shortcuts);
    /// <summary>Settings dialog — no-op by default.</summary>
    void ShowOptions(MainViewModel vm) { }
    /// <summary>Save the chart screenshot — no-op by default.</summary>
    Task SaveChartPictureAsync(ChartTabViewModel chart) => Task.CompletedTask;
}
