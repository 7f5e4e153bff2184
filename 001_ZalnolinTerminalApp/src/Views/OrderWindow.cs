using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Zalnolin.Terminal.App.Views;

public partial class OrderWindow : Window
{
    // Item layout: symbol in medium weight, its description beside it in faint text.
    private static readonly FuncDataTemplate<object> SymbolItemTemplate = new((_, _) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        Children =
        {
            new TextBlock
            {
                // Bound by member name against object, so any item exposing Name and Description
                // works; a missing property leaves the text empty rather than failing.
                [!TextBlock.TextProperty] = new Binding("Name"),
                FontWeight = FontWeight.Medium,
            },
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Description"),
                Classes = { "faint" },
            },
        },
    });

    // Item layout: price only.
    private static readonly FuncDataTemplate<object> PriceItemTemplate = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Price"),
    });
}
