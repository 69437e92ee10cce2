using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelneVik.Core.Lk;

/// <summary>
/// HTTP-клиент мобильного API лк. Только чтение ответа целиком (UTF-8, лимит 256 KiB),
/// типизированный Ok/HttpError/NetworkError, обновление endpoints-хостов при успехе.
/// Тело запроса/ответа никогда не логируется.
/// </summary>
public sealed class MobileApiClient : IDisposable
{
    /// <summary>Лимит тела ответа — защита от раздувания памяти (256 KiB).</summary>
    private const int MaxBodyBytes = 256 * 1024;

    /// <summary>
    /// The timeout applies to each host attempt, so with three unreachable hosts a call can take
    /// about 30 seconds.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Делегат вызывается при обновлении списка endpoints-хостов
    /// (после успешного ответа manifest или subscription).
    /// </summary>
    public Action<IReadOnlyList<string>>? OnEndpointsReceived { get; set; }

    private readonly HttpClient _http;
    private readonly object _hostsLock = new();
    /// <summary>
    /// Replaced as a whole by the endpoints from a successful manifest or subscription reply.
    /// </summary>
    private List<string> _fallbackHosts = ["lk.vpn-service.example"];

    public IReadOnlyList<string> FallbackHosts
    {
        get
        {
            // Returns a copy made under the lock, so a caller's loop never sees a later swap of
            // the list.
            lock (_hostsLock)
                return _fallbackHosts.ToArray();
        }
    }

    private static readonly JsonSerializerOptions JsonOpts =
        new() { PropertyNameCaseInsensitive = true };

    public MobileApiClient(HttpMessageHandler? handler = null)
    {
        // The handler is passed with default disposal, so Dispose also disposes it.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = Timeout;
    }

    /// <summary>
    /// Получить манифест. Вызывающая сторона сама отличает Ok/HttpError/NetworkError.
    /// </summary>
    public Task<ApiResult<ManifestDto>> GetManifestAsync(CancellationToken ct = default)
        => SendAsync<ManifestDto>(HttpMethod.Get, "/api/mobile/v1/manifest", bearer: null, ct);

    /// <summary>
    /// Получить подписку с Bearer-токеном.
    /// </summary>
    public Task<ApiResult<SubscriptionInfoDto>> GetSubscriptionAsync(string bearer, CancellationToken ct = default)
        => SendAsync<SubscriptionInfoDto>(HttpMethod.Get, "/api/mobile/v1/subscription", bearer, ct);

    /// <summary>
    /// Получить список устройств пользователя и лимит.
    /// </summary>
    public Task<ApiResult<DevicesDto>> GetDevicesAsync(string bearer, CancellationToken ct = default)
        => SendAsync<DevicesDto>(HttpMethod.Get, "/api/mobile/v1/devices", bearer, ct);

    /// <summary>
    /// Удалить устройство по hwid.
    /// </summary>
    public Task<ApiResult<StatusDto>> DeleteDeviceAsync(string bearer, string hwid, CancellationToken ct = default)
        => SendAsync<StatusDto>(HttpMethod.Delete, "/api/mobile/v1/devices/" + Uri.EscapeDataString(hwid), bearer, ct);

    private async Task<ApiResult<T>> SendAsync<T>(
        HttpMethod method,
        string path,
        string? bearer,
        CancellationToken ct)
    {
        // Перебираем endpoints-хосты по порядку приоритета:
        // при NetworkError пробуем следующий; Ok/HttpError возвращаем сразу.
        var hosts = FallbackHosts;
        // Stays null only if the host snapshot is empty.
        ApiResult<T>.NetworkError? lastNetworkError = null;

        // The loop uses the snapshot taken above. Endpoints updated by a reply take effect from
        // the next call.
        foreach (var host in hosts)
        {
            var result = await SendOnceAsync<T>(method, path, bearer, host, ct)
                .ConfigureAwait(false);

            // HttpError — настоящий ответ сервера хосту; возвращаем сразу.
            if (result is ApiResult<T>.Ok or ApiResult<T>.HttpError)
                return result;

            // NetworkError — запоминаем и пробуем следующий хост.
            if (result is ApiResult<T>.NetworkError ne)
            {
                lastNetworkError = ne;
                continue;
            }
        }

        return lastNetworkError ?? new ApiResult<T>.NetworkError("No endpoints configured.");
    }

    /// <summary>
    /// Один HTTP-запрос к конкретному хосту. Возвращает Ok/HttpError/NetworkError.
    /// CancellationToken пробрасывается в SendAsync, ReadAsStreamAsync и ReadAsync —
    /// отмена останавливает чтение немедленно.
    /// </summary>
    private async Task<ApiResult<T>> SendOnceAsync<T>(
        HttpMethod method,
        string path,
        string? bearer,
        string host,
        CancellationToken ct)
    {
        var url = $"https://{host.TrimEnd('/')}/{path.TrimStart('/')}";

        try
        {
            using var req = new HttpRequestMessage(method, url);
            if (bearer is not null)
                req.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
            req.Headers.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.UserAgent.ParseAdd("BelneVik-VPN-Windows/Mobile");

            // ResponseHeadersRead stops HttpClient from buffering the body, so the 256 KiB cap in
            // ReadBoundedAsync is what limits memory.
            using var resp = await _http
                .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);

            // The body is read before the status check so that HttpError can carry the server's
            // text.
            var body = await ReadBoundedAsync(resp, ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
                return new ApiResult<T>.HttpError((int)resp.StatusCode,
                    string.IsNullOrEmpty(body) ? null : body);

            T? parsed;
            try
            {
                parsed = JsonSerializer.Deserialize<T>(body, JsonOpts);
            }
            catch (JsonException je)
            {
                // Non-JSON or truncated bodies are classed as NetworkError, so the next host is
                // tried.
                return new ApiResult<T>.NetworkError("Malformed JSON response: " + je.Message);
            }

            if (parsed is null)
                return new ApiResult<T>.NetworkError("Empty JSON response.");

            // Hosts change only after a reply has fully parsed as a manifest or subscription;
            // other DTOs leave them as they are.
            HotReloadEndpoints(parsed);
            return new ApiResult<T>.Ok(parsed);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // нормальная отмена: пробрасываем наверх, не маскируем
        }
        catch (Exception ex)
        {
            // This also catches the HttpClient timeout, which throws TaskCanceledException without
            // ct being cancelled. It becomes a NetworkError, not a rethrow.
            return new ApiResult<T>.NetworkError(ex.Message);
        }
    }

    /// <summary>Горячая перезагрузка endpoints из успешного ответа.</summary>
    private void HotReloadEndpoints<T>(T value)
    {
        List<string>? list = value switch
        {
            ManifestDto m => m.Endpoints,
            SubscriptionInfoDto s => s.Endpoints,
            _ => null,
        };

        if (list is null || list.Count == 0)
            return;

        // Trim runs before Distinct so spellings that differ only by spaces or case merge; the
        // first spelling and the order are kept. For example, [" a.example", "A.EXAMPLE", ""]
        // gives ["a.example"].
        var normalized = list
            .Where(h => !string.IsNullOrWhiteSpace(h))
            .Select(h => h.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (normalized.Count == 0)
            return;

        lock (_hostsLock)
            _fallbackHosts = normalized;

        // Invoked outside the lock on the request's thread, so a handler can read FallbackHosts
        // without deadlocking.
        OnEndpointsReceived?.Invoke(normalized);
    }

    /// <summary>
    /// Читает тело ответа с жёстким лимитом (256 KiB). Прекращает чтение при превышении.
    /// CancellationToken пробрасывается в ReadAsStreamAsync и каждый ReadAsync.
    /// </summary>
    private static async Task<string> ReadBoundedAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        await using var stream = await resp.Content
            .ReadAsStreamAsync(ct)
            .ConfigureAwait(false);

        var buffer = new byte[8192];
        int read;
        using var ms = new MemoryStream();
        while ((read = await stream.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) > 0)
        {
            ms.Write(buffer, 0, read);
            // Checked after the write, so the buffer can grow to at most 256 KiB plus 8 KiB before
            // the loop stops.
            if (ms.Length > MaxBodyBytes)
                break; // достигнут лимит; без throw — пусть парсер решит
        }

        // GetBuffer avoids a copy; the explicit length skips unused capacity. If the cut splits a
        // multibyte character, it decodes as U+FFFD.
        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }

    public void Dispose() => _http.Dispose();
}
