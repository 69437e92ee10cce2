/*
 * Turns a user's access into a stored subscription of server profiles, and reports each attempt as
 * an ImportOutcome instead of throwing. A token is sent to the Mobile API, and a successful reply
 * that carries a subscription URL is passed to the URL import. That import fetches the body with
 * the device fingerprint headers, decodes and parses it, and upserts the text into the store.
 * Links that start with a known share scheme skip the fetch and are parsed and stored on their
 * own. LoadStored, Remove and ClearAll use the same store, so later loads see each import.
 */
using BelneVik.Core.Device;
using BelneVik.Core.Lk;

namespace BelneVik.Core.Subscription;

/// Orchestrates obtaining the user's subscription: Mobile API -> subscription URL -> server list.
public sealed class SubscriptionRepository : IDisposable
{
    private readonly DeviceFingerprint _fingerprint;
    private readonly MobileApiClient _api;
    private readonly SubscriptionFetcher _fetcher;
    private readonly SubscriptionStore _store;
    private readonly Action<string>? _log;
    /// <summary>
    /// Set when the constructor built the client itself; Dispose reads these flags so that a client
    /// the caller injected is left for the caller to dispose.
    /// </summary>
    private readonly bool _ownsApi;
    private readonly bool _ownsFetcher;

    public SubscriptionRepository(DeviceFingerprint fingerprint,
        MobileApiClient? api = null, SubscriptionFetcher? fetcher = null, SubscriptionStore? store = null,
        Action<string>? log = null)
    {
        _fingerprint = fingerprint;
        // Dispose disposes only the clients created here; passed-in ones stay with the caller,
        // and the store is never disposed here.
        _ownsApi = api == null;
        _ownsFetcher = fetcher == null;
        _api = api ?? new MobileApiClient(null);
        _fetcher = fetcher ?? new SubscriptionFetcher(null);
        _store = store ?? new SubscriptionStore(null);
        _log = log;
    }

    /// Shared API client.
    public MobileApiClient Api => _api;

    /// <summary>
    /// Reads every stored subscription back through the store's parser and sends its diagnostic
    /// messages to the shared log with a "store:" prefix.
    /// </summary>
    public IReadOnlyList<Core.Subscription.Subscription> LoadStored()
        => _store.LoadAllParsed(m => _log?.Invoke($"store: {m}"));

    public void Remove(string sourceUrl) => _store.Remove(sourceUrl);
    public void ClearAll() => _store.Clear();

    /// sub/info — возвращает ссылку на подписку, по которой затем загружается список серверов
    /// (см. ImportFromSubscriptionUrlAsync).
    public async Task<ImportOutcome> RefreshFromTokenAsync(string token, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token))
            return new ImportOutcome.AuthRequired("Токен не задан.");

        var info = await _api.GetSubscriptionAsync(token, ct).ConfigureAwait(false);
        // Arms are tried from top to bottom, so the 401/403 and 503 arms must stay above the
        // general HttpError arm, or those codes would be reported as a plain HTTP error.
        return info switch
        {
            ApiResult<SubscriptionInfoDto>.Ok ok => await ResolveSubInfoAsync(ok.Value, ct).ConfigureAwait(false),
            ApiResult<SubscriptionInfoDto>.HttpError { Code: 401 or 403 } =>
                new ImportOutcome.AuthRequired("Токен недействителен или истёк. Войдите заново через бота."),
            ApiResult<SubscriptionInfoDto>.HttpError { Code: 503 } =>
                new ImportOutcome.Failed("Сервис временно недоступен (503). Повторите позже."),
            ApiResult<SubscriptionInfoDto>.HttpError h =>
                new ImportOutcome.Failed($"Ошибка сервера: HTTP {h.Code}."),
            ApiResult<SubscriptionInfoDto>.NetworkError n =>
                new ImportOutcome.Failed("Сеть недоступна: " + n.Message),
            _ => new ImportOutcome.Failed("Неизвестный ответ Mobile API."),
        };
    }

    private async Task<ImportOutcome> ResolveSubInfoAsync(SubscriptionInfoDto info, CancellationToken ct)
    {
        // A successful reply with no URL gives NotReady rather than Failed, which tells the caller
        // to retry later instead of signing in again.
        if (string.IsNullOrWhiteSpace(info.SubUrl))
            return new ImportOutcome.NotReady("Панель ещё не выдала ссылку на подписку. Повторите чуть позже.");

        _log?.Invoke("token resolved a sub_url; fetching subscription.");
        // The null-forgiving operator holds here because the blank check above has already
        // returned for null.
        return await ImportFromSubscriptionUrlAsync(info.SubUrl!, ct).ConfigureAwait(false);
    }

    /// Imports a link: a share URL directly, anything else as a subscription URL.
    public Task<ImportOutcome> ImportFromDeeplinkAsync(string url, CancellationToken ct = default)
    {
        // A null link becomes empty, which matches no share scheme, so it reaches the URL import's
        // empty check and comes back as Failed.
        var trimmed = (url ?? string.Empty).Trim();
        return IsShareUrl(trimmed)
            ? Task.FromResult(ImportFromShareUrl(trimmed))
            : ImportFromSubscriptionUrlAsync(trimmed, ct);
    }

    private static readonly string[] ShareUrlSchemes = { "vless://", "vmess://", "trojan://", "ss://", "hysteria2://", "hy2://" };

    private static bool IsShareUrl(string value)
    {
        var lower = value.ToLowerInvariant();
        return ShareUrlSchemes.Any(s => lower.StartsWith(s));
    }

    public async Task<ImportOutcome> ImportFromSubscriptionUrlAsync(string url, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url))
            return new ImportOutcome.Failed("Пустая ссылка на подписку.");

        try
        {
            // The fingerprint's headers go with every fetch, and the response carries the
            // device-limit flags alongside the body.
            var response = await _fetcher.FetchAsync(url, _fingerprint.Headers(), ct).ConfigureAwait(false);
            // This is checked before decoding, so in this case the body is never parsed.
            if (response.HwidNotSupported)
                return new ImportOutcome.Failed("Панель не приняла идентификатор устройства — сервера не выданы. Обновите приложение до последней версии.");

            var text = SubscriptionParser.DecodeBodyToText(response.Body);
            var subscription = SubscriptionParser.ParseText(url, text, response.Headers,
                m => _log?.Invoke($"parse: {m}"));

            // При достигнутом лимите устройств пустой список серверов не считается отказом:
            // импорт продолжается с HwidLimitReached=true.
            if (subscription.Profiles.Count == 0 && !response.HwidLimitReached)
                return new ImportOutcome.Failed("Подписка не содержит ни одного сервера.");

            // Stored under the URL together with the decoded text and the response headers, so
            // LoadStored can parse it again without a new fetch.
            _store.Upsert(url, text, response.Headers, subscription.FetchedAt);
            _log?.Invoke($"imported subscription: {subscription.Profiles.Count} server(s)"
                + (response.HwidLimitReached ? " [HWID limit reached]" : ""));
            return new ImportOutcome.Imported(subscription, response.HwidLimitReached, response.HwidLimit);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (SubscriptionFetchException fe)
        {
            return new ImportOutcome.Failed("Не удалось загрузить подписку: " + fe.Message);
        }
        catch (SubscriptionParseException pe)
        {
            return new ImportOutcome.Failed("Не удалось разобрать подписку: " + pe.Message);
        }
        catch (Exception ex)
        {
            // Any remaining exception is reported with its type name, so no error from the fetch,
            // the parse or the store leaves this method.
            return new ImportOutcome.Failed(ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// Imports a single pasted/typed share link (vless://, vmess://, …) with no subscription URL.
    public ImportOutcome ImportFromShareUrl(string shareUrl)
    {
        var trimmed = (shareUrl ?? string.Empty).Trim();
        if (!IsShareUrl(trimmed))
            return new ImportOutcome.Failed("Это не ссылка на сервер (vless:// и т.п.).");

        try
        {
            // The link serves as both the source key and the text; there are no response headers,
            // so null goes to the parser and an empty dictionary goes to the store.
            var subscription = SubscriptionParser.ParseText(trimmed, trimmed, null,
                m => _log?.Invoke($"parse: {m}"));
            if (subscription.Profiles.Count == 0)
                return new ImportOutcome.Failed("Ссылку не удалось разобрать.");

            _store.Upsert(trimmed, trimmed, new Dictionary<string, string>(), subscription.FetchedAt);
            // Profiles[0] exists because an empty result has already returned Failed above.
            _log?.Invoke($"imported direct share-URL ({subscription.Profiles[0].ProtocolDisplayName}).");
            return new ImportOutcome.Imported(subscription);
        }
        catch (Exception ex)
        {
            return new ImportOutcome.Failed(ex.GetType().Name + ": " + ex.Message);
        }
    }

    public void Dispose()
    {
        if (_ownsApi) _api.Dispose();
        if (_ownsFetcher) _fetcher.Dispose();
    }

    /// Outcome of an attempt to load a subscription.
    public abstract record ImportOutcome
    {
        /// <summary>
        /// The share-link import relies on the defaults false and null; only the subscription URL
        /// import passes the device-limit values from the response.
        /// </summary>
        public sealed record Imported(Core.Subscription.Subscription Subscription,
            bool HwidLimitReached = false, string? HwidLimit = null) : ImportOutcome;
        public sealed record AuthRequired(string Message) : ImportOutcome;
        public sealed record NotReady(string Message) : ImportOutcome;
        public sealed record Failed(string Message) : ImportOutcome;
    }
}
