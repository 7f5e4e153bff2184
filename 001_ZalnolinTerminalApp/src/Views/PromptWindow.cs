using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Zalnolin.Terminal.App.Views;

// Small single-field text prompt. Returns the string as typed on OK, or
// null on Cancel.
public partial class PromptWindow : Window
{
    public PromptWindow()
    {
        InitializeComponent();
    }

    public PromptWindow(string title, string label, string initial) : this()
    {
        Title = title;
        Heading.Text = title;
        FieldLabel.Text = label;
        Input.Text = initial;
        Opened += (_, _) =>
        {
            // Focus and select wait for Opened because the input is not focusable before the
            // window is shown; selecting lets typing replace the initial text.
            Input.Focus();
            Input.SelectAll();
        };
    }

    /// <summary>
    /// An empty field still returns an empty string, so callers can tell OK from Cancel, which
    /// alone returns null.
    /// </summary>
    private void OnOk(object? sender, RoutedEventArgs e) => Close(Input.Text ?? "");

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);
}
