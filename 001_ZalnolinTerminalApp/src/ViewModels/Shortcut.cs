namespace Zalnolin.Terminal.App.ViewModels;

/// <summary>One keyboard shortcut, as <c>MainViewModel.Shortcuts</c> lists them.</summary>
public sealed record Shortcut(string Keys, string Action, string Group);
