/*
 * A window whose constructor only loads its declared controls and layout.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace Zalnolin.Terminal.App.Views;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
    }
}
