using System.Text.Json.Serialization;

namespace Zalnolin.Terminal.Core.Protocol;

/// <summary>
/// The server's opening message: name, mode, feed, server time and the
/// timeframes it offers. The optional fields are left out when written as null.
/// </summary>
public sealed record MetaDto(string Name, string Mode, bool SimulatedPrices,
    string Feed, long ServerTime, string[] Timeframes,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? MinClientVersion = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ProtocolVersion = null);
