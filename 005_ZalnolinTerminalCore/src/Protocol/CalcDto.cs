/*
 * Immutable record bundling one symbol's lot size, leverage, margin, point value, currency and
 * spread in points.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalnolin.Terminal.Core.Protocol;

public sealed record CalcDto(
    string Symbol, decimal Lots, int Leverage, decimal Margin, decimal PointValue, string Currency, long SpreadPoints);
