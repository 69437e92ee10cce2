namespace BelneVik.Service.Vpn;

/// <summary>
/// Public snapshot of the tunnel state.
/// </summary>
public sealed record VpnStateSnapshot(
    VpnState State,
    string? CurrentUri,
    DateTime? ConnectedSinceUtc,
    string? LastError,
    string? RoutingNotice = null);
