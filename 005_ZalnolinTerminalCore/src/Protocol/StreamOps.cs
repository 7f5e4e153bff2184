using System.Linq;

namespace Zalnolin.Terminal.Core.Protocol;

/// <summary>Client→daemon stream messages on `/ws/stream` (daemon ws_stream), built as text the
/// daemon parses with its own lenient number handling. `sub` is capped at 100 symbols per call.</summary>
public static class StreamOps
{
    public const string SubAll = """{"op":"sub_all"}""";
    public static string Ping(long ts) => $$"""{"op":"ping","ts":{{ts}}}""";

    public static string Sub(IEnumerable<string> symbols)
    {
        // Symbols past the first 100 are dropped silently; callers with more must split them
        // across calls.
        var arr = symbols.Take(100).ToArray();
        // Serializing the array takes care of quoting and escaping symbol names.
        return """{"op":"sub","symbols":""" + System.Text.Json.JsonSerializer.Serialize(arr) + "}";
    }
}
