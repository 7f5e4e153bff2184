using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Zalnolin.Terminal.App.ViewModels;

namespace Zalnolin.Terminal.App.Views;

public partial class OptionsWindow : Window
{
    public OptionsWindow()
    {
        InitializeComponent();
    }

    private void OnLanguageChosen(object? sender, SelectionChangedEventArgs e)
    {
        // The dialog only acts when it shares the main screen's MainViewModel; any other
        // DataContext leaves the selection unhandled.
        if (DataContext is not MainViewModel vm) return;
        // SelectedItem is bound one-way from ChosenLanguageItem, so changes pushed in from the
        // view model also raise this event; comparing against ChosenLanguage skips those echoes.
        if (sender is ComboBox combo && combo.SelectedItem is LanguageItem item
            && item.Code != vm.ChosenLanguage)
        {
            vm.SetLanguageCommand.Execute(item.Code);
        }
    }

    private void OnClose(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
