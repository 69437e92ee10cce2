using BelneVik.Core.Subscription;

namespace BelneVik.Core.Xray;

/// <summary>
/// Parser for <c>hysteria2://</c> and <c>hy2://</c> share URLs, the format described in
/// <see cref="Hysteria2Profile"/> and written by <see cref="ProxyProfileShareUrl"/>.
/// </summary>
public static class Hysteria2Parser
{
    /// <summary>
    /// Throws ShareUrlParseException for a wrong scheme, a malformed URI, an empty auth or host, or
    /// a missing port. OriginalUri keeps the trimmed input.
    /// </summary>
    public static Hysteria2Profile Parse(string uri)
    {
        var trimmed = uri.Trim();
        if (!trimmed.StartsWith("hysteria2://", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("hy2://", StringComparison.OrdinalIgnoreCase))
        {
            throw new ShareUrlParseException("not a hysteria2:// URI");
        }

        Uri parsed;
        try
        {
            parsed = new Uri(trimmed);
        }
        catch (Exception ex)
        {
            throw new ShareUrlParseException("malformed hysteria2 URI: " + ex.Message, ex);
        }

        var auth = Uri.UnescapeDataString(parsed.UserInfo);
        if (string.IsNullOrEmpty(auth))
        {
            throw new ShareUrlParseException("hysteria2: missing auth (userInfo)");
        }

        var address = parsed.Host.Trim('[', ']'); // an IPv6 host comes bracketed
        if (string.IsNullOrEmpty(address))
        {
            throw new ShareUrlParseException("hysteria2: missing host");
        }

        if (parsed.Port < 0)
        {
            throw new ShareUrlParseException("hysteria2: missing port");
        }

        var query = ShareUrlQuery.Parse(parsed.Query);
        var alpn = ShareUrlQuery.GetOrNull(query, "alpn")
            ?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // obfs-password only counts with the salamander obfs type, the one kind the format knows.
        var obfsPassword = ShareUrlQuery.Get(query, "obfs") == "salamander"
            ? ShareUrlQuery.GetOrNull(query, "obfs-password")
            : null;

        var fragment = parsed.Fragment.StartsWith('#') ? parsed.Fragment[1..] : parsed.Fragment;
        var tag = fragment.Length == 0
            ? null
            : Base64Prefix.DecodeIfPresent(Uri.UnescapeDataString(fragment));

        return new Hysteria2Profile(
            Auth: auth,
            Address: address,
            Port: parsed.Port,
            Sni: ShareUrlQuery.GetOrNull(query, "sni"),
            Alpn: alpn,
            Fingerprint: ShareUrlQuery.GetOrNull(query, "fp"),
            AllowInsecure: ShareUrlQuery.Get(query, "insecure") == "1",
            ObfsPassword: obfsPassword,
            Up: ShareUrlQuery.GetOrNull(query, "up"),
            Down: ShareUrlQuery.GetOrNull(query, "down"),
            HopPorts: ShareUrlQuery.GetOrNull(query, "ports"),
            HopIntervalSeconds: int.TryParse(ShareUrlQuery.GetOrNull(query, "hop-interval"), out var hop) ? hop : null,
            Tag: tag,
            OriginalUri: trimmed);
    }
}
