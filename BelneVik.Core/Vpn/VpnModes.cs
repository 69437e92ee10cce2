namespace BelneVik.Core.Vpn;

/// <summary>Режим маршрутизации трафика.</summary>
public enum RoutingMode
{
    /// <summary>
    /// AllVpn is the zero value, the default when unset.
    /// </summary>
    AllVpn,
    BypassRu,
    WhitelistVpn,
}

/// <summary>
/// Провайдер DNS. <c>System</c> оставляет резолвер Windows; прочие задают
/// выбранный сервер.
/// </summary>
public enum DnsMode
{
    /// <summary>
    /// System is the zero value, the default when unset.
    /// </summary>
    System,
    Cloudflare,
    Google,
    AdGuard,
    Quad9,
    Custom
}
