using BelneVik.Core.Xray;

namespace BelneVik.Core.Subscription;

/// <summary>
/// Разобранная подписка: профили серверов плюс метаданные провайдера из заголовков ответа
/// или inline-комментариев.
/// </summary>
/// <param name="SourceUrl">Ссылка подписки (или сама share-ссылка для одиночного сервера).</param>
/// <param name="ExpireAtEpochSeconds">Окончание подписки, unix-секунды.</param>
public sealed record Subscription(
    string SourceUrl,
    IReadOnlyList<IProxyProfile> Profiles,
    DateTimeOffset FetchedAt,
    string? Title = null,
    string? Announce = null,
    int? UpdateIntervalHours = null,
    string? SupportUrl = null,
    string? WebPageUrl = null,
    long? ExpireAtEpochSeconds = null,
    long? UsedBytes = null,
    long? TotalBytes = null)
{
    /// <summary>Исходный JSON-конфиг xray каждого профиля JSON-подписки, по его OriginalUri.</summary>
    public IReadOnlyDictionary<string, string> XrayTemplates { get; init; } = new Dictionary<string, string>();

    /// <summary>Декодированный JSON заголовка <c>routing</c>; null, когда его нет.</summary>
    public string? HappRoutingJson { get; init; }

    /// <summary>Подписка «наша»: хост источника — belnevik.online или его поддомен.</summary>
    public bool IsBelneVikSubscription =>
        Uri.TryCreate(SourceUrl, UriKind.Absolute, out var uri)
        && (uri.Host.Equals("belnevik.online", StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith(".belnevik.online", StringComparison.OrdinalIgnoreCase));

    /// <summary>xray-шаблон профиля из JSON-подписки; null, когда его нет.</summary>
    public string? TemplateFor(IProxyProfile profile) =>
        profile.OriginalUri is { } uri && XrayTemplates.TryGetValue(uri, out var json) ? json : null;
}
