namespace BelneVik.Core.Xray;

/// <summary>
/// Параметры gRPC-транспорта, разобранные из узла (или заданные вручную) для переноса в
/// <c>grpcSettings</c> исходящего xray.
/// <para>
/// Поля вне xray-контракта (<c>mode</c>, <c>host</c>, <c>path</c>) сознательно сюда не входят:
/// они относятся к не-gRPC транспортам и разбираются выше, в билдере поверх этого типа.
/// </para>
/// </summary>
/// <remarks>
/// Тип не знает JSON и не валидирует значения, он только переносит результат разбора.
/// </remarks>
/// <param name="ServiceName">
/// Имя gRPC-сервиса (<c>serviceName</c>).
/// </param>
/// <param name="MultiMode">
/// <c>true</c> — xray-режим <c>"multi"</c>: на одном соединении несколько gRPC-стримов.
/// <c>false</c> — дефолтный <c>"gun"</c> (по одному стриму на соединение).
/// </param>
/// <param name="Authority">
/// Value for the gRPC :authority (HTTP/2) pseudo-header. Empty = use the server
/// name/SNI.
/// </param>
/// <param name="InitialWindowsSize">
/// gRPC flow-control per-stream window size in bytes (xray
/// streamSettings.grpcSettings.initial_windows_size). 0 (default) = key omitted,
/// xray uses its built-in default.
/// </param>
/// <param name="UserAgent">
/// gRPC User-Agent override. Empty = key omitted, xray's default agent.
/// </param>
/// <param name="IdleTimeoutSeconds">
/// HTTP/2 idle-connection timeout in seconds (xray
/// streamSettings.grpcSettings.idle_timeout). 0 = key omitted, xray default.
/// </param>
/// <param name="HealthCheckTimeoutSeconds">
/// gRPC health-check timeout in seconds (xray
/// streamSettings.grpcSettings.health_check_timeout). 0 = key omitted, xray default.
/// </param>
/// <param name="PermitWithoutStream">
/// Run health checks even when no stream is active (xray
/// streamSettings.grpcSettings.permit_without_stream). Default false.
/// </param>
public sealed record GrpcSettings(
    string ServiceName,
    bool MultiMode = false,
    string? Authority = null,
    int InitialWindowsSize = 0,
    string? UserAgent = null,
    int IdleTimeoutSeconds = 0,
    int HealthCheckTimeoutSeconds = 0,
    bool PermitWithoutStream = false);
