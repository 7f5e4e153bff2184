using System.Text.Json.Serialization;

namespace Zalnolin.Terminal.Core.Protocol;

/// <summary>A pending order (limit / stop / stop-limit).</summary>
public sealed record PendingOrderDto(
    [property: JsonPropertyName("id")]        long Id,
    [property: JsonPropertyName("symbol")]    string Symbol,
    [property: JsonPropertyName("type")]      string Type,
    [property: JsonPropertyName("lots")]      decimal Lots,
    [property: JsonPropertyName("price")]     decimal Price,
    [property: JsonPropertyName("sl")]        decimal? Sl,
    [property: JsonPropertyName("tp")]        decimal? Tp,
    [property: JsonPropertyName("expiry")]    long? Expiry,
    [property: JsonPropertyName("createdAt")] long CreatedAt,
    [property: JsonPropertyName("comment")]   string? Comment);

/// <summary>A settled deal — one entry in (or out of) a position.</summary>
public sealed record DealDto(
    [property: JsonPropertyName("id")]         long Id,
    [property: JsonPropertyName("accountId")]  long AccountId,
    [property: JsonPropertyName("positionId")] long? PositionId,
    [property: JsonPropertyName("orderId")]    long? OrderId,
    [property: JsonPropertyName("symbol")]     string Symbol,
    [property: JsonPropertyName("side")]       string Side,
    [property: JsonPropertyName("entry")]      string Entry,
    [property: JsonPropertyName("lots")]       decimal Lots,
    [property: JsonPropertyName("price")]      decimal Price,
    [property: JsonPropertyName("time")]       long Time,
    [property: JsonPropertyName("profit")]     decimal Profit,
    [property: JsonPropertyName("commission")] decimal Commission,
    [property: JsonPropertyName("swap")]       decimal Swap,
    [property: JsonPropertyName("reason")]     string Reason,
    [property: JsonPropertyName("comment")]    string? Comment);

/// <summary>An immutable account cash-flow entry.</summary>
public sealed record LedgerEntryDto(
    [property: JsonPropertyName("id")]           long Id,
    [property: JsonPropertyName("accountId")]    long AccountId,
    [property: JsonPropertyName("type")]         string Type,
    [property: JsonPropertyName("bucket")]       string Bucket,
    [property: JsonPropertyName("amount")]       decimal Amount,
    [property: JsonPropertyName("balanceAfter")] decimal BalanceAfter,
    [property: JsonPropertyName("currency")]     string Currency,
    [property: JsonPropertyName("note")]         string Note,
    [property: JsonPropertyName("time")]         long Time);
