using System.Text.Json.Serialization;

namespace BelneVik.Core.Lk;

/// <summary>
/// Ответ GET /api/mobile/v1/devices: устройства текущего пользователя + общий лимит.
/// </summary>
public sealed class DevicesDto
{
    /// <summary>
    /// Null when the key is absent, which is different from a limit of 0.
    /// </summary>
    [JsonPropertyName("limit")] public int? Limit { get; init; }
    [JsonPropertyName("devices")] public List<DeviceDto>? Devices { get; init; }
}

/// <summary>
/// Одно устройство в бэкенде. Все поля кроме hwid nullable: у старых записей некоторых полей нет.
/// </summary>
public sealed class DeviceDto
{
    /// <summary>
    /// Defaults to "" only when the key is absent; an explicit JSON null still yields null.
    /// </summary>
    [JsonPropertyName("hwid")] public string Hwid { get; init; } = "";
    /// <summary>
    /// These keys are camelCase, unlike the snake_case keys in the manifest and subscription.
    /// </summary>
    [JsonPropertyName("userUuid")] public string? UserUuid { get; init; }
    [JsonPropertyName("platform")] public string? Platform { get; init; }
    [JsonPropertyName("osVersion")] public string? OsVersion { get; init; }
    [JsonPropertyName("deviceModel")] public string? DeviceModel { get; init; }
    [JsonPropertyName("userAgent")] public string? UserAgent { get; init; }
    [JsonPropertyName("createdAt")] public string? CreatedAt { get; init; }
    [JsonPropertyName("updatedAt")] public string? UpdatedAt { get; init; }
}

/// <summary>
/// Ответ DELETE /api/mobile/v1/devices/{hwid}: строка status = "deleted" | "not_found".
/// </summary>
public sealed class StatusDto
{
    /// <summary>
    /// Passed through as received; null if the key is absent.
    /// </summary>
    [JsonPropertyName("status")] public string? Status { get; init; }
}
