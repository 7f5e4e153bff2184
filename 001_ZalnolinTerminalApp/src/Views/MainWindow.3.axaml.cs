/*
 * Opens a page of the configured broker portal when a control is clicked, joining the control's
 * Tag to the portal address.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Zalnolin.Terminal.App.ViewModels;
using System;
using System.Linq;

namespace Zalnolin.Terminal.App.Views;

public partial class MainWindow : Window, ITradeDialogs
{
    private async void OnBrokerLinkClicked(object? sender, RoutedEventArgs e)
    {
        // Does nothing when there is no view model or no portal address.
        if (ViewModel?.BrokerPortal is not { } portal) return;
        // A missing or non-string Tag gives an empty path, which opens the portal address itself.
        var path = (sender as Control)?.Tag as string ?? "";
        // Relative hrefs from the configuration still resolve; absolute URIs bypass the BaseUri.
        var baseUri = portal.AbsoluteUri.EndsWith('/') ? portal : new Uri(portal.AbsoluteUri + "/");
        await Launcher.LaunchUriAsync(new Uri(baseUri, path));
    }
}
