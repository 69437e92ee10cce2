namespace BelneVik.Core.Vpn;

public static class RoutingModes
{
    public static string ToKey(this RoutingMode mode) => mode switch
    {
        RoutingMode.BypassRu => "bypass_ru",
        RoutingMode.WhitelistVpn => "whitelist_vpn",
        _ => "all_vpn"
    };

    /// <summary>
    /// Null or unknown keys fall back to AllVpn, while every ToKey result maps back to its mode.
    /// </summary>
    public static RoutingMode FromKey(string? key) => key switch
    {
        "bypass_ru" => RoutingMode.BypassRu,
        "whitelist_vpn" => RoutingMode.WhitelistVpn,
        _ => RoutingMode.AllVpn
    };

    public static string DisplayName(RoutingMode mode) => mode switch
    {
        RoutingMode.BypassRu => "Кроме России",
        RoutingMode.WhitelistVpn => "Только зарубежное",
        _ => "Всё через VPN"
    };

    public static string Subtitle(RoutingMode mode) => mode switch
    {
        RoutingMode.BypassRu => "Российские сайты и адреса — напрямую, остальное через VPN",
        RoutingMode.WhitelistVpn => "Через VPN только адреса вне России",
        _ => "Весь трафик идёт через VPN"
    };

    /// <summary>Режимы, которые разделяют трафик по региону, требуют файлов geoip/geosite.</summary>
    public static bool RequiresGeoData(RoutingMode mode) =>
        mode is RoutingMode.BypassRu or RoutingMode.WhitelistVpn;
}
