namespace BelneVik.Core.Xray;

/// <summary>
/// Transport + transport settings carried by VLESS / VMess / Trojan profiles.
/// Matches the wire format Xray-core expects under <c>streamSettings</c>.
/// </summary>
public sealed record StreamSettings(
    Transport Network,
    Security Security,
    RealitySettings? Reality = null,
    TlsSettings? Tls = null,
    XhttpSettings? Xhttp = null,
    WsSettings? Ws = null,
    GrpcSettings? Grpc = null,
    KcpSettings? Kcp = null,
    WsSettings? HttpUpgrade = null,
    SockoptSettings? Sockopt = null);
