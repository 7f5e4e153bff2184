using Avalonia.Controls;
using Avalonia.Threading;
using Zalnolin.Terminal.App.ViewModels;

namespace Zalnolin.Terminal.App.Views;

public partial class MainWindow : Window, ITradeDialogs
{
}
