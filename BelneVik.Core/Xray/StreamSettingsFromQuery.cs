namespace BelneVik.Core.Xray;

/// <summary>
/// Shared share-URL query parsing for xray-family protocols that build the same
/// <see cref="StreamSettings"/> object. Covers the reality/tls/xhttp/ws/grpc/kcp/httpupgrade
/// query handling, including the ws-header decoding rule (xhttp's <c>host</c> cannot fall
/// through to a <c>headers=host:</c> entry the way ws's can).
/// </summary>
internal static class StreamSettingsFromQuery
{
    /// <summary>
    /// Build <see cref="StreamSettings"/> parts for the parsed <c>type</c>/<c>security</c> pair.
    /// <paramref name="sniFallback"/> is used when the URI carries no explicit <c>sni=</c>.
    /// <paramref name="protocolLabel"/> labels the protocol in error messages (e.g.
    /// <c>trojan+reality requires publicKey (pbk)</c>).
    /// </summary>
    public static (RealitySettings? reality, TlsSettings? tls, XhttpSettings? xhttp,
        WsSettings? ws, GrpcSettings? grpc, KcpSettings? kcp, WsSettings? httpUpgrade)
        Build(
            IReadOnlyDictionary<string, string> query,
            Transport transport,
            Security security,
            string sniFallback,
            string protocolLabel)
    {
        RealitySettings? reality = null;
        // Security is a single value, so at most one of reality and tls is set; any other security
        // leaves both null.
        if (security == Security.Reality)
        {
            var pbk = ShareUrlQuery.Get(query, "pbk");
            // Reality without pbk rejects the whole link instead of building settings with an
            // empty key.
            if (string.IsNullOrEmpty(pbk))
            {
                throw new ShareUrlParseException(protocolLabel + "+reality requires publicKey (pbk)");
            }

            reality = new RealitySettings(
                ServerName: ShareUrlQuery.GetOrNull(query, "sni") ?? sniFallback,
                Fingerprint: ShareUrlQuery.Get(query, "fp"),
                PublicKey: pbk,
                ShortId: ShareUrlQuery.Get(query, "sid"),
                SpiderX: ShareUrlQuery.Get(query, "spx"));
        }

        TlsSettings? tls = null;
        if (security == Security.Tls)
        {
            var sni = ShareUrlQuery.GetOrNull(query, "sni") ?? sniFallback;
            var fp = ShareUrlQuery.GetOrNull(query, "fp");
            var alpn = ShareUrlQuery.Get(query, "alpn")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Only the exact string "1" enables allowInsecure; "true" or "yes" leave it off.
            var allowInsecure = ShareUrlQuery.Get(query, "allowInsecure") == "1";
            // When both spellings are present, the long key wins.
            var echConfigList = ShareUrlQuery.GetOrNull(query, "echConfigList")
                ?? ShareUrlQuery.GetOrNull(query, "ech");
            // Pins are accepted as `pinnedPeerCertSha256` or the short `pcs`.
            var pinnedPeerCertSha256 = CertPin.ParseList(
                ShareUrlQuery.GetOrNull(query, "pinnedPeerCertSha256")
                ?? ShareUrlQuery.GetOrNull(query, "pcs"));
            // `vcn` is the short alias for `verifyPeerCertByName`.
            var verifyPeerCertByName = ShareUrlQuery.GetOrNull(query, "verifyPeerCertByName")
                ?? ShareUrlQuery.GetOrNull(query, "vcn");
            tls = new TlsSettings(
                ServerName: sni,
                Fingerprint: fp,
                Alpn: alpn,
                AllowInsecure: allowInsecure,
                EchConfigList: echConfigList,
                PinnedCertSha256: pinnedPeerCertSha256,
                VerifyPeerCertByName: verifyPeerCertByName?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        XhttpSettings? xhttp = null;
        WsSettings? ws = null;
        GrpcSettings? grpc = null;
        KcpSettings? kcp = null;
        WsSettings? httpUpgrade = null;
        // Only the slot for the parsed transport is filled. Tcp, http, h2 and quic have no case,
        // so all five stay null. The "mode" key means different things to xhttp and grpc and is
        // read only for the transport in use. Switch sections share one scope, so locals need
        // names that are unique across cases.
        switch (transport)
        {
            case Transport.Xhttp:
                // Path defaults to "/" and mode to "auto". Host has no fallback to a headers
                // entry.
                xhttp = new XhttpSettings(
                    Host: ShareUrlQuery.GetOrNull(query, "host"),
                    Path: ShareUrlQuery.GetOrNull(query, "path") ?? "/",
                    Mode: ShareUrlQuery.GetOrNull(query, "mode") ?? "auto",
                    ExtraJson: ShareUrlQuery.GetOrNull(query, "extra"));
                break;
            case Transport.Ws:
                // An explicit host= overrides any host carried in the decoded headers.
                var decoded = HeaderMapCodec.Decode(ShareUrlQuery.GetOrNull(query, "headers"));
                ws = new WsSettings(
                    Host: ShareUrlQuery.GetOrNull(query, "host") ?? decoded.Host,
                    Path: ShareUrlQuery.GetOrNull(query, "path") ?? "/",
                    Headers: decoded.Headers,
                    HeartbeatPeriodSeconds: ParseInt(ShareUrlQuery.GetOrNull(query, "heartbeatPeriod")));
                break;
            case Transport.HttpUpgrade:
                // httpupgrade uses the same host/path query keys as ws, without headers or
                // heartbeatPeriod; stored as a WsSettings with Headers null / HeartbeatPeriodSeconds 0.
                httpUpgrade = new WsSettings(
                    Host: ShareUrlQuery.GetOrNull(query, "host"),
                    Path: ShareUrlQuery.GetOrNull(query, "path") ?? "/",
                    Headers: null,
                    HeartbeatPeriodSeconds: 0);
                break;
            case Transport.Kcp:
                // kcp= is carried verbatim as Json next to seed and headerType; nothing
                // here merges them.
                kcp = new KcpSettings(
                    Seed: ShareUrlQuery.GetOrNull(query, "seed"),
                    HeaderType: ShareUrlQuery.GetOrNull(query, "headerType"),
                    Json: ShareUrlQuery.GetOrNull(query, "kcp"));
                break;
            case Transport.Grpc:
                // mode must be exactly "multi", case-sensitive; "Multi" or absent gives MultiMode
                // false.
                var serviceName = ShareUrlQuery.Get(query, "serviceName");
                var multiMode = ShareUrlQuery.Get(query, "mode") == "multi";
                var authority = ShareUrlQuery.GetOrNull(query, "authority");
                // Missing or bad numbers become 0 through ParseInt: "abc" and "99999999999"
                // (overflows int) both give 0, and negatives pass through unchanged.
                var initialWindowsSize = ParseInt(ShareUrlQuery.GetOrNull(query, "initial_windows_size"));
                var userAgent = ShareUrlQuery.GetOrNull(query, "user_agent");
                var idleTimeout = ParseInt(ShareUrlQuery.GetOrNull(query, "idle_timeout"));
                var healthCheckTimeout = ParseInt(ShareUrlQuery.GetOrNull(query, "health_check_timeout"));
                var permitWithoutStreamRaw = ShareUrlQuery.Get(query, "permit_without_stream");
                // Only "1" or lowercase "true" count as set.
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
                break;
        }

        return (reality, tls, xhttp, ws, grpc, kcp, httpUpgrade);
    }

    /// <summary>
    /// The raw <c>sockopt</c> and <c>dialer</c> values carried on the URI, as parallel optional
    /// strings -- when both are empty/whitespace nothing is set (null).
    /// </summary>
    internal static SockoptSettings? BuildSockopt(string? sockoptJson, string? dialerJson)
    {
        // If either value is non-blank, both are kept as given, so the other may still be empty or
        // whitespace rather than null.
        if (string.IsNullOrWhiteSpace(sockoptJson) && string.IsNullOrWhiteSpace(dialerJson))
        {
            return null;
        }

        return new SockoptSettings(sockoptJson, dialerJson);
    }

    /// <summary>
    /// Leniently parse an integer query value -- share URIs are sometimes hand-edited, so a
    /// malformed number falls back to 0 rather than rejecting the whole profile over one bad field.
    /// </summary>
    internal static int ParseInt(string? raw)
        => int.TryParse(raw, out var value) ? value : 0;
}
