/*
 * Display model for one proxy server. The constructor turns an IProxyProfile into labels, a share
 * URI and a country code. Ping results assigned to Ping are mapped to a label and a tier string.
 * Subscription-level text (key, title, announcement, expiry) is set by the caller after
 * construction. The routing summary is built from XrayTemplate and HappRouting on first read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelneVik.Core.Geo;
using BelneVik.Core.Ping;
using BelneVik.Core.Xray;

namespace BelneVik.App.ViewModels;

public sealed partial class ServerItemVm : ObservableObject
{
    /// <summary>
    /// Backing cache for SubscriptionRouting; it is computed once on first read and is not
    /// recomputed afterwards.
    /// </summary>
    private SubscriptionRoutingSummary? _subscriptionRouting;

    public string SubscriptionKey { get; set; } = string.Empty;
    public string SubscriptionTitle { get; set; } = string.Empty;
    public string GroupAnnouncement { get; set; } = string.Empty;
    public string GroupExpiry { get; set; } = string.Empty;

    public ServerItemVm(IProxyProfile profile)
    {
        StableKey = profile.StableKey;
        // When the profile carries no original URI, a share URL is built from the profile instead.
        Uri = string.IsNullOrEmpty(profile.OriginalUri)
            ? ProxyProfileShareUrl.ToShareUrl(profile)
            : profile.OriginalUri;
        CountryCode = CountryNames.ExtractIsoCode(profile.Tag);
        var ruCountry = CountryNames.RussianName(CountryCode);
        var cleaned = CountryNames.CleanServerLabel(profile.Tag);
        // Labels are chosen in order: the cleaned tag, with the country shown separately;
        // otherwise the Russian country name alone as the host; otherwise the raw tag, or the
        // protocol name when the tag is blank.
        if (!string.IsNullOrWhiteSpace(cleaned))
        {
            // Страна задается автоматически из тега; подпись сервера показывается без нее.
            HostLabel = cleaned;
            CountryLabel = ruCountry ?? string.Empty;
        }
        else if (!string.IsNullOrWhiteSpace(ruCountry))
        {
            HostLabel = ruCountry;
            CountryLabel = string.Empty;
        }
        else
        {
            HostLabel = !string.IsNullOrWhiteSpace(profile.Tag) ? profile.Tag : profile.ProtocolDisplayName;
            CountryLabel = string.Empty;
        }
        // Редактируемое имя: тег как есть; иначе локализованная страна/хост.
        DisplayName = !string.IsNullOrWhiteSpace(profile.Tag) ? profile.Tag.Trim() : HostLabel;
        // Name prefers the Russian country name and falls back to HostLabel.
        Name = ruCountry ?? HostLabel;
        // For example, protocol "vless" with transport "ws" gives the Subtitle "VLESS · WS"; an
        // empty transport leaves just "VLESS".
        var transport = string.IsNullOrEmpty(profile.TransportRaw) ? string.Empty : " · " + profile.TransportRaw.ToUpperInvariant();
        Subtitle = profile.ProtocolDisplayName.ToUpperInvariant() + transport;
        Description = profile.Description;
        PingLabel = "—";
        PingTier = "none";
    }

    /// <summary>
    /// Each threshold is exclusive at the top: 79 ms is "good", 80 is "ok", 200 is "busy", and 450
    /// or more is "slow".
    /// </summary>
    private static string TierForMs(int ms) => ms switch
    {
        < 80 => "good",
        < 200 => "ok",
        < 450 => "busy",
        _ => "slow",
    };

    public string StableKey { get; }
    public string CountryCode { get; }
    public string Uri { get; }
    public string Name { get; }
    /// <summary>Хост сервера (тег без ISO-префикса страны).</summary>
    public string HostLabel { get; }
    /// <summary>Редактируемое имя (тег подписки; можно отредактировать).</summary>
    public string DisplayName { get; }
    /// <summary>Подпись страны сервера.</summary>
    public string CountryLabel { get; }
    public string Subtitle { get; }
    public string Description { get; }

    /// <summary>True, если сервер из подписки BelneVik.</summary>
    public bool GroupIsBelneVik { get; set; }

    /// <summary>Полный xray-конфиг подписки (pins.xray_template Remnawave).</summary>
    public string? XrayTemplate { get; init; }

    /// <summary>Запрещенные сайты/IP встроенного маршрута подписки (display).</summary>
    public string? HappRouting { get; init; }

    /// <summary>Счётчики прямых (#) направлений встроенного маршрута подписки.</summary>
    public SubscriptionRoutingSummary SubscriptionRouting =>
        _subscriptionRouting ??= SubscriptionRoutingSummary.From(XrayTemplate, HappRouting);

    /// <summary>
    /// Both are set only in OnPingChanged; the NotifyPropertyChangedFor attributes on _ping raise
    /// their change events, because these setters raise none themselves.
    /// </summary>
    public string PingLabel { get; private set; }
    public string PingTier { get; private set; }

    [ObservableProperty] private bool _isSelected;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PingLabel))] [NotifyPropertyChangedFor(nameof(PingTier))]
    private PingResult? _ping;

    /// <summary>
    /// Runs whenever Ping changes. An Ok result of 120 ms gives "120 мс" with tier "ok". Null, or
    /// any unmatched result type, gives "—" with tier "none".
    /// </summary>
    partial void OnPingChanged(PingResult? value)
    {
        (PingLabel, PingTier) = value switch
        {
            null => ("—", "none"),
            PingResult.Probing => ("…", "probing"),
            PingResult.Ok ok => ($"{ok.LatencyMs} мс", TierForMs(ok.LatencyMs)),
            PingResult.QuicReachable => ("QUIC", "quic"),
            PingResult.Failed => ("—", "failed"),
            _ => ("—", "none"),
        };
    }
}
