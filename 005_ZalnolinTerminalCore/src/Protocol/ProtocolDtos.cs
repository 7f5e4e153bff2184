using System.Text.Json.Serialization;

namespace Zalnolin.Terminal.Core.Protocol;

/// <summary>Wire contract for the API (Zalnolin.Api). CONTRACTS.md is authoritative.</summary>
public sealed record OkDto(bool Ok);

/// <summary>PATCH /v1/positions/{id} — prices as decimal strings; omitted fields are left untouched.</summary>
public sealed record ModifyPositionRequest(
    string? Sl,
    string? Tp,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ClientOrderId = null);

/// <summary>POST /v1/positions/{id}/close — Lots null/omitted closes the whole position.</summary>
public sealed record ClosePositionRequest(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Lots = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ClientOrderId = null);

/// <summary>PATCH /v1/orders/{id} — price/expiry null means unchanged (expiry > 0 required when set).</summary>
public sealed record ModifyOrderRequest(
    string? Price, string? Sl, string? Tp, long? Expiry,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ClientOrderId = null);

/// <summary>
/// Error reply shape: the body wraps a single Error object rather than carrying Code and Message at
/// the top level, so deserializing straight into ErrorBody would miss them.
/// </summary>
public sealed record ErrorEnvelope(ErrorBody Error);

/// <summary>
/// Code is the field to branch on; Message is free text meant for display.
/// </summary>
public sealed record ErrorBody(string Code, string Message);

/// <summary>
/// GET /v1/stream/quotes first frame: {"hello":1,"mode":"snapshot","serverTime":1715950230000}.
/// </summary>
public sealed record HelloFrame(string Mode, long ServerTime);

/// <summary>GET /v1/stream/quotes — whole-universe snapshot, every ~1s: {"Q":[...]}.</summary>
public sealed record QuotesSnapshotFrame(QuoteDto[] Q);
