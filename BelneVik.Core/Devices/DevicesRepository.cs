/*
 * Maps device calls on the Mobile API client into results the UI can show. LoadAsync turns the
 * device list reply into a DevicesState (NoAuth, Loaded or Failed), and RemoveAsync turns a delete
 * reply into a success flag plus a user message. Both check their string inputs before any network
 * call, and the injected client is their only shared state.
 */
using BelneVik.Core.Lk;

namespace BelneVik.Core.Devices;

/// <summary>
/// Слой домена устройств поверх <see cref="MobileApiClient"/>.
/// </summary>
public sealed class DevicesRepository
{
    private readonly MobileApiClient _api;

    public DevicesRepository(MobileApiClient api) => _api = api;

    public async Task<DevicesState> LoadAsync(string? token, CancellationToken ct = default)
    {
        // A null or blank token returns NoAuth without calling the API, which is the same state a
        // 401 or 403 reply gives.
        if (string.IsNullOrWhiteSpace(token)) return new DevicesState.NoAuth();

        var result = await _api.GetDevicesAsync(token, ct).ConfigureAwait(false);
        // Arms are tried in order, so the 401/403 and 503 arms must stay above the general
        // HttpError arm; a 500, for example, falls through to "HTTP 500". A null Devices list
        // becomes an empty list, so Loaded never holds null.
        return result switch
        {
            ApiResult<DevicesDto>.Ok ok => new DevicesState.Loaded(
                ok.Value.Devices ?? new List<DeviceDto>(),
                ok.Value.Limit),
            ApiResult<DevicesDto>.HttpError { Code: 401 or 403 } => new DevicesState.NoAuth(),
            ApiResult<DevicesDto>.HttpError { Code: 503 } =>
                new DevicesState.Failed("Сервис устройств временно недоступен (503)."),
            ApiResult<DevicesDto>.HttpError h =>
                new DevicesState.Failed($"Ошибка сервера: HTTP {h.Code}."),
            ApiResult<DevicesDto>.NetworkError n =>
                new DevicesState.Failed($"Сеть недоступна: {n.Message}"),
            _ => new DevicesState.Failed("Неизвестный ответ Mobile API.")
        };
    }

    /// <summary>Снимает устройство с учётки.</summary>
    public async Task<(bool Ok, string Message)> RemoveAsync(
        string? token, string hwid, CancellationToken ct = default)
    {
        // The token is checked before the hwid, so when both are blank the caller gets the token
        // message.
        if (string.IsNullOrWhiteSpace(token)) return (false, "Нет токена авторизации.");
        if (string.IsNullOrWhiteSpace(hwid)) return (false, "Не указан HWID устройства.");

        var result = await _api.DeleteDeviceAsync(token, hwid, ct).ConfigureAwait(false);
        // Any Ok result counts as success, and the StatusDto body is not read.
        return result switch
        {
            ApiResult<StatusDto>.Ok => (true, "Слот устройства освобождён."),
            ApiResult<StatusDto>.HttpError { Code: 401 or 403 } =>
                (false, "Токен недействителен — войдите заново."),
            ApiResult<StatusDto>.HttpError h => (false, $"Не удалось: HTTP {h.Code}."),
            ApiResult<StatusDto>.NetworkError n => (false, $"Сеть недоступна: {n.Message}"),
            _ => (false, "Неизвестная ошибка.")
        };
    }

    /// <summary>Состояние списка устройств. Поверх неё UI выбирает вёрстку.</summary>
    public abstract record DevicesState
    {
        /// <summary>Токена нет — показываем экран входа.</summary>
        public sealed record NoAuth : DevicesState;

        /// <summary>Список устройств загружен.</summary>
        public sealed record Loaded(
            IReadOnlyList<DeviceDto> Devices,
            int? Limit) : DevicesState;

        /// <summary>Транспортный/серверный сбой.</summary>
        public sealed record Failed(string Message) : DevicesState;
    }
}
