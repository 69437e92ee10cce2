using System.Net.Http;

namespace BelneVik.Core.Subscription;

/// <summary>
/// Загружает тело подписки по ссылке вместе с заголовками ответа. Заголовки устройства
/// (HWID и т.п.) передаёт вызывающая сторона; ответ панели о HWID разбирается здесь.
/// </summary>
public sealed class SubscriptionFetcher : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;

    public SubscriptionFetcher(HttpMessageHandler? handler = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = Timeout;
    }

    /// <summary>
    /// GET подписки. HTTP-ошибка или сбой сети — <see cref="SubscriptionFetchException"/>.
    /// Имена заголовков ответа — в нижнем регистре.
    /// </summary>
    public async Task<FetchResponse> FetchAsync(
        string url, IReadOnlyDictionary<string, string> headers, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        foreach (var (k, v) in headers)
            req.Headers.TryAddWithoutValidation(k, v);

        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new SubscriptionFetchException("сеть недоступна: " + ex.Message, ex);
        }

        using (resp)
        {
            if (!resp.IsSuccessStatusCode)
                throw new SubscriptionFetchException($"HTTP {(int)resp.StatusCode}.");

            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (k, v) in resp.Headers.Concat(resp.Content.Headers))
                map[k.ToLowerInvariant()] = string.Join(", ", v);
            var body = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);

            return new FetchResponse(body, map,
                HwidNotSupported: IsTrue(map, "x-hwid-not-supported"),
                HwidLimitReached: IsTrue(map, "x-hwid-max-devices-reached"),
                HwidLimit: map.TryGetValue("x-hwid-limit", out var limit) ? limit : null);
        }
    }

    private static bool IsTrue(IReadOnlyDictionary<string, string> map, string name) =>
        map.TryGetValue(name, out var v) && v.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);

    public void Dispose() => _http.Dispose();

    /// <param name="Body">Тело ответа как есть.</param>
    /// <param name="Headers">Заголовки ответа, имена в нижнем регистре.</param>
    /// <param name="HwidNotSupported">Панель не приняла заголовки устройства.</param>
    /// <param name="HwidLimitReached">Достигнут лимит устройств.</param>
    /// <param name="HwidLimit">Лимит устройств, если панель его назвала.</param>
    public sealed record FetchResponse(
        byte[] Body,
        IReadOnlyDictionary<string, string> Headers,
        bool HwidNotSupported = false,
        bool HwidLimitReached = false,
        string? HwidLimit = null);
}

/// <summary>Подписку не удалось загрузить: HTTP-ошибка или сбой сети.</summary>
public sealed class SubscriptionFetchException(string message, Exception? inner = null)
    : Exception(message, inner);

/// <summary>Тело подписки не удалось прочитать.</summary>
public sealed class SubscriptionParseException(string message, Exception? inner = null)
    : Exception(message, inner);
