/*
 * Maps DNS modes to stored keys, DNS-over-HTTPS endpoints and UI text. ToKey and FromKey
 * round-trip the five named modes. Any other mode is stored as "system", and an unknown or
 * differently cased key reads back as DnsMode.System.
 */
namespace BelneVik.Core.Vpn;

public static class DnsModes
{
    public static string ToKey(this DnsMode mode) => mode switch
    {
        DnsMode.Cloudflare => "cloudflare",
        DnsMode.Google => "google",
        DnsMode.AdGuard => "adguard",
        DnsMode.Quad9 => "quad9",
        DnsMode.Custom => "custom",
        _ => "system"
    };

    public static DnsMode FromKey(string key) => key switch
    {
        "cloudflare" => DnsMode.Cloudflare,
        "google" => DnsMode.Google,
        "adguard" => DnsMode.AdGuard,
        "quad9" => DnsMode.Quad9,
        "custom" => DnsMode.Custom,
        _ => DnsMode.System
    };

    /// <summary>
    /// Null means the mode has no endpoint of its own: System, or Custom left blank. A custom value
    /// is only trimmed, not checked, so it may be an IPv4 address or a URL.
    /// </summary>
    public static string? EndpointFor(DnsMode mode, string? custom = null) => mode switch
    {
        DnsMode.Cloudflare => "https://cloudflare-dns.com/dns-query",
        DnsMode.Google => "https://dns.google/dns-query",
        DnsMode.AdGuard => "https://dns.adguard-dns.com/dns-query",
        DnsMode.Quad9 => "https://dns.quad9.net/dns-query",
        DnsMode.Custom => string.IsNullOrWhiteSpace(custom) ? null : custom.Trim(),
        _ => null
    };

    public static string DisplayName(DnsMode mode) => mode switch
    {
        DnsMode.Cloudflare => "Cloudflare",
        DnsMode.Google => "Google",
        DnsMode.AdGuard => "AdGuard",
        DnsMode.Quad9 => "Quad9",
        DnsMode.Custom => "Свой",
        _ => "Системный"
    };

    /// <summary>
    /// Each subtitle is shown together with the DisplayName of the same mode.
    /// </summary>
    public static string Subtitle(DnsMode mode) => mode switch
    {
        DnsMode.Cloudflare => "1.1.1.1 · DoH · приватный, без логов",
        DnsMode.Google => "8.8.8.8 · DoH · нейтральный, доступный отовсюду",
        DnsMode.AdGuard => "DoH · блокирует рекламу и трекеры",
        DnsMode.Quad9 => "9.9.9.9 · DoH · блокирует фишинг и malware",
        DnsMode.Custom => "IPv4 или DoH-URL — задаётся ниже",
        _ => "Резолвер из настроек системы"
    };
}
