namespace Zalnolin.Terminal.Core.Protocol;

/// <summary>`{"t":"pong"}` — `ts` is the server clock at reply (never echoed) and may be absent,
/// so drift math must treat it as optional.</summary>
public sealed record PongFrame(long? Ts);
