using CommunityToolkit.Mvvm.ComponentModel;
using Zalnolin.Terminal.Core.Connection;

namespace Zalnolin.Terminal.App.ViewModels;

/// <summary>One entry in the From list. What it does when you choose it is the shell's business.</summary>
public sealed record ServerChoice(string Name, string Detail, ServerKind Kind,
    TradeServer? Server = null)
{
    /// <summary>
    /// Sample entries are told apart by their kind alone, whether or not a server is attached.
    /// </summary>
    public bool IsSample => Kind == ServerKind.Sample;
}

/// <summary>One row of the second list: a choice the server offered.</summary>
public sealed record AccessChoice(string Name, AccessPoint? Point);

/// <summary>The three ways in.</summary>
public enum ServerKind { Sample, Listed, Manual }
