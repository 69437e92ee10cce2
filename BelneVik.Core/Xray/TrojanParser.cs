using BelneVik.Core.Subscription;

namespace BelneVik.Core.Xray;

/// <summary>
/// <see cref="IProxyProfile"/> for a xray (v2ray-family) trojan node parsed from a
/// <c>trojan://</c> share URL (see <see cref="TrojanParser"/>). Carries transport + TLS/Reality
/// via the shared <see cref="StreamSettings"/> model, the same building blocks
/// <see cref="VlessProfile"/> uses.
/// </summary>
public sealed record TrojanProfile(
    string Password,
    string Address,
    int Port,
    StreamSettings StreamSettings,
    string? Tag = null,
    string? Description = null,
    string? OriginalUri = null) : IProxyProfile
{
    /// <summary>
    /// Only password, address and port go into the key. Two links that differ only in tag,
    /// description or stream settings share a key.
    /// </summary>
    public string StableKey => $"trojan{StableHash.Of(Password)}@{Address}:{Port}";

    public string ProtocolDisplayName => "Trojan";

    /// <summary>
    /// xray transport token (<c>tcp</c>, <c>ws</c>, <c>xhttp</c>, ...) of the profile's stream
    /// settings, in its canonical spelling.
    /// </summary>
    public string? TransportRaw => TransportParser.ToRaw(StreamSettings.Network);
}

/// <summary>
/// Parser for <c>trojan://</c> share URLs. Security defaults to <c>tls</c> and transport to
/// <c>tcp</c> when the link omits them; the TLS/Reality server name falls back to the node's
/// own host.
/// </summary>
public static class TrojanParser
{
    /// <summary>
    /// Throws ShareUrlParseException for a wrong scheme, a malformed URI, an empty password or
    /// host, a missing port, or an unknown type. OriginalUri keeps the trimmed input.
    /// </summary>
    public static TrojanProfile Parse(string uri)
    {
        var trimmed = uri.Trim();
        if (!trimmed.StartsWith("trojan://", StringComparison.OrdinalIgnoreCase))
        {
            throw new ShareUrlParseException("not a trojan:// URI");
        }

        Uri parsed;
        try
        {
            // Uri construction errors are wrapped so callers only need to catch
            // ShareUrlParseException.
            parsed = new Uri(trimmed);
        }
        catch (Exception ex)
        {
            throw new ShareUrlParseException("malformed trojan URI: " + ex.Message, ex);
        }

        // UserInfo is still percent-encoded; unescaping lets encoded characters such as %40 reach
        // the password as '@'.
        var password = Uri.UnescapeDataString(parsed.UserInfo);
        if (string.IsNullOrEmpty(password))
        {
            throw new ShareUrlParseException("trojan: missing password (userInfo)");
        }

        // .NET Uri reports an absent host as empty string.
        var address = parsed.Host.Trim('[', ']'); // an IPv6 host comes bracketed
        if (string.IsNullOrEmpty(address))
        {
            throw new ShareUrlParseException("trojan: missing host");
        }

        // trojan has no default port, so Uri reports an absent port as -1 rather than filling one
        // in.
        if (parsed.Port < 0)
        {
            throw new ShareUrlParseException("trojan: missing port");
        }

        var query = ShareUrlQuery.Parse(parsed.Query);
        var transport = TransportParser.Parse(ShareUrlQuery.GetNonEmpty(query, "type", "tcp"));
        // Trojan defaults to tls when security is absent, while vless defaults to none.
        var security = SecurityParser.Parse(ShareUrlQuery.GetNonEmpty(query, "security", "tls"));
        // The node's host is the SNI fallback, so a link without sni= still carries a server name.
        // Build applies it to both TLS and Reality.
        var sni = ShareUrlQuery.GetOrNull(query, "sni") ?? address;

        var (reality, tls, xhttp, ws, grpc, kcp, httpUpgrade) =
            StreamSettingsFromQuery.Build(query, transport, security, sni, "trojan");

        var sockoptSettings = StreamSettingsFromQuery.BuildSockopt(
            ShareUrlQuery.GetOrNull(query, "sockopt"), ShareUrlQuery.GetOrNull(query, "dialer"));

        // Uri.Fragment includes the leading '#'. Unlike vless, the whole fragment is the tag: no
        // embedded query is split off, and Description stays null.
        var fragment = parsed.Fragment;
        if (fragment.StartsWith('#'))
        {
            fragment = fragment[1..];
        }

        var tag = fragment.Length == 0
            ? null
            : Base64Prefix.DecodeIfPresent(Uri.UnescapeDataString(fragment));

        return new TrojanProfile(
            Password: password,
            Address: address,
            Port: parsed.Port,
            StreamSettings: new StreamSettings(
                Network: transport,
                Security: security,
                Reality: reality,
                Tls: tls,
                Xhttp: xhttp,
                Ws: ws,
                Grpc: grpc,
                Kcp: kcp,
                HttpUpgrade: httpUpgrade,
                Sockopt: sockoptSettings),
            Tag: tag,
            Description: null,
            OriginalUri: trimmed);
    }
}
