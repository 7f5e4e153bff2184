using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Zalnolin.Terminal.App.Converters;

/// <summary>An icon key (a geometry resource such as "IconFolder") to its geometry.</summary>
public static class IconConverter
{
    public static FuncValueConverter<string?, Geometry?> Instance { get; } = new(key =>
        key is not null && Application.Current?.TryFindResource(key, out var g) == true ? g as Geometry : null);
}
