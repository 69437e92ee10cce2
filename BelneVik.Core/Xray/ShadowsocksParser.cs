using System.Text;
using System.Web;
using BelneVik.Core.Subscription;

namespace BelneVik.Core.Xray;

/// <summary>
/// Parses Shadowsocks share URLs into <see cref="ShadowsocksProfile"/>. Supports both:
///
///   - SIP002 (modern): <c>ss://BASE64URL(method:password)@host:port[/?plugin=...]#tag</c>
///     The userInfo segment is base64url-wrapped, which is why the URI shape has
///     to be unwrapped before <see cref="System.Uri"/> sees it.
///
///   - SIP001 (legacy): <c>ss://BASE64URL(method:password@host:port)#tag</c>
///     The whole authority is base64-encoded; we detect the absence of <c>@</c> in
///     the URI body to discriminate from SIP002.
///
/// Plugin support is metadata-only: we capture plugin name + opts so the chain
/// can render them, but Core does NOT spawn plugin processes (v2ray-plugin,
/// obfs-local, kcptun).
/// </summary>
public static class ShadowsocksParser
{
    public static ShadowsocksProfile Parse(string uri)
    {
        var trimmed = uri.Trim();
        if (!trimmed.StartsWith("ss://", StringComparison.OrdinalIgnoreCase))
            throw new ShareUrlParseException("not an ss:// URI");

        // Name fragment is always safe to extract first — neither SIP001 nor SIP002
        // hides it inside the scheme wrap.
        var fragIdx = trimmed.IndexOf('#');
        string? tag = null;
        // A trailing '#' with nothing after it leaves the tag null rather than empty.
        if (fragIdx >= 0 && fragIdx + 1 < trimmed.Length)
            tag = Base64Prefix.DecodeIfPresent(Uri.UnescapeDataString(trimmed[(fragIdx + 1)..]));
        var coreUri = fragIdx >= 0 ? trimmed[..fragIdx] : trimmed;

        // Base64 output never contains '@', so a legacy body cannot be mistaken for SIP002. SIP002
        // gets coreUri with the scheme, because System.Uri needs it.
        var rest = coreUri[5..]; // strip "ss://"
        // SIP002: contains '@' between the wrap and host:port (the password is wrapped).
        // SIP001: whole payload is base64, no '@' in the URI authority — host:port lives
        //         inside the decoded blob. We discriminate by checking for '@'.
        return rest.Contains('@')
            ? ParseSip002(trimmed, coreUri, tag)
            : ParseLegacy(trimmed, rest, tag);
    }

    private static ShadowsocksProfile ParseSip002(string originalUri, string withoutFragment, string? tag)
    {
        Uri uri;
        // Uri failures are rewrapped so callers only ever catch ShareUrlParseException.
        try { uri = new Uri(withoutFragment); }
        catch (Exception ex) { throw new ShareUrlParseException($"malformed ss URI: {ex.Message}", ex); }

        var host = uri.Host.Trim('[', ']'); // an IPv6 host comes bracketed
        if (string.IsNullOrEmpty(host)) throw new ShareUrlParseException("ss: missing host");
        var port = uri.Port;
        // ss has no default port, so System.Uri reports -1 when the port is absent.
        if (port < 0) throw new ShareUrlParseException("ss: missing port");

        var userInfo = uri.UserInfo;
        if (string.IsNullOrEmpty(userInfo)) throw new ShareUrlParseException("ss: missing userInfo (method:password)");
        var unwrapped = DecodeMethodPassword(userInfo) ?? throw new ShareUrlParseException("ss: userInfo isn't method:password");

        var q = ShareUrlQuery.Parse(uri.Query);
        var (plugin, pluginOpts) = SplitPlugin(q.GetOrNull("plugin"));

        return new ShadowsocksProfile(
            Method: unwrapped.Method,
            Password: unwrapped.Password,
            Address: host,
            Port: port,
            Plugin: plugin,
            PluginOpts: pluginOpts,
            Tag: tag,
            OriginalUri: originalUri);
    }

    private static ShadowsocksProfile ParseLegacy(string originalUri, string body, string? tag)
    {
        var decoded = DecodeBase64Utf8(body) ?? throw new ShareUrlParseException("ss legacy: body not base64");
        // Format: method:password@host:port — password can contain ':' but host:port can't.
        // Use LastIndexOf for the split so we don't break on password-internal colons.
        var at = decoded.LastIndexOf('@');
        // Also rejects '@' at index 0, which would leave method:password empty.
        if (at <= 0) throw new ShareUrlParseException("ss legacy: no '@' in decoded body");
        var methodPass = decoded[..at];
        var hostPort = decoded[(at + 1)..];

        // The first ':' splits, so the method never holds a colon and the password keeps later
        // ones: "aes-256-gcm:pa:ss" gives method "aes-256-gcm" and password "pa:ss".
        var mpSep = methodPass.IndexOf(':');
        if (mpSep <= 0) throw new ShareUrlParseException("ss legacy: no ':' in method:password");
        var method = methodPass[..mpSep];
        var password = methodPass[(mpSep + 1)..];

        // Everything before the last ':' is the host, so "[::1]:8388" gives host "::1", held
        // bare like the other parsers' IPv6 hosts.
        var hpSep = hostPort.LastIndexOf(':');
        if (hpSep <= 0) throw new ShareUrlParseException("ss legacy: no ':' in host:port");
        var host = hostPort[..hpSep].Trim('[', ']');
        if (!int.TryParse(hostPort[(hpSep + 1)..], out var port))
            throw new ShareUrlParseException("ss legacy: port not int");

        return new ShadowsocksProfile(
            Method: method, Password: password, Address: host, Port: port,
            Plugin: null, PluginOpts: null, Tag: tag, OriginalUri: originalUri);
    }

    /// <summary>SIP002 userInfo can be either base64url-wrapped or plain method:password.
    /// Try base64 first (any colon-less decoded value falls through to plain), then URL-decode the raw form.</summary>
    private static (string Method, string Password)? DecodeMethodPassword(string rawUserInfo)
    {
        var decoded = DecodeBase64Utf8(rawUserInfo);
        // A failed decode, or a decoded value without ':', falls back to the percent-decoded raw
        // text. Plain "method:pass" is not valid base64, because of the ':'.
        var candidate = decoded is not null && decoded.Contains(':')
            ? decoded
            : Uri.UnescapeDataString(rawUserInfo);
        var sep = candidate.IndexOf(':');
        // Rejects an empty method or an empty password.
        if (sep <= 0 || sep == candidate.Length - 1) return null;
        return (candidate[..sep], candidate[(sep + 1)..]);
    }

    /// <summary>SIP002 plugin field is <c>plugin;plugin-opts</c>; split on first ';'.</summary>
    private static (string? Plugin, string? PluginOpts) SplitPlugin(string? spec)
    {
        if (string.IsNullOrEmpty(spec)) return (null, null);
        var sep = spec.IndexOf(';');
        // Only the first ';' splits: "obfs-local;obfs=http;obfs-host=x" gives "obfs-local" and
        // "obfs=http;obfs-host=x".
        return sep < 0 ? (spec, null) : (spec[..sep], spec[(sep + 1)..]);
    }

    /// <summary>Accept both RFC 4648 standard (+/=) and URL-safe (-_) alphabets,
    ///  with or without padding. Returns null on undecodable input.</summary>
    private static string? DecodeBase64Utf8(string input)
    {
        var s = input.Trim();
        if (s.Length == 0) return null;
        var normalised = s.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of 4. Length 6 gets "==". Length 8 gets none, because the outer % 4
        // turns 4 into 0.
        var padded = normalised + new string('=', (4 - normalised.Length % 4) % 4);
        // Invalid UTF-8 bytes become U+FFFD instead of throwing, so only FormatException is
        // caught.
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(padded)); }
        catch (FormatException) { return null; }
    }
}
