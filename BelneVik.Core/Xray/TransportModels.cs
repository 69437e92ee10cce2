using System.Collections.Generic;

namespace BelneVik.Core.Xray;

#pragma warning disable format

/// <summary>
/// KCP-параметры для транспорта kcp.
/// </summary>
public sealed record KcpSettings(
    string? Seed = null,
    string? HeaderType = null,
    string? Json = null);

/// <summary>
/// Параметры sockopt.
/// Если задан `DialerOutboundJson` — нода использует данный outbound как
/// «dialer proxy» для подключения к апстриму.
/// </summary>
public sealed record SockoptSettings(
    string? Json = null,
    string? DialerOutboundJson = null);

/// <summary>
/// Параметры Reality.
/// </summary>
public sealed record RealitySettings(
    string ServerName,
    string Fingerprint,
    string PublicKey,
    string ShortId = "",
    string SpiderX = "");

/// <summary>
/// Параметры транспорта xhttp.
/// </summary>
public sealed record XhttpSettings(
    string? Host = null,
    string Path = "/",
    string Mode = "auto",
    string? ExtraJson = null);

/// <summary>
/// Параметры WebSocket-транспорта.
/// </summary>
public sealed record WsSettings(
    string? Host = null,
    string Path = "/",
    IReadOnlyDictionary<string, string>? Headers = null,
    int HeartbeatPeriodSeconds = 0);

/// <summary>
/// Параметры TLS-транспорта.
/// </summary>
public sealed record TlsSettings(
    string ServerName,
    string? Fingerprint = null,
    IReadOnlyList<string>? Alpn = null,
    bool AllowInsecure = false,
    string? EchConfigList = null,
    IReadOnlyList<string>? PinnedCertSha256 = null,
    IReadOnlyList<string>? VerifyPeerCertByName = null);

#pragma warning restore format
