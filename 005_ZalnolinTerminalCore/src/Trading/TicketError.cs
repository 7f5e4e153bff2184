using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.Units;

namespace Zalnolin.Terminal.Core.Trading;

/// <summary>One rule an order ticket breaks. Conditions are held as this, not as text, so nothing reads them back out of a sentence.</summary>
public sealed record TicketError(TicketField Field, string Message);
