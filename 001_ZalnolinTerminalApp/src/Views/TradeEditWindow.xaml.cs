/*
 * Avalonia window that edits a trade through the view model it is given, and closes itself when
 * that model signals.
 */
using Avalonia.Controls;
using Zalnolin.Terminal.App.ViewModels.Trading;

namespace Zalnolin.Terminal.App.Views;

public partial class TradeEditWindow : Window
{
    public TradeEditWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the XAML controls load before the view model is
    /// bound.
    /// </summary>
    public TradeEditWindow(TradeEditViewModel vm) : this()
    {
        DataContext = vm;

        // 由 VM 请求关闭
        vm.CloseRequested += () => Close();
    }
}
