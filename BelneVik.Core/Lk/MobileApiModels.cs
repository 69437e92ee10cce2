namespace BelneVik.Core.Lk;

using System.Text.Json.Serialization;

/// <summary>
/// Результат HTTP-запроса к мобильному API лк.
/// Три варианта: успех, HTTP-ошибка (не 2xx), сетевая ошибка (обрыв/timeout).
/// </summary>
public abstract record ApiResult<T>
{
    /// <summary>
    /// Callers tell the outcomes apart by pattern matching on these three cases.
    /// </summary>
    public sealed record Ok(T Value) : ApiResult<T>;
    public sealed record HttpError(int Code, string? Body) : ApiResult<T>;
    /// <summary>
    /// Also produced for malformed or null JSON, not only for transport failures.
    /// </summary>
    public sealed record NetworkError(string Message) : ApiResult<T>;
}

/// <summary>
/// Ответ GET /api/mobile/v1/manifest.
/// Новые поля добавляются без поднятия major-версии; неизвестные ключи игнорируются.
/// </summary>
public sealed class ManifestDto
{
    /// <summary>
    /// A non-empty list replaces the client's fallback hosts.
    /// </summary>
    [JsonPropertyName("endpoints")] public List<string>? Endpoints { get; init; }
    [JsonPropertyName("support_url")] public string? SupportUrl { get; init; }
    [JsonPropertyName("bot_url")] public string? BotUrl { get; init; }
    [JsonPropertyName("lk_url")] public string? LkUrl { get; init; }
    [JsonPropertyName("min_supported_versions")] public PlatformVersionsDto? MinSupportedVersions { get; init; }
    [JsonPropertyName("latest_versions")] public PlatformVersionsDto? LatestVersions { get; init; }
    [JsonPropertyName("announce")] public string? Announce { get; init; }
    [JsonPropertyName("update_url")] public string? UpdateUrl { get; init; }
    /// <summary>SHA-256 архива обновлений (hex) по платформам; пуст = защита через HTTPS.</summary>
    [JsonPropertyName("update_sha256")] public PlatformVersionsDto? UpdateSha256 { get; init; }
    /// <summary>
    /// If the key is absent this is false.
    /// </summary>
    [JsonPropertyName("force_update")] public bool ForceUpdate { get; init; }
}

/// <summary>
/// Версии клиентских платформ для min_supported_versions / latest_versions.
/// </summary>
public sealed class PlatformVersionsDto
{
    [JsonPropertyName("android")] public string? Android { get; init; }
    [JsonPropertyName("ios")] public string? Ios { get; init; }
    [JsonPropertyName("windows")] public string? Windows { get; init; }
}

/// <summary>
/// Ответ GET /api/mobile/v1/subscription.
/// isActive приходит числом 0/1 (в отличие от подписочного контракта, где это bool).
/// expireAt — строка RFC-3339 либо null (у бессрочного тарифа ключ отсутствует).
/// </summary>
public sealed class SubscriptionInfoDto
{
    [JsonPropertyName("sub_url")] public string? SubUrl { get; init; }
    /// <summary>
    /// Kept as a raw string; it is not parsed here.
    /// </summary>
    [JsonPropertyName("expire_at")] public string? ExpireAt { get; init; }
    [JsonPropertyName("username")] public string? Username { get; init; }
    /// <summary>
    /// Declared as int, so a JSON true/false fails deserialization and the call returns
    /// NetworkError. If the key is absent this is 0, read as inactive.
    /// </summary>
    [JsonPropertyName("is_active")] public int IsActive { get; init; }
    [JsonPropertyName("endpoints")] public List<string>? Endpoints { get; init; }

    /// <summary>Удобный bool-аксессор для UI.</summary>
    [JsonIgnore] public bool IsActiveBool => IsActive != 0;
}
