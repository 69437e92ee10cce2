namespace BelneVik.Core.Xray;

/// <summary>
/// Parser for xray <c>streamSettings.network</c> values (<c>tcp</c>/<c>ws</c>/<c>http</c>/
/// <c>xhttp</c>/<c>grpc</c>/<c>h2</c>, plus <c>kcp</c>/<c>quic</c>/<c>httpupgrade</c> and their
/// common aliases). Shared between the <c>vless://</c> and <c>trojan://</c> share-URL parsers.
/// </summary>
public static class TransportParser
{
    /// <summary>
    /// Keys match case-insensitively, so "WS" and "ws" resolve alike. Every Transport value needs a
    /// key equal to its ToRaw token, or a rendered profile would not parse back.
    /// </summary>
    private static readonly Dictionary<string, Transport> ByName = new(StringComparer.OrdinalIgnoreCase)
    {
        ["tcp"] = Transport.Tcp,
        ["raw"] = Transport.Tcp, // "raw" is the common alias for xray tcp.
        ["ws"] = Transport.Ws,
        ["websocket"] = Transport.Ws,
        ["http"] = Transport.Http,
        ["xhttp"] = Transport.Xhttp,
        ["splithttp"] = Transport.Xhttp, // pre-rename alias, widely emitted by panels.
        ["grpc"] = Transport.Grpc,
        ["gun"] = Transport.Grpc, // "gun" is the common grpc alias.
        ["h2"] = Transport.H2,
        ["kcp"] = Transport.Kcp,
        ["mkcp"] = Transport.Kcp, // common alias for kcp.
        ["quic"] = Transport.Quic,
        ["httpupgrade"] = Transport.HttpUpgrade,
    };

    /// <summary>
    /// Parse an xray <c>streamSettings.network</c> into <see cref="Transport"/>. Unknown values
    /// throw <see cref="ShareUrlParseException"/> so the UI can surface it instead of silently
    /// falling back to tcp.
    /// </summary>
    public static Transport Parse(string raw)
    {
        // raw must be non-null. Surrounding whitespace is ignored, but the error message quotes
        // the value as received.
        if (!ByName.TryGetValue(raw.Trim(), out var t))
        {
            throw new ShareUrlParseException("unsupported transport: " + raw);
        }

        return t;
    }

    /// <summary>
    /// Raw wire token for a <see cref="Transport"/> value (inverse of <see cref="Parse"/>). Uses
    /// xray's canonical spelling (not the alias), so a parse->render round trip normalizes
    /// <c>splithttp</c>/<c>raw</c>/<c>gun</c>/<c>mkcp</c> to their canonical names.
    /// </summary>
    public static string ToRaw(this Transport t) => t switch
    {
        Transport.Tcp => "tcp",
        Transport.Ws => "ws",
        Transport.Http => "http",
        Transport.Xhttp => "xhttp",
        Transport.Grpc => "grpc",
        Transport.H2 => "h2",
        Transport.Kcp => "kcp",
        Transport.Quic => "quic",
        Transport.HttpUpgrade => "httpupgrade",
        _ => throw new ArgumentOutOfRangeException(nameof(t), t, null),
    };
}
