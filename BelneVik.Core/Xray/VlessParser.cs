using System.Text;
using BelneVik.Core.Subscription;

namespace BelneVik.Core.Xray;

/// <summary>
/// Parser for <c>vless://</c> share URLs. An absent or empty <c>type</c> defaults to tcp and an
/// absent or empty <c>security</c> to none. The fragment carries the remark (optionally
/// base64-prefixed); a <c>?</c> inside the fragment starts an embedded query whose
/// <c>serverDescription</c> key holds a base64-encoded description.
/// </summary>
public static class VlessParser
{
    /// <summary>
    /// Returned by ParseQuery for an empty input so no dictionary is allocated; callers only read
    /// from it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyMap = new Dictionary<string, string>(0);

    public static VlessProfile Parse(string uri)
    {
        // The trimmed text is both checked and stored as OriginalUri, so surrounding whitespace
        // never reaches the profile.
        var trimmed = uri.Trim();
        if (!trimmed.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
        {
            throw new ShareUrlParseException("not a vless:// URI");
        }

        Uri parsed;
        // Any exception from the Uri constructor is rewrapped as ShareUrlParseException with the
        // original kept as the inner exception, so callers handle a single exception type.
        try
        {
            parsed = new Uri(trimmed);
        }
        catch (Exception ex)
        {
            throw new ShareUrlParseException("malformed URI: " + ex.Message, ex);
        }

        // The whole unescaped UserInfo becomes the uuid, including any colon-separated part.
        var uuid = Uri.UnescapeDataString(parsed.UserInfo);
        if (string.IsNullOrEmpty(uuid))
        {
            throw new ShareUrlParseException("missing uuid (userInfo)");
        }

        // .NET Uri reports an absent host as empty string.
        var address = parsed.Host.Trim('[', ']'); // an IPv6 host comes bracketed
        if (string.IsNullOrEmpty(address))
        {
            throw new ShareUrlParseException("missing host");
        }

        // System.Uri reports -1 when the link has no port and the scheme has no default port,
        // which is the case for vless.
        if (parsed.Port < 0)
        {
            throw new ShareUrlParseException("missing port");
        }

        var port = parsed.Port;

        // Uri.Query keeps its leading '?', which would otherwise end up inside the first key.
        var rawQuery = parsed.Query;
        if (rawQuery.StartsWith('?'))
        {
            rawQuery = rawQuery[1..];
        }

        var query = ParseQuery(rawQuery);

        var fragment = parsed.Fragment;
        if (fragment.StartsWith('#'))
        {
            fragment = fragment[1..];
        }

        // Only the first '?' splits. For example "Node?serverDescription=QQ==" gives tag text
        // "Node" and embedded query "serverDescription=QQ==", and ParseQuery later splits that
        // pair at its first '=' only.
        var queryStart = fragment.IndexOf('?');
        string fragTag;
        string embeddedQuery;
        if (queryStart < 0)
        {
            fragTag = fragment;
            embeddedQuery = string.Empty;
        }
        else
        {
            fragTag = fragment[..queryStart];
            embeddedQuery = fragment[(queryStart + 1)..];
        }

        string? tag = null;
        // The tag is unescaped before the base64-prefix check, and it stays null when the text
        // before any '?' is empty.
        if (fragTag.Length > 0)
        {
            tag = Base64Prefix.DecodeIfPresent(Uri.UnescapeDataString(fragTag));
        }

        // The description rides in the fragment's embedded query as base64-encoded
        // serverDescription; a value that does not decode is left out.
        var fragmentQuery = ParseQuery(embeddedQuery);
        string? description = null;
        // The description stays null when the key is missing, when the value is not valid base64,
        // or when it decodes to whitespace.
        if (fragmentQuery.TryGetValue("serverDescription", out var serverDescriptionEncoded))
        {
            var decoded = DecodeBase64Utf8(serverDescriptionEncoded);
            if (!string.IsNullOrWhiteSpace(decoded))
            {
                description = decoded;
            }
        }

        // GetOrDefault treats "type=" the same as a missing key, so the result is tcp; an unknown
        // value throws from TransportParser or SecurityParser.
        var type = GetOrDefault(query, "type", "tcp");
        var securityRaw = GetOrDefault(query, "security", "none");
        var transport = TransportParser.Parse(type);
        var security = SecurityParser.Parse(securityRaw);

        RealitySettings? reality = null;
        if (security == Security.Reality)
        {
            // pbk is the only Reality key that must be present; every other Reality field falls
            // back to an empty string.
            var pbk = GetOrEmpty(query, "pbk", "");
            if (string.IsNullOrEmpty(pbk))
            {
                throw new ShareUrlParseException("Reality requires non-empty publicKey (pbk)");
            }

            reality = new RealitySettings(
                ServerName: GetOrEmpty(query, "sni", ""),
                Fingerprint: GetOrEmpty(query, "fp", ""),
                PublicKey: pbk,
                ShortId: GetOrEmpty(query, "sid", ""),
                SpiderX: GetOrEmpty(query, "spx", ""));
        }

        TlsSettings? tls = null;
        if (security == Security.Tls)
        {
            // Within TLS, sni, alpn and allowInsecure keep empty strings when absent, while fp is
            // mapped to null when it is empty.
            var sniRaw = GetOrEmpty(query, "sni", "");
            var alpn = GetOrEmpty(query, "alpn", "");
            var allowInsecure = GetOrEmpty(query, "allowInsecure", "");

            string? fingerprint = query.TryGetValue("fp", out var fpRaw) && fpRaw.Length > 0
                ? fpRaw
                : null;

            // The long key is tried first, and its short alias is consulted only when the long key
            // yields null.
            var echConfigList = ShareUrlQuery.GetOrNull(query, "echConfigList")
                ?? ShareUrlQuery.GetOrNull(query, "ech");
            var pinnedPeerCertSha256 = CertPin.ParseList(
                ShareUrlQuery.GetOrNull(query, "pinnedPeerCertSha256")
                ?? ShareUrlQuery.GetOrNull(query, "pcs"));
            var verifyPeerCertByName = ShareUrlQuery.GetOrNull(query, "verifyPeerCertByName")
                ?? ShareUrlQuery.GetOrNull(query, "vcn");
            // The alpn value "h2, http/1.1,," becomes ["h2", "http/1.1"]. AllowInsecure is true
            // only for the exact value "1", so "true" gives false.
            tls = new TlsSettings(
                ServerName: sniRaw,
                Fingerprint: fingerprint,
                Alpn: alpn.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                AllowInsecure: allowInsecure == "1",
                EchConfigList: echConfigList,
                PinnedCertSha256: pinnedPeerCertSha256,
                VerifyPeerCertByName: verifyPeerCertByName?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        XhttpSettings? xhttp = null;
        if (transport == Transport.Xhttp)
        {
            // An empty host becomes null. extra becomes null when it is blank, but a non-blank
            // value is kept untrimmed.
            var xhttpHost = query.TryGetValue("host", out var xhttpHostRaw) && xhttpHostRaw.Length > 0
                ? xhttpHostRaw
                : null;
            var extra = query.TryGetValue("extra", out var rawExtra) && rawExtra.Trim().Length > 0
                ? rawExtra
                : null;

            xhttp = new XhttpSettings(
                Host: xhttpHost,
                Path: GetOrDefault(query, "path", "/"),
                Mode: GetOrDefault(query, "mode", "auto"),
                ExtraJson: extra);
        }

        WsSettings? ws = null;
        if (transport == Transport.Ws)
        {
            var decodedHeaders = HeaderMapCodec.Decode(ShareUrlQuery.GetOrNull(query, "headers"));
            // A non-empty host query key wins; otherwise the host decoded from the headers value
            // is used.
            var wsHost = query.TryGetValue("host", out var hostRaw) && hostRaw.Length > 0
                ? hostRaw
                : decodedHeaders.Host;

            // A heartbeatPeriod of "abc" or one that is absent becomes 0 through ParseInt.
            ws = new WsSettings(
                Host: wsHost,
                Path: GetOrDefault(query, "path", "/"),
                Headers: decodedHeaders.Headers,
                HeartbeatPeriodSeconds: StreamSettingsFromQuery.ParseInt(ShareUrlQuery.GetOrNull(query, "heartbeatPeriod")));
        }

        GrpcSettings? grpc = null;
        if (transport == Transport.Grpc)
        {
            var serviceName = GetOrEmpty(query, "serviceName", "");
            // The comparison is exact and case-sensitive, so "Multi" leaves MultiMode false.
            var multiMode = GetOrEmpty(query, "mode", "") == "multi";
            var authority = ShareUrlQuery.GetOrNull(query, "authority");
            var initialWindowsSize = StreamSettingsFromQuery.ParseInt(ShareUrlQuery.GetOrNull(query, "initial_windows_size"));
            var userAgent = ShareUrlQuery.GetOrNull(query, "user_agent");
            var idleTimeout = StreamSettingsFromQuery.ParseInt(ShareUrlQuery.GetOrNull(query, "idle_timeout"));
            var healthCheckTimeout = StreamSettingsFromQuery.ParseInt(ShareUrlQuery.GetOrNull(query, "health_check_timeout"));
            var permitWithoutStreamRaw = GetOrEmpty(query, "permit_without_stream", "");
            // Only "1" and "true" enable it; any other value, including "True", gives false.
            var permitWithoutStream = permitWithoutStreamRaw == "1" || permitWithoutStreamRaw == "true";

            grpc = new GrpcSettings(
                ServiceName: serviceName,
                MultiMode: multiMode,
                Authority: authority,
                InitialWindowsSize: initialWindowsSize,
                UserAgent: userAgent,
                IdleTimeoutSeconds: idleTimeout,
                HealthCheckTimeoutSeconds: healthCheckTimeout,
                PermitWithoutStream: permitWithoutStream);
        }

        WsSettings? httpUpgrade = null;
        if (transport == Transport.HttpUpgrade)
        {
            // httpupgrade carries only host and path; stored as headers == null /
            // heartbeatPeriod == 0.
            httpUpgrade = new WsSettings(
                Host: ShareUrlQuery.GetOrNull(query, "host"),
                Path: GetOrDefault(query, "path", "/"),
                Headers: null,
                HeartbeatPeriodSeconds: 0);
        }

        KcpSettings? kcp = null;
        if (transport == Transport.Kcp)
        {
            kcp = new KcpSettings(
                Seed: ShareUrlQuery.GetOrNull(query, "seed"),
                HeaderType: ShareUrlQuery.GetOrNull(query, "headerType"),
                Json: ShareUrlQuery.GetOrNull(query, "kcp"));
        }

        // This gives null when sockopt and dialer are both missing or blank.
        var sockoptSettings = StreamSettingsFromQuery.BuildSockopt(
            ShareUrlQuery.GetOrNull(query, "sockopt"), ShareUrlQuery.GetOrNull(query, "dialer"));

        // encryption falls back to "none" when it is missing or empty, while flow falls back to an
        // empty string only when it is missing.
        return new VlessProfile(
            Uuid: uuid,
            Address: address,
            Port: port,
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
            // encryption + flow are VLESS-only fields, always top-level.
            Encryption: GetOrDefault(query, "encryption", "none"),
            Flow: GetOrEmpty(query, "flow", ""),
            Tag: tag,
            Description: description,
            OriginalUri: trimmed);
    }

    /// <summary>
    /// Splits on '&amp;' and then at each pair's first '='; pairs with no '=' are dropped, and a
    /// repeated key keeps its last value. For example "a=1&amp;b&amp;a=2" gives {a: "2"}. Keys are
    /// matched case-sensitively, and Uri.UnescapeDataString leaves '+' as '+' rather than a space.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ParseQuery(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return EmptyMap;
        }

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in raw.Split('&'))
        {
            var eq = pair.IndexOf('=');
            if (eq >= 0)
            {
                var key = Uri.UnescapeDataString(pair[..eq]);
                var value = Uri.UnescapeDataString(pair[(eq + 1)..]);
                result[key] = value;
            }
        }

        return result;
    }

    /// <summary>
    /// A key that is present but empty returns its empty value here, whereas GetOrDefault replaces
    /// an empty value with the default.
    /// </summary>
    private static string GetOrEmpty(IReadOnlyDictionary<string, string> q, string key, string defaultIfMissing = "")
        => q.TryGetValue(key, out var value) ? value : defaultIfMissing;

    private static string GetOrDefault(IReadOnlyDictionary<string, string> q, string key, string defaultIfEmpty)
        => q.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value) ? value : defaultIfEmpty;

    /// <summary>
    /// Decode a standard or URL-safe base64 value (padding optional) as UTF-8; null when the
    /// value is empty or not valid base64.
    /// </summary>
    private static string? DecodeBase64Utf8(string input)
    {
        var trimmed = input.Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        // URL-safe characters are mapped back to the standard alphabet, and padding is added until
        // the length is a multiple of 4. A length of 6 gets (4-2)%4 = 2 '=' and a length of 8 gets
        // 0; a length of 5 gets 3, which FromBase64String rejects.
        var normalized = trimmed.Replace('-', '+').Replace('_', '/');
        var padded = normalized + new string('=', (4 - normalized.Length % 4) % 4);
        try
        {
            var bytes = Convert.FromBase64String(padded);
            // Bytes that are not valid UTF-8 become replacement characters instead of throwing.
            return Encoding.UTF8.GetString(bytes);
        }
        catch (FormatException)
        {
            // Only FormatException is caught, so invalid base64 yields null and the description is
            // simply omitted.
            return null;
        }
    }
}
