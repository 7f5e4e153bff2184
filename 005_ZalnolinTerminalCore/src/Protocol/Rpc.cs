/*
 * Defines the JSON message shapes for trading calls: one request record for opening orders, result
 * records returned by open, close and close-all operations, and a request for closing by symbol.
 * Optional fields are left out of the written JSON when null.
 */
using System.Text.Json.Serialization;

namespace Zalnolin.Terminal.Core.Protocol;

// Trade request (OpenOrder etc.). Decimals are serialized as invariant base-10 strings.
public sealed record OrderRequest(
    string Symbol, string Side, string Type, string Lots,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Price = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Sl = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Tp = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Comment = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ExpectedPrice = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? MaxDeviationPoints = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? Expiry = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ClientOrderId = null);

// Per-call result of the domain trading operations.
public sealed record OrderResultDto(PositionDto Position, AccountSnapshotDto Account, PendingOrderDto Order);
/// <summary>
/// Carries the closing deal together with the account snapshot.
/// </summary>
public sealed record CloseResultDto(DealDto Deal, AccountSnapshotDto Account);
/// <summary>
/// Reports only how many items were closed, as a count rather than identifiers.
/// </summary>
public sealed record CloseAllResultDto(int Closed, AccountSnapshotDto Account);

/// <summary>
/// ClientOrderId has no default value, so callers must pass it, even as null; a null value is left
/// out of the JSON.
/// </summary>
public sealed record CloseSymbolRequest(
    string Symbol,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ClientOrderId);
