using System.Collections.Generic;
using System.Web;

namespace BelneVik.Core.Xray;

public sealed class ShareUrlParseException : Exception
{
    public ShareUrlParseException(string message) : base(message) { }

    public ShareUrlParseException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// Scheme dispatcher for share URLs. Routes to the matching per-protocol
/// parser and returns the strongly-typed profile.
///
/// Per-protocol parsers:
///   - vless://    -> <see cref="VlessParser"/>:   supports REALITY, TLS, xhttp/ws/grpc/kcp + UTLS
///   - vmess://    -> <see cref="VmessParser"/>:   v2rayN JSON base64 envelope, top-level identity fields
///   - trojan://   -> <see cref="TrojanParser"/>:  password in userInfo; transport + TLS via query
///   - ss://       -> <see cref="ShadowsocksParser"/>
///   - hysteria2:// / hy2:// -> Hysteria2Parser
/// </summary>
public static class ShareUrlParser
{
    /// <summary>
    /// Prefix checks ignore case and each parser gets the trimmed text. Any unknown scheme throws
    /// ShareUrlParseException.
    /// </summary>
    public static IProxyProfile Parse(string uri)
    {
        var trimmed = uri.Trim();

        if (trimmed.StartsWith("vless://", StringComparison.OrdinalIgnoreCase)) return VlessParser.Parse(trimmed);
        if (trimmed.StartsWith("vmess://", StringComparison.OrdinalIgnoreCase)) return VmessParser.Parse(trimmed);
        if (trimmed.StartsWith("trojan://", StringComparison.OrdinalIgnoreCase)) return TrojanParser.Parse(trimmed);
        // SS and Hysteria2 return their own profile types.
        if (trimmed.StartsWith("ss://", StringComparison.OrdinalIgnoreCase)) return ShadowsocksParser.Parse(trimmed);
        if (trimmed.StartsWith("hysteria2://", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("hy2://", StringComparison.OrdinalIgnoreCase)) return Hysteria2Parser.Parse(trimmed);

        var scheme = trimmed.Contains("://")
            ? trimmed[..trimmed.IndexOf("://", StringComparison.Ordinal)]
            : trimmed;
        throw new ShareUrlParseException($"unrecognised scheme: {scheme}");
    }
}

/// <summary>Tiny helper for URL query string parsing — wraps Uri.UnescapeDataString with
/// the right "?" / "&" splitting rules so the protocol parsers don't repeat them.</summary>
internal static class ShareUrlQuery
{
    private static readonly IReadOnlyDictionary<string, string> Empty = new Dictionary<string, string>(0);

    public static IReadOnlyDictionary<string, string> Parse(string? rawQuery)
    {
        if (string.IsNullOrEmpty(rawQuery)) return Empty;
        // Uri.Query keeps its leading '?', so it is dropped here.
        var q = rawQuery.StartsWith('?') ? rawQuery[1..] : rawQuery;
        if (q.Length == 0) return Empty;

        // Keys are matched case-sensitively.
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in q.Split('&'))
        {
            var eq = pair.IndexOf('=');
            // A bare flag without '=' is dropped.
            if (eq < 0) continue;
            // Uri.UnescapeDataString leaves '+' as '+', not a space.
            var k = Uri.UnescapeDataString(pair[..eq]);
            var v = Uri.UnescapeDataString(pair[(eq + 1)..]);
            // A duplicate key keeps its last value.
            dict[k] = v;
        }
        return dict;
    }

    /// <summary>
    /// Unlike GetNonEmpty, a present but empty value is returned as-is.
    /// </summary>
    public static string Get(this IReadOnlyDictionary<string, string> q, string key, string fallback = "")
        => q.TryGetValue(key, out var v) ? v : fallback;

    /// <summary>Treats empty/whitespace values as missing — for query params that
    /// commonly arrive as <c>key=</c> (Xray-native shape) versus absent entirely.</summary>
    public static string GetNonEmpty(this IReadOnlyDictionary<string, string> q, string key, string fallback)
        => q.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : fallback;

    /// <summary>Null-returning variant — keeps the readable null check that ShadowsocksParser
    /// uses for plugin.</summary>
    public static string? GetOrNull(this IReadOnlyDictionary<string, string> q, string key)
        => q.TryGetValue(key, out var v) && v.Length > 0 ? v : null;
}
