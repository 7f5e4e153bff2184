using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalnolin.Terminal.Core.Protocol;

/// <summary>Wire conventions shared by every client: camelCase field names (`takeProfit`, …),
/// client→server numbers as numbers (lenient number handling on the
/// daemon side accepts string-encoded too, but this stream never needs to).</summary>
public static class ProtocolJson
{
    /// <summary>
    /// Web defaults plus camelCase and strict numbers: a string-encoded number in any frame this
    /// client decodes is rejected, not coerced.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        NumberHandling = JsonNumberHandling.Strict,
        WriteIndented = false,
    };

    /// <summary>
    /// A literal JSON null decodes to null and is turned into a JsonException here, so callers
    /// never see a null T.
    /// </summary>
    public static T Deserialize<T>(ReadOnlySpan<byte> utf8)
        => JsonSerializer.Deserialize<T>(utf8, Options)
           ?? throw new JsonException("empty " + typeof(T).Name);

    public static T Deserialize<T>(string json)
        => JsonSerializer.Deserialize<T>(json, Options)
           ?? throw new JsonException("empty " + typeof(T).Name);

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
}

/// <summary>Daemon→client `q` frame decoding WITHOUT materialising the payload into managed
/// objects per tick: a 380-symbol burst is 15 messages/s, and building a record per symbol would
/// churn the GC for nothing. Prices are converted to integer points (via each symbol's digits)
/// straight from the prebuilt `q` property spans; the string `s` is resolved through the catalog
/// with a stack buffer — no substring, no allocation.
///
/// Contract (TERMINAL-DESKTOP.md §4): a symbol absent from THIS client's catalog is ignored, and
/// absent symbols keep their previous values (merge, never remove).</summary>
public static class QuoteFrameParser
{
    /// <summary>The serialiser always writes `t` first, so a real `q` frame is exactly this
    /// prologue (no whitespace anywhere in our wire) — one length check replaces a full JSON
    /// reader for every non-quote frame.</summary>
    private static ReadOnlySpan<byte> QPrefix => "{\"t\":\"q\""u8;

    public static bool IsQuoteFrame(ReadOnlySpan<byte> utf8) => utf8.StartsWith(QPrefix);

    public static Result Apply(ReadOnlySpan<byte> utf8, Market.SymbolCatalog catalog, Market.QuoteTable table)
    {
        // Symbols longer than 64 chars are never copied; the length check below leaves index at
        // -1, so such a row is counted as skipped.
        Span<char> sym = stackalloc char[64];
        var reader = new Utf8JsonReader(utf8, new JsonReaderOptions { CommentHandling = JsonCommentHandling.Disallow });
        var applied = 0;
        var skipped = 0;

        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("q frame: not an object");
        // The loop ends at the first non-property token, which is the closing brace of the frame
        // object.
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            if (reader.ValueTextEquals("q"u8))
            {
                // Any q value other than an array throws, while a malformed row inside it is only
                // skipped.
                reader.Read();
                if (reader.TokenType != JsonTokenType.StartArray) throw new JsonException("q frame: q is not an array");
                // The row loop stops at the first element that is not an object, so a non-object
                // element ends processing of the array.
                while (reader.Read() && reader.TokenType == JsonTokenType.StartObject)
                {
                    int index = -1;
                    decimal b = 0, a = 0;
                    // A missing or non-integer ts leaves 0, and the row is still applied with time
                    // 0.
                    long ts = 0;
                    bool hasB = false, hasA = false;

                    while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
                    {
                        if (reader.ValueTextEquals("s"u8))
                        {
                            reader.Read();
                            // Both the contiguous and the segmented buffer cases are measured,
                            // since CopyString needs the whole value to fit the stack buffer.
                            if (reader.TokenType == JsonTokenType.String
                                && (reader.HasValueSequence ? reader.ValueSequence.Length : reader.ValueSpan.Length) <= sym.Length)
                            {
                                int n = reader.CopyString(sym);
                                index = catalog.IndexOf(sym[..n]);
                            }
                        }
                        else if (reader.ValueTextEquals("b"u8))
                        {
                            reader.Read();
                            // A string-encoded price fails here, so the row is skipped instead of
                            // throwing.
                            hasB = reader.TokenType == JsonTokenType.Number && reader.TryGetDecimal(out b);
                        }
                        else if (reader.ValueTextEquals("a"u8))
                        {
                            reader.Read();
                            hasA = reader.TokenType == JsonTokenType.Number && reader.TryGetDecimal(out a);
                        }
                        else if (reader.ValueTextEquals("ts"u8))
                        {
                            reader.Read();
                            if (reader.TokenType == JsonTokenType.Number) reader.TryGetInt64(out ts);
                        }
                        else
                        {
                            // Read moves onto the value; TrySkip then jumps over an object or
                            // array value and is a no-op for scalars.
                            reader.Read();
                            reader.TrySkip();
                        }
                    }

                    // Rows for symbols outside the catalog are dropped without touching the table,
                    // which keeps their previous values.
                    if (index < 0 || !hasB || !hasA)
                    {
                        skipped++; // unknown symbol / malformed row — tolerated, counted (tests can assert on it)
                        continue;
                    }
                    int digits = catalog[index].Digits;
                    // Example: 1.23456 at 5 digits gives 123456 points; 1.234567 at 5 digits
                    // scales to 123456.7 and the row is rejected.
                    if (!TryPoints(b, digits, out long bid) || !TryPoints(a, digits, out long ask))
                    {
                        skipped++; // a price that can't be represented losslessly — refuse rather than corrupt the book
                        continue;
                    }
                    table.Update(index, bid, ask, ts);
                    applied++;
                }
            }
            else
            {
                reader.Read();
                reader.TrySkip();
            }
        }
        return new Result(applied, skipped);
    }

    /// <summary>price → points = exactly round(price · 10^digits). Rejects anything non-integral
    /// after scaling — that would mean the value disagrees with its own `digits` (bad data), which
    /// must fail loudly in the pipeline rather than silently quantizing into the books.</summary>
    public static bool TryPoints(decimal price, int digits, out long points)
    {
        points = 0;
        // The unsigned compare rejects negative digits and digits beyond the power table in a
        // single test.
        if ((uint)digits >= (uint)Units.Scaled.Pow10Dec.Length) return false;
        decimal scaled = price * Units.Scaled.Pow10Dec[digits];
        // Range checks are on the scaled decimal, so the cast below cannot overflow.
        if (decimal.Truncate(scaled) != scaled || scaled > long.MaxValue || scaled < long.MinValue) return false;
        points = (long)scaled;
        return true;
    }

    public readonly record struct Result(int Applied, int Skipped);
}
