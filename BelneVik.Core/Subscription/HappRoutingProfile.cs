namespace BelneVik.Core.Subscription;

using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

/// <summary>
/// A provider-supplied happ routing document, parsed into its rule sections, DNS settings and geo-data URLs.
///
/// Everything here is pure (inputs → value) so the routing decision is unit-testable without a running
/// core, a profile or the network.
/// </summary>
public sealed record HappRoutingProfile(
    string Json,
    bool GlobalProxy,
    IReadOnlyList<string> RouteOrder,
    IReadOnlyList<string> DirectSites,
    IReadOnlyList<string> DirectIp,
    IReadOnlyList<string> ProxySites,
    IReadOnlyList<string> ProxyIp,
    IReadOnlyList<string> BlockSites,
    IReadOnlyList<string> BlockIp,
    string? DomainStrategy,
    HappDns? RemoteDns,
    HappDns? DomesticDns,
    IReadOnlyDictionary<string, string>? DnsHosts,
    string? GeoIpUrl,
    string? GeoSiteUrl)
{
    /// <summary>Order in which the rule sections are appended. Provider may reorder them.</summary>
    public static readonly IReadOnlyList<string> DefaultRouteOrder = ["block", "proxy", "direct"];

    /// <summary>Decodes a <c>happ://routing/onadd/{base64}</c> header value to its inner JSON, or null.</summary>
    public static string? DecodeHeader(string? headerValue)
    {
        if (string.IsNullOrWhiteSpace(headerValue)) return null;

        var trimmed = headerValue.Trim();
        const string prefix = "happ://routing/";
        if (!trimmed.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase)) return null;

        // The segment between the prefix and the next slash (such as "onadd") is skipped without
        // being checked; everything after that slash is taken as the payload.
        var after = trimmed.IndexOf('/', prefix.Length);
        if (after < 0) return null;

        var b64 = trimmed[(after + 1)..].Trim();
        if (b64.Length == 0) return null;

        // Providers frequently emit URL-safe base64 (`-`/`_`) and drop padding.
        var normalised = b64.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four, so a 10-character payload gains two '=' and a 12-character
        // one gains none; the outer modulo stops a full four from being added.
        normalised += new string('=', (4 - normalised.Length % 4) % 4);

        string json;
        try { json = Encoding.UTF8.GetString(System.Convert.FromBase64String(normalised)); }
        catch (System.FormatException) { return null; }

        // Anything that isn't an object is not a routing profile (and not an error for the caller).
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object ? json : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Parses a decoded happ routing document (Xray-style). Tolerant: unknown keys are ignored and a
    /// malformed value yields <c>null</c> rather than throwing — a bad provider block must degrade to
    /// "no custom routing", never break an import.
    /// </summary>
    public static HappRoutingProfile? TryParse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;

        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException) { return null; }

        // Every value is extracted as a string before the document is disposed, so the record
        // holds nothing that depends on it.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            // A value like "direct-proxy" becomes [direct, proxy], and block is then appended
            // below. Matching ignores case, unknown names are dropped and repeats keep their first
            // position.
            var order = Str(root, "RouteOrder") is { Length: > 0 } o
                ? o.Split('-', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
                   .Select(s => s.ToLowerInvariant())
                   .Where(s => s is "block" or "proxy" or "direct")
                   .Distinct()
                   .ToList()
                : new List<string>();
            // Any section the provider omitted is appended in the canonical order, so the engine
            // always sees the full block → proxy → direct sequence.
            foreach (var s in DefaultRouteOrder)
                if (!order.Contains(s)) order.Add(s);

            // Keys compare case-insensitively, so a later name that differs only in case replaces
            // the earlier one. When the section is absent this stays an empty map, never null.
            var hosts = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("DnsHosts", out var h) && h.ValueKind == JsonValueKind.Object)
                foreach (var p in h.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String && p.Value.GetString() is { Length: > 0 } hv)
                        hosts[p.Name] = hv;

            return new HappRoutingProfile(
                Json: json,
                GlobalProxy: Bool(root, "GlobalProxy") ?? true,
                RouteOrder: order,
                DirectSites: List(root, "DirectSites"),
                DirectIp: List(root, "DirectIp"),
                ProxySites: List(root, "ProxySites"),
                ProxyIp: List(root, "ProxyIp"),
                BlockSites: List(root, "BlockSites"),
                BlockIp: List(root, "BlockIp"),
                DomainStrategy: Str(root, "DomainStrategy") is { Length: > 0 } ds ? ds : null,
                RemoteDns: Dns(root, "Remote"),
                DomesticDns: Dns(root, "Domestic"),
                DnsHosts: hosts,
                GeoIpUrl: Url(root, "Geoipurl"),
                GeoSiteUrl: Url(root, "Geositeurl"));
        }
    }

    /// <summary>True if the provider supplied anything actionable beyond a default proxy-all profile.</summary>
    public bool HasRules =>
        DirectSites.Count + DirectIp.Count + ProxySites.Count + ProxyIp.Count + BlockSites.Count + BlockIp.Count > 0
        || !GlobalProxy;

    private static string? Str(JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static string? Url(JsonElement o, string name)
    {
        var s = Str(o, name);
        // Only absolute http or https links survive, returned trimmed; any other scheme or a
        // relative path gives null.
        return s is not null
            && System.Uri.TryCreate(s.Trim(), System.UriKind.Absolute, out var u)
            && (u.Scheme == System.Uri.UriSchemeHttps || u.Scheme == System.Uri.UriSchemeHttp)
            ? s.Trim()
            : null;
    }

    private static bool? Bool(JsonElement o, string name)
    {
        if (!o.TryGetProperty(name, out var v)) return null;
        // JSON numbers are not accepted; only true/false literals and the listed strings yield a
        // value.
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => v.GetString()?.Trim().ToLowerInvariant() switch
            {
                "true" or "1" or "yes" => true,
                "false" or "0" or "no" => false,
                _ => null,
            },
            _ => null,
        };
    }

    private static IReadOnlyList<string> List(JsonElement o, string name)
    {
        if (!o.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array) return System.Array.Empty<string>();
        var list = new List<string>();
        foreach (var item in v.EnumerateArray())
            if (item.ValueKind == JsonValueKind.String && item.GetString()?.Trim() is { Length: > 0 } s)
                list.Add(s);
        return list;
    }

    private static HappDns? Dns(JsonElement o, string prefix)
    {
        var type = Str(o, prefix + "DNSType")?.Trim();
        var domain = Str(o, prefix + "DNSDomain")?.Trim();
        var ip = Str(o, prefix + "DNSIP")?.Trim();
        // A resolver needs a domain or an IP. A type on its own yields null, and a missing type
        // defaults to "DoH".
        if (string.IsNullOrEmpty(domain) && string.IsNullOrEmpty(ip)) return null;
        return new HappDns(
            Type: string.IsNullOrEmpty(type) ? "DoH" : type!,
            Domain: string.IsNullOrEmpty(domain) ? null : domain,
            Ip: string.IsNullOrEmpty(ip) ? null : ip);
    }
}

/// <summary>A provider-advertised DNS resolver as supplied in a happ routing document.</summary>
public sealed record HappDns(string Type, string? Domain, string? Ip);
