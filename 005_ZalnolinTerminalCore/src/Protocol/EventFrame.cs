namespace Zalnolin.Terminal.Core.Protocol;

/// <summary>The daemon's `EventFrame` minus the wt/type dispatch plumbing: the private-channel
/// push (`{"t":"event","accountId":…,"kind":…, …}`).</summary>
public sealed record EventFrame(
    long AccountId,
    string Kind,
    string? Error = null,
    decimal? Level = null,
    PositionDto? Position = null,
    PendingOrderDto? Order = null,
    DealDto? Deal = null,
    bool? Full = null);
