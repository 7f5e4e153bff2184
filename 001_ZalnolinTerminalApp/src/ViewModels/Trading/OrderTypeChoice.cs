/*
 * Pairs an order kind with the name shown for it, compared by value.
 */
using Zalnolin.Terminal.Core.Trading;

namespace Zalnolin.Terminal.App.ViewModels.Trading;

public sealed record OrderTypeChoice(OrderKind Kind, string Name);
