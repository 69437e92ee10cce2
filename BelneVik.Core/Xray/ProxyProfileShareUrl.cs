using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BelneVik.Core.Xray;

// Share-URL reconstructor for the xray-shaped protocols (vless / vmess /
// trojan / shadowsocks / hysteria2). Rebuilds the share URL from the
// structured profile fields rather than relying on `OriginalUri`, which
// may be <c>null</c>.

public static class ProxyProfileShareUrl
{
    /// <summary>
    /// Every profile kind needs its own arm here; any other kind throws rather than yielding a
    /// partial URL.
    /// </summary>
    public static string ToShareUrl(this IProxyProfile profile) => profile switch
    {
        VlessProfile v => BuildVless(v),
        VmessProfile v => BuildVmess(v),
        TrojanProfile v => BuildTrojan(v),
        ShadowsocksProfile v => BuildShadowsocks(v),
        Hysteria2Profile v => BuildHysteria2(v),
        _ => throw new ArgumentOutOfRangeException(nameof(profile), profile.GetType().Name, "unknown profile type")
    };

    private static string BuildVless(VlessProfile p)
    {
        var query = new List<(string, string)>();

        // Encryption is only meaningful on the vless side.
        if (!string.IsNullOrEmpty(p.Encryption))
        {
            query.Add(("encryption", p.Encryption));
        }

        if (!string.IsNullOrEmpty(p.Flow))
        {
            query.Add(("flow", p.Flow));
        }

        PutStreamSettings(query, p.StreamSettings);

        var sb = new StringBuilder("vless://");
        // Only the UUID is escaped; the port goes in as stored, an IPv6 address in brackets.
        sb.Append(Enc(p.Uuid)).Append('@').Append(HostPart(p.Address)).Append(':').Append(p.Port);
        sb.Append(RenderQuery(query));
        AppendFragment(sb, p.Tag);
        return sb.ToString();
    }

    // `scy` is emitted whenever a cipher is set, so "auto" round-trips as a
    // literal scy=auto rather than being dropped.
    private static string BuildVmess(VmessProfile p)
    {
        var query = new List<(string, string)>();
        // A null or empty cipher leaves scy out entirely.
        if (!string.IsNullOrEmpty(p.Cipher))
        {
            query.Add(("scy", p.Cipher));
        }

        // An AlterId of 0 leaves aid out, so only non-zero values appear in the URL.
        if (p.AlterId != 0)
        {
            query.Add(("aid", p.AlterId.ToString()));
        }

        PutStreamSettings(query, p.StreamSettings);

        var sb = new StringBuilder("vmess://");
        sb.Append(Enc(p.Uuid)).Append('@').Append(HostPart(p.Address)).Append(':').Append(p.Port);
        sb.Append(RenderQuery(query));
        AppendFragment(sb, p.Tag);
        return sb.ToString();
    }

    private static string BuildTrojan(TrojanProfile p)
    {
        // Trojan has no extra shape — everything is transport + security.
        var query = new List<(string, string)>();
        PutStreamSettings(query, p.StreamSettings);

        var sb = new StringBuilder("trojan://");
        sb.Append(Enc(p.Password)).Append('@').Append(HostPart(p.Address)).Append(':').Append(p.Port);
        sb.Append(RenderQuery(query));
        AppendFragment(sb, p.Tag);
        return sb.ToString();
    }

    private static string BuildShadowsocks(ShadowsocksProfile p)
    {
        // Userinfo is URL-safe base64 of "method:password" with the '=' padding cut off and no
        // percent-escaping, so a '/' or '+' never splits the URI. For example, "m:pa" encodes to
        // "bTpwYQ==" and is written as "bTpwYQ".
        var userInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes(p.Method + ":" + p.Password))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

        var sb = new StringBuilder("ss://");
        sb.Append(userInfo).Append('@').Append(HostPart(p.Address)).Append(':').Append(p.Port);

        if (!string.IsNullOrEmpty(p.Plugin))
        {
            // Plugin and options are joined with ';' and escaped as one value, so the ';' goes out
            // as %3B.
            var pluginSpec = string.IsNullOrEmpty(p.PluginOpts)
                ? p.Plugin
                : p.Plugin + ";" + p.PluginOpts;
            // SIP002 plugin spec rides the query string after a plain "/?".
            sb.Append("/?plugin=").Append(Enc(pluginSpec));
        }

        AppendFragment(sb, p.Tag);
        return sb.ToString();
    }

    private static string BuildHysteria2(Hysteria2Profile p)
    {
        var query = new List<(string, string)>();

        if (!string.IsNullOrEmpty(p.Sni))
        {
            query.Add(("sni", p.Sni));
        }

        // A list of exactly ["h3"] is treated like null or empty, because EffectiveAlpn yields the
        // same default. ["h3","h2"] is still emitted.
        if (p.Alpn is { Count: > 0 } alpn)
        {
            // Skip the default `h3`-only ALPN list when round-tripping.
            if (alpn.Count != 1 || alpn[0] != "h3")
            {
                query.Add(("alpn", string.Join(",", alpn)));
            }
        }

        if (!string.IsNullOrEmpty(p.Fingerprint))
        {
            query.Add(("fp", p.Fingerprint));
        }

        // Hysteria2 writes this flag as insecure=1, while TLS stream settings write
        // allowInsecure=1.
        if (p.AllowInsecure)
        {
            query.Add(("insecure", "1"));
        }

        // Obfs is rendered as two distinct params:
        //   obfs           = "salamander"
        //   obfs-password  = "<password>"
        if (!string.IsNullOrEmpty(p.ObfsPassword))
        {
            // The obfs type is fixed, so only the password decides whether both params appear.
            query.Add(("obfs", "salamander"));
            query.Add(("obfs-password", p.ObfsPassword!));
        }

        if (!string.IsNullOrEmpty(p.Up))
        {
            query.Add(("up", p.Up));
        }

        if (!string.IsNullOrEmpty(p.Down))
        {
            query.Add(("down", p.Down));
        }

        if (!string.IsNullOrEmpty(p.HopPorts))
        {
            query.Add(("ports", p.HopPorts));
        }

        // Unlike the zero checks on other numeric fields, a set interval of 0 is still emitted as
        // hop-interval=0.
        if (p.HopIntervalSeconds is { } hop)
        {
            query.Add(("hop-interval", hop.ToString()));
        }

        var sb = new StringBuilder("hysteria2://");
        sb.Append(Enc(p.Auth)).Append('@').Append(HostPart(p.Address)).Append(':').Append(p.Port);
        // The slash is written even when the query is empty, giving "...:443/" and then any
        // fragment.
        sb.Append('/');  // Hysteria2 URIs conventionally include the slash before ?.
        sb.Append(RenderQuery(query));
        AppendFragment(sb, p.Tag);
        return sb.ToString();
    }

    // Stream-settings query-param writer, shared by vless, vmess and trojan.
    private static void PutStreamSettings(List<(string, string)> q, StreamSettings s)
    {
        // Every xray-shaped share URL carries the type= and security= params.
        q.Add(("type", TransportParser.ToRaw(s.Network)));
        // type and security are always added, even when security is "none", so every vless, vmess
        // and trojan URL has at least these two params. They come first because params render in
        // the order they are added.
        q.Add(("security", SecurityParser.ToRaw(s.Security)));

        // Reality params are added before TLS params.
        if (s.Reality is { } r)
        {
            if (!string.IsNullOrEmpty(r.ServerName))
            {
                q.Add(("sni", r.ServerName));
            }

            if (!string.IsNullOrEmpty(r.Fingerprint))
            {
                q.Add(("fp", r.Fingerprint));
            }

            if (!string.IsNullOrEmpty(r.PublicKey))
            {
                q.Add(("pbk", r.PublicKey));
            }

            if (!string.IsNullOrEmpty(r.ShortId))
            {
                q.Add(("sid", r.ShortId));
            }

            if (!string.IsNullOrEmpty(r.SpiderX))
            {
                q.Add(("spx", r.SpiderX));
            }
        }

        if (s.Tls is { } t)
        {
            if (!string.IsNullOrEmpty(t.ServerName))
            {
                q.Add(("sni", t.ServerName));
            }

            if (!string.IsNullOrEmpty(t.Fingerprint))
            {
                q.Add(("fp", t.Fingerprint));
            }

            if (t.Alpn is { Count: > 0 })
            {
                q.Add(("alpn", string.Join(",", t.Alpn)));
            }

            if (t.AllowInsecure)
            {
                // TLS writes this flag as allowInsecure=1, unlike Hysteria2's insecure=1.
                q.Add(("allowInsecure", "1"));
            }

            // ECH config list rides as its own param; RenderQuery escapes
            // the base64 value.
            if (!string.IsNullOrEmpty(t.EchConfigList))
            {
                q.Add(("echConfigList", t.EchConfigList));
            }

            // Certificate pin lists, comma-joined like `alpn` above.
            if (t.PinnedCertSha256 is { Count: > 0 } pinned)
            {
                q.Add(("pinnedPeerCertSha256", string.Join(",", pinned)));
            }
            if (t.VerifyPeerCertByName is { Count: > 0 } names)
            {
                q.Add(("verifyPeerCertByName", string.Join(",", names)));
            }
        }

        // Socket options: `sockopt` carries the socket-options JSON, the
        // dialer outbound JSON gets its own `dialer` param.
        if (s.Sockopt is { } sc)
        {
            // A whitespace-only JSON string counts as absent here, unlike the plain empty checks
            // used for most other fields.
            if (!string.IsNullOrWhiteSpace(sc.Json))
            {
                q.Add(("sockopt", sc.Json));
            }

            if (!string.IsNullOrWhiteSpace(sc.DialerOutboundJson))
            {
                q.Add(("dialer", sc.DialerOutboundJson!));
            }
        }

        // Only the block matching Network is written, and settings for other transports are
        // ignored. Transports without a case add nothing further.
        switch (s.Network)
        {
            case Transport.Xhttp:
                if (s.Xhttp is { } x)
                {
                    if (!string.IsNullOrEmpty(x.Host))
                    {
                        q.Add(("host", x.Host));
                    }

                    // path and mode are always added, so an empty value still renders as "path="
                    // with nothing after it.
                    q.Add(("path", x.Path));
                    q.Add(("mode", x.Mode));

                    // emit `extra` only when there is an opaque JSON blob.
                    if (!string.IsNullOrWhiteSpace(x.ExtraJson))
                    {
                        q.Add(("extra", x.ExtraJson!));
                    }
                }
                break;

            case Transport.Ws:
                if (s.Ws is { } w)
                {
                    if (!string.IsNullOrEmpty(w.Host))
                    {
                        q.Add(("host", w.Host));
                    }

                    q.Add(("path", w.Path));
                    var encodedHeaders = HeaderMapCodec.Encode(w.Headers);
                    // The headers param appears only when the codec returns non-null.
                    if (encodedHeaders is not null)
                    {
                        q.Add(("headers", encodedHeaders));
                    }

                    // A zero or negative period is left out.
                    if (w.HeartbeatPeriodSeconds > 0)
                    {
                        q.Add(("heartbeatPeriod", w.HeartbeatPeriodSeconds.ToString()));
                    }
                }
                break;

            case Transport.HttpUpgrade:
                if (s.HttpUpgrade is { } hu)
                {
                    if (!string.IsNullOrEmpty(hu.Host))
                    {
                        q.Add(("host", hu.Host));
                    }

                    q.Add(("path", hu.Path));
                }
                break;

            case Transport.Grpc:
                if (s.Grpc is { } g)
                {
                    // gRPC uses `serviceName` for the routing path and
                    // `mode=multi` to enable multi-stream mode; the `mode`
                    // key is omitted otherwise.
                    q.Add(("serviceName", g.ServiceName));
                    if (g.MultiMode)
                    {
                        q.Add(("mode", "multi"));
                    }

                    if (!string.IsNullOrEmpty(g.Authority))
                    {
                        q.Add(("authority", g.Authority));
                    }

                    if (!string.IsNullOrEmpty(g.UserAgent))
                    {
                        // Share-URL spelling uses underscore, not camel case.
                        q.Add(("user_agent", g.UserAgent));
                    }

                    // These numeric gRPC settings are emitted only when above zero, so 0 and
                    // negative values leave their keys out.
                    if (g.InitialWindowsSize > 0)
                    {
                        // This key is spelled initial_windows_size, with "windows".
                        q.Add(("initial_windows_size", g.InitialWindowsSize.ToString()));
                    }

                    if (g.IdleTimeoutSeconds > 0)
                    {
                        q.Add(("idle_timeout", g.IdleTimeoutSeconds.ToString()));
                    }

                    if (g.HealthCheckTimeoutSeconds > 0)
                    {
                        q.Add(("health_check_timeout", g.HealthCheckTimeoutSeconds.ToString()));
                    }

                    if (g.PermitWithoutStream)
                    {
                        // The flag is written as "1"; false leaves the key out.
                        q.Add(("permit_without_stream", "1"));
                    }
                }
                break;

            case Transport.Kcp:
                if (s.Kcp is { } kc)
                {
                    if (!string.IsNullOrEmpty(kc.Seed))
                    {
                        q.Add(("seed", kc.Seed));
                    }

                    // `headerType` is a separate param so a profile with both
                    // a seed and header obfuscation round-trips.
                    if (!string.IsNullOrEmpty(kc.HeaderType))
                    {
                        q.Add(("headerType", kc.HeaderType));
                    }

                    // `kcp` carries the full opaque JSON blob.
                    if (!string.IsNullOrWhiteSpace(kc.Json))
                    {
                        q.Add(("kcp", kc.Json));
                    }
                }
                break;
        }
    }

    private static string RenderQuery(IReadOnlyList<(string Key, string Value)> q)
    {
        // With no params there is no '?' at all.
        if (q.Count == 0)
        {
            return "";
        }

        // Keys are fixed literals and are not escaped; only values are. For example, [("sni","a
        // b")] renders as "?sni=a%20b".
        return "?" + string.Join("&", q.Select(kv => kv.Key + "=" + Enc(kv.Value)));
    }

    /// <summary>An IPv6 address is bracketed in the link; the profile holds it bare.</summary>
    private static string HostPart(string address) => address.Contains(':') ? $"[{address}]" : address;

    private static void AppendFragment(StringBuilder sb, string? tag)
    {
        if (!string.IsNullOrEmpty(tag))
        {
            sb.Append('#').Append(Enc(tag));
        }
    }

    /// <summary>
    /// Every character outside the RFC 3986 unreserved set is percent-encoded, so "a b/c" becomes
    /// "a%20b%2Fc". A null argument throws.
    /// </summary>
    private static string Enc(string s) => Uri.EscapeDataString(s);
}

/// <summary>
/// Parse lowercases with the invariant culture, so "TLS" and "tls" both map to Tls. Both "" and
/// "none" map to None.
/// </summary>
public static class SecurityParser
{
    // Wire-tag → typed value. Unknown tags raise an exception.
    public static Security Parse(string raw) => raw.ToLowerInvariant() switch
    {
        "" or "none" => Security.None,
        "tls" => Security.Tls,
        "reality" => Security.Reality,
        "xtls" => Security.Xtls,
        _ => throw new ShareUrlParseException($"unsupported security: {raw}")
    };

    /// <summary>
    /// None renders as "none", never "", so Parse(ToRaw(x)) returns x for all four values.
    /// </summary>
    public static string ToRaw(this Security s) => s switch
    {
        Security.None => "none",
        Security.Tls => "tls",
        Security.Reality => "reality",
        Security.Xtls => "xtls",
        _ => throw new ArgumentOutOfRangeException(nameof(s), s, null)
    };
}
