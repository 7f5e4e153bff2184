namespace Zalnolin.Terminal.App.ViewModels;

/// <summary>Saved window state: size, maximized flag and theme.</summary>
public sealed record WindowInfo(double Width, double Height, bool Maximized, string Theme);
