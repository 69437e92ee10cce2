namespace BelneVik.Service.Vpn;

using BelneVik.Core.Vpn;

/// <summary>
/// Per-connect tunnel options.
/// </summary>
internal sealed record TunnelOptions(
    bool LanBypass = false,
    string? DnsEndpoint = null,
    RoutingMode RoutingMode = RoutingMode.AllVpn,
    IReadOnlyList<string>? SplitBypassDomains = null,
    IReadOnlyList<string>? SplitBypassIps = null,
    IReadOnlyList<string>? SplitBypassApps = null,
    bool KillSwitch = false,
    string? XrayTemplateJson = null,
    string? HappRoutingJson = null)
{
    /// <summary>
    /// Shared instance with every parameter at its default: full routing, null bypass lists, no
    /// kill switch or template. Derive variants with a with-expression instead.
    /// </summary>
    public static readonly TunnelOptions Default = new();

    /// <summary>
    /// True when an xray template or a Happ routing JSON is present.
    /// </summary>
    public bool HasSubscriptionTemplate => !string.IsNullOrWhiteSpace(XrayTemplateJson) ||
                                           !string.IsNullOrWhiteSpace(HappRoutingJson);
}
