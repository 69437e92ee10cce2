/*
 * Turns Xray-style JSON subscription text, either one config object or an array of them, into
 * proxy profiles. ParseWithTemplates parses the whole document and handles each envelope on its
 * own. For each envelope, ParseEnvelope picks one outbound, and ParseOutbound passes it to a
 * protocol-specific builder. The result is stamped with its share URL, and the raw envelope JSON
 * is stored under that URL. Problems are reported through the optional onSkip callback, and a
 * failing envelope drops only itself. Small typed getters return null or false for missing or
 * mistyped properties, so builders fall back to defaults.
 */
using System.Text.Json;
using BelneVik.Core.Xray;

namespace BelneVik.Core.Subscription;

public static class XrayJsonSubscriptionParser
{
    public static bool LooksLikeJson(string text)
    {
        foreach (var ch in text)
        {
            if (char.IsWhiteSpace(ch)) continue;
            return ch is '[' or '{';
        }
        return false;
    }

    /// <summary>
    /// Parse any text we can deduce as a JSON config envelope into proxy profiles.
    /// Unsupported protocols are reported through <paramref name="onSkip"/>.
    /// </summary>
    public static IReadOnlyList<IProxyProfile> Parse(string text, Action<string>? onSkip = null) =>
        ParseWithTemplates(text, onSkip).Profiles;

    /// <summary>
    /// Same parsing as <see cref="Parse"/>, plus the raw original envelope
    /// JSON of every imported profile, keyed by its <c>OriginalUri</c>
    /// (share URL).
    /// </summary>
    public static ParsedEnvelopes ParseWithTemplates(string text, Action<string>? onSkip = null)
    {
        var trimmed = text.Trim();
        // Blank input returns the shared empty result without calling onSkip.
        if (trimmed.Length == 0) return ParsedEnvelopes.Empty;

        JsonDocument doc;
        // Malformed JSON is reported once and yields an empty result rather than an exception.
        try { doc = JsonDocument.Parse(trimmed); }
        catch (JsonException ex) { onSkip?.Invoke($"JSON parse failed: {ex.Message}"); return ParsedEnvelopes.Empty; }

        // Elements become invalid once the document is disposed, so anything kept past this block
        // is copied out as text through GetRawText inside it.
        using (doc)
        {
            var root = doc.RootElement;
            // A root object is one envelope and a root array is a list of envelopes. Any other
            // root kind gives an empty list and an empty result, with no skip message.
            var envelopes = root.ValueKind == JsonValueKind.Object ? new List<JsonElement> { root }
                : root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToList()
                : new List<JsonElement>();

            var list = new List<IProxyProfile>();
            var templates = new Dictionary<string, string>(StringComparer.Ordinal);
            // The index i is kept so failure messages can name which envelope failed.
            for (var i = 0; i < envelopes.Count; i++)
            {
                // Each envelope gets its own try, so an exception from one builder is reported
                // with its index and the loop moves on to the next envelope.
                try
                {
                    var profile = ParseEnvelope(envelopes[i], onSkip);
                    // A null result means the envelope has no usable outbound, or its protocol or
                    // fields were rejected; any message was already sent.
                    if (profile == null) continue;
                    list.Add(profile);
                    // TryAdd keeps the first template for a share URL. If two envelopes produce
                    // the same URL, both profiles are listed but only the earlier envelope's JSON
                    // is stored.
                    if (profile.OriginalUri is { } uri)
                        templates.TryAdd(uri, envelopes[i].GetRawText());
                }
                catch (Exception ex) { onSkip?.Invoke($"envelope {i}: {ex.Message}"); }
            }
            return new ParsedEnvelopes(list, templates);
        }
    }

    /// <param name="Profiles">Parsed profiles, in input order.</param>
    /// <param name="Templates">Original envelope JSON keyed by <c>OriginalUri</c> (share URL).</param>
    public sealed record ParsedEnvelopes(
        IReadOnlyList<IProxyProfile> Profiles,
        IReadOnlyDictionary<string, string> Templates)
    {
        /// <summary>
        /// A shared, empty instance returned for blank, unparsable or failing input.
        /// </summary>
        public static readonly ParsedEnvelopes Empty =
            new(Array.Empty<IProxyProfile>(), new Dictionary<string, string>());
    }

    /// <summary>Utility protocols never denote a server — skip when picking a representative collapse.</summary>
    private static readonly HashSet<string> UtilityProtocols = new(StringComparer.OrdinalIgnoreCase)
    {
        "freedom", "blackhole", "dns",
    };

    /// <summary>
    /// Picks one outbound to stand for the envelope. Utility protocols are skipped, an outbound
    /// tagged "proxy" wins at once, and otherwise the first remaining one is used. For [freedom,
    /// vless "a", trojan "proxy"] the trojan outbound is chosen. With no outbounds array the result
    /// is null, silently.
    /// </summary>
    private static IProxyProfile? ParseEnvelope(JsonElement env, Action<string>? onSkip)
    {
        if (!TryGetArray(env, "outbounds", out var outbounds)) return null;

        JsonElement? outbound = null;
        foreach (var obj in outbounds.EnumerateArray())
        {
            // A missing protocol becomes "", which is not a utility protocol. Such an outbound can
            // be picked here and later reported as protocol ''.
            var protocol = GetString(obj, "protocol") ?? "";
            if (UtilityProtocols.Contains(protocol)) continue;
            if (GetString(obj, "tag") == "proxy") { outbound = obj; break; }
            // First real outbound (in document order) is the collapse representative.
            outbound ??= obj;
        }
        if (outbound == null) return null;
        var remarks = GetString(env, "remarks");

        // The whole outbounds array goes along as siblings, so sockopt.dialerProxy can later be
        // resolved by tag.
        return ParseOutbound(outbound.Value, outbounds, remarks, onSkip);
    }

    private static IProxyProfile? ParseOutbound(JsonElement outbound, JsonElement siblings,
        string? remarks, Action<string>? onSkip)
    {
        // Lower-casing makes the switch match "VLESS" too. The display name is the envelope
        // remarks when non-empty, otherwise the outbound tag.
        var protocol = (GetString(outbound, "protocol") ?? "").ToLowerInvariant();
        var name = !string.IsNullOrEmpty(remarks) ? remarks : GetString(outbound, "tag");

        IProxyProfile? profile = protocol switch
        {
            "vless" => ParseVless(outbound, siblings, name),
            "vmess" => ParseVmess(outbound, siblings, name),
            "trojan" => ParseTrojan(outbound, siblings, name),
            "shadowsocks" => ParseShadowsocks(outbound, name),
            "hysteria" => ParseHysteria2(outbound, name),
            _ => null,
        };
        // Unsupported protocols and builders that rejected missing fields both end here with the
        // same message.
        if (profile == null)
        {
            onSkip?.Invoke($"protocol '{protocol}' — envelope skipped (server '{name}')");
            return null;
        }
        // The share URL is built from the finished profile and then attached. That same string is
        // the key for the envelope template.
        return WithOriginalUri(profile, ProxyProfileShareUrl.ToShareUrl(profile));
    }

    /// <summary>
    /// Requires a vnext entry with address, positive port and a user object. A missing id becomes
    /// "", encryption defaults to "none" and flow to "".
    /// </summary>
    private static VlessProfile? ParseVless(JsonElement o, JsonElement siblings, string? tag)
    {
        var vnext = VnextUser(o);
        if (vnext is not { } v) return null;
        var stream = ParseStream(TryGetObject(o, "streamSettings", out var so) ? so : null, siblings);
        return new VlessProfile(
            GetString(v.User, "id") ?? "", v.Host, v.Port, stream,
            Encryption: GetString(v.User, "encryption") is { Length: > 0 } e ? e : "none",
            Flow: GetString(v.User, "flow") ?? "",
            Tag: tag);
    }

    /// <summary>
    /// Same vnext requirements as VLESS. alterId defaults to 0 and the security field, stored as
    /// Cipher, defaults to "auto".
    /// </summary>
    private static VmessProfile? ParseVmess(JsonElement o, JsonElement siblings, string? tag)
    {
        var vnext = VnextUser(o);
        if (vnext is not { } v) return null;
        var stream = ParseStream(TryGetObject(o, "streamSettings", out var so) ? so : null, siblings);
        return new VmessProfile(
            GetString(v.User, "id") ?? "", v.Host, v.Port, stream,
            AlterId: GetInt(v.User, "alterId") ?? 0,
            Cipher: GetString(v.User, "security") is { Length: > 0 } sec ? sec : "auto",
            Tag: tag);
    }

    /// <summary>
    /// Only the first servers entry is used. A missing password becomes "".
    /// </summary>
    private static TrojanProfile? ParseTrojan(JsonElement o, JsonElement siblings, string? tag)
    {
        var srv = ServersEntry(o);
        if (srv is not { } s) return null;
        var stream = ParseStream(TryGetObject(o, "streamSettings", out var so) ? so : null, siblings);
        return new TrojanProfile(GetString(s.Entry, "password") ?? "", s.Host, s.Port, stream, tag);
    }

    private static ShadowsocksProfile? ParseShadowsocks(JsonElement o, string? tag)
    {
        var srv = ServersEntry(o);
        if (srv is not { } s) return null;

        // A plugin given under streamSettings.sockopt takes precedence over one on the server
        // entry. An empty string there is not null, so it blocks the fallback and is then turned
        // into null below.
        string? plugin = null, pluginOpts = null;
        if (TryGetObject(o, "streamSettings", out var ss) &&
            TryGetObject(ss, "sockopt", out var so))
        {
            plugin = GetString(so, "plugin");
            pluginOpts = GetString(so, "pluginOpts");
        }
        plugin ??= GetString(s.Entry, "plugin");
        pluginOpts ??= GetString(s.Entry, "pluginOpts");

        return new ShadowsocksProfile(
            GetString(s.Entry, "method") ?? "", GetString(s.Entry, "password") ?? "",
            s.Host, s.Port,
            string.IsNullOrEmpty(plugin) ? null : plugin,
            string.IsNullOrEmpty(pluginOpts) ? null : pluginOpts, tag);
    }

    /// <summary>
    /// Requires settings.address, a positive settings.port and
    /// streamSettings.hysteriaSettings.auth. If any is missing the builder returns null and the
    /// envelope is skipped.
    /// </summary>
    private static Hysteria2Profile? ParseHysteria2(JsonElement o, string? tag)
    {
        if (!TryGetObject(o, "settings", out var settings)) return null;
        var address = GetString(settings, "address");
        var port = GetInt(settings, "port");
        if (string.IsNullOrEmpty(address) || port is not > 0) return null;
        if (!TryGetObject(o, "streamSettings", out var ss)) return null;
        if (!TryGetObject(ss, "hysteriaSettings", out var hyst)) return null;
        var auth = GetString(hyst, "auth");
        if (string.IsNullOrEmpty(auth)) return null;

        string? serverName = null, fingerprint = null, udpHopPorts = null, salamanderPassword = null;
        bool allowInsecure = false;
        List<string>? alpn = null;
        if (TryGetObject(ss, "tlsSettings", out var tls))
        {
            serverName = GetString(tls, "serverName") is { Length: > 0 } sn ? sn : null;
            fingerprint = GetString(tls, "fingerprint") is { Length: > 0 } fp ? fp : null;
            allowInsecure = GetBool(tls, "allowInsecure");
            // Only non-empty string entries are kept. An alpn list that ends up empty is passed on
            // as null in the constructor call.
            if (TryGetArray(tls, "alpn", out var a) && a.EnumerateArray() is { } alpnArr)
            {
                alpn = new List<string>();
                foreach (var e in alpnArr)
                    if (e.ValueKind == JsonValueKind.String
                        && e.GetString() is { Length: > 0 } s) alpn.Add(s);
            }
        }

        string? maxRate = null, minRate = null;
        int? hopInterval = null;
        JsonElement? finalMask;
        // Both key spellings are accepted, and the camelCase one is checked first.
        if (TryGetObject(ss, "finalMask", out var camelCaseMask)) finalMask = camelCaseMask;
        else if (TryGetObject(ss, "finalmask", out var lowerCaseMask)) finalMask = lowerCaseMask;
        else finalMask = null;
        if (finalMask is { } mask)
        {
            if (TryGetObject(mask, "quicParams", out var qp))
            {
                // brutalUp becomes the maximum rate and brutalDown the minimum rate. Empty strings
                // become null.
                maxRate = GetString(qp, "brutalUp") is { Length: > 0 } u ? u : null;
                minRate = GetString(qp, "brutalDown") is { Length: > 0 } d ? d : null;
                if (TryGetObject(qp, "udpHop", out var hop))
                {
                    udpHopPorts = GetString(hop, "portList") is { Length: > 0 } pl ? pl : null;
                    if (TryGetObject(hop, "interval", out var iv))
                        hopInterval = GetInt(iv, "from") is { } f && f > 0 ? f : null;
                }
            }
            // The loop stops at the first salamander mask that has a settings object, even if its
            // password is empty and so yields null.
            if (TryGetArray(mask, "udp", out var udpArr))
                foreach (var udpMask in udpArr.EnumerateArray())
                    if (GetString(udpMask, "type") == "salamander" && TryGetObject(udpMask, "settings", out var salamanderSettings))
                    {
                        salamanderPassword = GetString(salamanderSettings, "password") is { Length: > 0 } p ? p : null;
                        break;
                    }
        }

        return new Hysteria2Profile(auth, address, port.Value, serverName,
            alpn?.Count > 0 ? alpn : null, fingerprint, allowInsecure, salamanderPassword,
            maxRate, minRate, udpHopPorts, hopInterval, tag);
    }

    /// <summary>
    /// Without streamSettings the result is plain TCP with no security and no sub-settings.
    /// </summary>
    private static StreamSettings ParseStream(JsonElement? sOrNull, JsonElement siblings)
    {
        if (sOrNull is not { } s)
            return new StreamSettings(Transport.Tcp, Security.None, null, null, null, null, null, null, null, null);

        // Empty or missing network and security values default to "tcp" and "none" before reaching
        // the parsers.
        var transport = TransportParser.Parse(GetString(s, "network") is { Length: > 0 } n ? n : "tcp");
        var security = SecurityParser.Parse(GetString(s, "security") is { Length: > 0 } sec ? sec : "none");

        RealitySettings? reality = null;
        // Reality settings are built whenever the object is present, and each missing field
        // becomes "".
        if (TryGetObject(s, "realitySettings", out var rs))
            reality = new RealitySettings(
                GetString(rs, "serverName") ?? "", GetString(rs, "fingerprint") ?? "",
                GetString(rs, "publicKey") ?? "", GetString(rs, "shortId") ?? "", GetString(rs, "spiderX") ?? "");

        TlsSettings? tls = null;
        if (TryGetObject(s, "tlsSettings", out var ts))
        {
            var alpn = new List<string>();
            if (TryGetArray(ts, "alpn", out var a))
                foreach (var e in a.EnumerateArray())
                    if (e.ValueKind == JsonValueKind.String && e.GetString() is { Length: > 0 } s2) alpn.Add(s2);
            // Pins are parsed with no invalid-entry callback. verifyPeerCertByName is split on
            // commas with entries trimmed and empties dropped: "a.com, ,b.com" gives
            // ["a.com","b.com"], and an absent value stays null.
            tls = new TlsSettings(
                GetString(ts, "serverName") ?? "",
                GetString(ts, "fingerprint") is { Length: > 0 } fp ? fp : null,
                alpn,
                GetBool(ts, "allowInsecure"),
                GetString(ts, "echConfigList") is { Length: > 0 } ech ? ech : null,
                PinnedCertSha256: CertPin.ParseList(GetString(ts, "pinnedPeerCertSha256"), onInvalid: null),
                VerifyPeerCertByName: GetString(ts, "verifyPeerCertByName")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        XhttpSettings? xhttp = null;
        // Path defaults to "/" and mode to "auto". The "extra" object is kept only as raw JSON
        // text.
        if (TryGetObject(s, "xhttpSettings", out var xs))
            xhttp = new XhttpSettings(
                GetString(xs, "host") is { Length: > 0 } h ? h : null,
                GetString(xs, "path") is { Length: > 0 } p ? p : "/",
                GetString(xs, "mode") is { Length: > 0 } m ? m : "auto",
                TryGetObject(xs, "extra", out var x) ? x.GetRawText() : null);

        WsSettings? ws = null;
        if (TryGetObject(s, "wsSettings", out var ws2))
        {
            // When wsSettings has no host, the Host entry decoded from the headers object is used.
            // Without a headers object, hdrs is the default value.
            var hdrs = TryGetObject(ws2, "headers", out var hd) ? HeaderMapCodec.FromElement(hd) : default;
            ws = new WsSettings(
                GetString(ws2, "host") is { Length: > 0 } h2 ? h2 : hdrs.Host,
                GetString(ws2, "path") is { Length: > 0 } p2 ? p2 : "/",
                hdrs.Headers,
                GetInt(ws2, "heartbeatPeriod") ?? 0);
        }

        WsSettings? httpUpgrade = null;
        // HTTP upgrade reuses WsSettings with only host and path set.
        if (TryGetObject(s, "httpupgradeSettings", out var hu))
            httpUpgrade = new WsSettings(
                GetString(hu, "host") is { Length: > 0 } hh ? hh : null,
                GetString(hu, "path") is { Length: > 0 } pp ? pp : "/");

        KcpSettings? kcp = null;
        // The whole kcpSettings object is also kept as raw text next to the extracted seed and
        // header type.
        if (TryGetObject(s, "kcpSettings", out var kc))
            kcp = new KcpSettings(
                GetString(kc, "seed") is { Length: > 0 } sd ? sd : null,
                TryGetObject(kc, "header", out var kh) && GetString(kh, "type") is { Length: > 0 } ht ? ht : null,
                kc.GetRawText());

        GrpcSettings? grpc = null;
        // These keys are read in snake_case, and missing numbers or flags become 0 or false.
        if (TryGetObject(s, "grpcSettings", out var gc))
            grpc = new GrpcSettings(
                GetString(gc, "serviceName") ?? "",
                GetBool(gc, "multiMode"),
                GetString(gc, "authority") is { Length: > 0 } au ? au : null,
                GetInt(gc, "initial_windows_size") ?? 0,
                GetString(gc, "user_agent") is { Length: > 0 } ua ? ua : null,
                GetInt(gc, "idle_timeout") ?? 0,
                GetInt(gc, "health_check_timeout") ?? 0,
                GetBool(gc, "permit_without_stream"));

        SockoptSettings? sockopt = null;
        if (TryGetObject(s, "sockopt", out var so))
        {
            // dialerProxy is looked up among the sibling outbounds by tag, and the match is stored
            // as raw JSON. An unknown tag gives null dialer JSON, while the sockopt text itself is
            // still kept.
            var dialerProxy = GetString(so, "dialerProxy");
            var dialerJson = (!string.IsNullOrEmpty(dialerProxy)
                              && FindOutbound(siblings, dialerProxy) is { } target)
                ? target.GetRawText() : null;
            sockopt = new SockoptSettings(so.GetRawText(), dialerJson);
        }

        return new StreamSettings(transport, security, reality, tls,
            xhttp, ws, grpc, kcp, httpUpgrade, sockopt);
    }

    /// <summary>
    /// Returns the first outbound whose tag matches exactly, or null when siblings is not an array.
    /// </summary>
    private static JsonElement? FindOutbound(JsonElement outbounds, string tag)
    {
        if (outbounds.ValueKind != JsonValueKind.Array) return null;
        foreach (var ob in outbounds.EnumerateArray())
            if (GetString(ob, "tag") == tag) return ob;
        return null;
    }

    /// <summary>
    /// Reads only the first vnext server and its first user. The address must be non-empty and the
    /// port positive; a numeric string such as "443" also counts.
    /// </summary>
    private static (string Host, int Port, JsonElement User)? VnextUser(JsonElement o)
    {
        if (!TryGetObject(o, "settings", out var settings) ||
            !TryGetArray(settings, "vnext", out var vnext))
            return null;
        // On an empty array FirstOrDefault yields a default element whose kind is not Object, so
        // the check below returns null.
        var s = vnext.EnumerateArray().FirstOrDefault();
        if (s.ValueKind != JsonValueKind.Object) return null;
        var host = GetString(s, "address");
        var port = GetInt(s, "port");
        if (string.IsNullOrEmpty(host) || port is not > 0) return null;
        if (!TryGetArray(s, "users", out var users)) return null;
        var u = users.EnumerateArray().FirstOrDefault();
        return u.ValueKind == JsonValueKind.Object ? (host, port.Value, u) : null;
    }

    /// <summary>
    /// Reads only the first servers entry, with the same address and port rules as VnextUser. The
    /// entry itself is returned for reading credentials.
    /// </summary>
    private static (string Host, int Port, JsonElement Entry)? ServersEntry(JsonElement o)
    {
        if (!TryGetObject(o, "settings", out var settings) ||
            !TryGetArray(settings, "servers", out var servers))
            return null;
        var s = servers.EnumerateArray().FirstOrDefault();
        if (s.ValueKind != JsonValueKind.Object) return null;
        var host = GetString(s, "address");
        var port = GetInt(s, "port");
        return !string.IsNullOrEmpty(host) && port is > 0
            ? (host, port.Value, s) : null;
    }

    /// <summary>
    /// Copies the record with the URI set. Any profile type not listed is returned unchanged.
    /// </summary>
    private static IProxyProfile WithOriginalUri(IProxyProfile p, string uri) => p switch
    {
        VlessProfile v => v with { OriginalUri = uri },
        VmessProfile v => v with { OriginalUri = uri },
        TrojanProfile v => v with { OriginalUri = uri },
        ShadowsocksProfile v => v with { OriginalUri = uri },
        Hysteria2Profile v => v with { OriginalUri = uri },
        _ => p,
    };

    /// <summary>
    /// Yields null for a missing property, for a non-object element, and for non-string values such
    /// as numbers.
    /// </summary>
    private static string? GetString(JsonElement e, string prop) =>
        e.ValueKind == JsonValueKind.Object
        && e.TryGetProperty(prop, out var v)
        && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Accepts a JSON number that fits Int32 or a string that parses as one: 443 and "443" both
    /// give 443. Values like 443.5 or out-of-range numbers give null.
    /// </summary>
    private static int? GetInt(JsonElement e, string prop)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(prop, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.Number when v.TryGetInt32(out var n) => n,
            JsonValueKind.String when int.TryParse(v.GetString(), out var n) => n,
            _ => null,
        };
    }

    /// <summary>
    /// Only the literal JSON true counts. The string "true" and a missing property both give false.
    /// </summary>
    private static bool GetBool(JsonElement e, string prop) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out var v)
        && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Succeeds only when e is an object and the property holds an object. Otherwise value is a
    /// default element and the result is false.
    /// </summary>
    private static bool TryGetObject(JsonElement e, string prop, out JsonElement value)
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out var v)
            && v.ValueKind == JsonValueKind.Object) { value = v; return true; }
        value = default; return false;
    }

    /// <summary>
    /// Same contract as TryGetObject, but for array-valued properties.
    /// </summary>
    private static bool TryGetArray(JsonElement e, string prop, out JsonElement value)
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out var v)
            && v.ValueKind == JsonValueKind.Array) { value = v; return true; }
        value = default; return false;
    }
}
