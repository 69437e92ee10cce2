/*
 * Turns a proxy profile and a local SOCKS listener into an Xray JSON config string. ForProfile is
 * the entry point: it assembles the log, inbound, outbounds, routing and DNS sections as JsonNode
 * trees and serialises them once at the end. VLESS, VMess and Trojan outbounds share
 * StreamSettingsNode and its transport, TLS and sockopt helpers, while Shadowsocks and Hysteria2
 * build their own stream settings; the direct and block outbounds are appended after them. Routing
 * rules refer to outbounds only through the three tag constants, so those constants and the tags
 * written on the outbounds must stay in step. Free-form JSON fragments carried on a profile are
 * parsed leniently, and one that fails to parse as an object is dropped rather than thrown.
 */
using System.Text.Json.Nodes;
using BelneVik.Core.Vpn;

namespace BelneVik.Core.Xray;

public static class XrayConfigBuilder
{
    /// <summary>
    /// Tag of the profile's main outbound; every profile outbound builder writes it and routing
    /// rules name it in outboundTag.
    /// </summary>
    public const string OutboundProxy = "proxy";
    /// <summary>
    /// Tags for the freedom and blackhole outbounds that BuildOutbounds appends; bypass rules send
    /// traffic to the direct tag.
    /// </summary>
    public const string OutboundDirect = "direct";
    public const string OutboundBlock = "block";
    /// <summary>
    /// Keep-alive defaults in seconds, written into sockopt only when the profile's own sockopt
    /// JSON leaves those keys absent or null.
    /// </summary>
    internal const int TcpKeepAliveIdleSec = 60;
    internal const int TcpKeepAliveIntervalSec = 30;

    /// <summary>
    /// Brutal congestion rates below 65,536 bytes per second are discarded; for example "500k"
    /// parses to 62,500 and is dropped, while "1m" gives 125,000 and is kept.
    /// </summary>
    private const long MinBrutalBytesPerSecond = 64L * 1024L;

    /// <summary>
    /// Shadowsocks plugins passed through to the outbound, matched case-insensitively; a profile
    /// naming any other plugin gets no streamSettings at all.
    /// </summary>
    private static readonly HashSet<string> SupportedSsPlugins = new(StringComparer.OrdinalIgnoreCase)
    {
        "v2ray-plugin",
        "xray-plugin",
    };

    /// <summary>
    /// Builds the full config. The optional lists and endpoint default to none, which yields
    /// full-tunnel routing with system DNS.
    /// </summary>
    public static string ForProfile(
        IProxyProfile profile,
        SocksInbound inbound,
        string? dnsEndpoint = null,
        RoutingMode routingMode = RoutingMode.AllVpn,
        bool geoIpAvailable = false,
        bool geoSiteAvailable = false,
        IReadOnlyList<string>? splitBypassDomains = null,
        IReadOnlyList<string>? splitBypassIps = null)
    {
        // A mode that needs geo data falls back to AllVpn when the geoip data is missing, so no
        // rule names geoip entries without that data present. geoSiteAvailable only decides the
        // extra domain rule inside BypassRu.
        var effectiveRoutingMode = routingMode;
        if (RoutingModes.RequiresGeoData(routingMode) && !geoIpAvailable)
            effectiveRoutingMode = RoutingMode.AllVpn;

        // A dnsEndpoint that is null, empty or whitespace selects SystemDns; any other value is
        // used as given as the single DNS server.
        var root = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning", ["access"] = "none" },
            ["inbounds"] = new JsonArray(SocksInboundNode(inbound)),
            ["outbounds"] = BuildOutbounds(profile),
            ["routing"] = BuildRouting(effectiveRoutingMode, geoSiteAvailable, splitBypassDomains, splitBypassIps),
            ["dns"] = string.IsNullOrWhiteSpace(dnsEndpoint) ? SystemDns() : CustomDns(dnsEndpoint),
        };
        return root.ToJsonString(ProxyConfigCommon.WriteOptions);
    }

    /// <summary>
    /// Shortcut for a VLESS profile with every ForProfile default: AllVpn routing, no split bypass
    /// lists and system DNS.
    /// </summary>
    public static string ForVless(VlessProfile profile, SocksInbound inbound) =>
        ForProfile(profile, inbound);

    private static JsonArray BuildOutbounds(IProxyProfile profile)
    {
        // The order is proxy first, an optional dialer second, then direct and block; Xray uses
        // the first outbound for traffic that matches no rule, so the proxy must stay first.
        var outbounds = ProfileOutbounds(profile);
        outbounds.Add(FreedomOutbound());
        outbounds.Add(BlackholeOutbound());
        return outbounds;
    }

    /// <summary>
    /// Returns the profile outbound and, when the sockopt carries a usable dialer outbound, that
    /// dialer right after it at index 1.
    /// </summary>
    internal static JsonArray ProfileOutbounds(IProxyProfile profile)
    {
        var outbounds = new JsonArray { BuildOutbound(profile) };
        var dialer = DialerOutbound(profile);
        if (dialer is not null) outbounds.Add(dialer);
        // A dialer left out for bad JSON or a missing tag takes its dialerProxy reference with it.
        else (outbounds[0]!["streamSettings"]?["sockopt"] as JsonObject)?.Remove("dialerProxy");
        return outbounds;
    }

    /// <summary>
    /// Starts from the profile's raw sockopt JSON if it parses to an object, otherwise from an
    /// empty object, then fills in the defaults. For example, sockopt JSON {"tcpKeepAliveIdle":10}
    /// keeps 10 and gains only tcpKeepAliveInterval 30; invalid JSON or a JSON array yields just
    /// the two defaults.
    /// </summary>
    private static JsonObject SockoptBlock(SockoptSettings? sockopt)
    {
        JsonObject? root = null;
        if (!string.IsNullOrWhiteSpace(sockopt?.Json))
        {
            try { root = JsonNode.Parse(sockopt.Json!) as JsonObject; }
            catch (System.Text.Json.JsonException) { root = null; }
        }
        root ??= new JsonObject();
        root["tcpKeepAliveIdle"] ??= TcpKeepAliveIdleSec;
        root["tcpKeepAliveInterval"] ??= TcpKeepAliveIntervalSec;
        // With no dialer outbound JSON no dialer is emitted, so a dialerProxy here would name a
        // tag that does not exist; ProfileOutbounds strips it again when the dialer JSON is
        // present but unusable.
        if (root["dialerProxy"] is not null && string.IsNullOrWhiteSpace(sockopt?.DialerOutboundJson))
            root.Remove("dialerProxy");
        return root;
    }

    /// <summary>
    /// Only VLESS, VMess and Trojan carry a sockopt here, so the other profile kinds never get a
    /// dialer. Returns null for blank, unparsable or non-object JSON, and for an object whose tag
    /// is missing or empty.
    /// </summary>
    private static JsonObject? DialerOutbound(IProxyProfile profile)
    {
        var sockopt = profile switch
        {
            VlessProfile v => v.StreamSettings.Sockopt,
            VmessProfile v => v.StreamSettings.Sockopt,
            TrojanProfile t => t.StreamSettings.Sockopt,
            _ => null
        };
        if (string.IsNullOrWhiteSpace(sockopt?.DialerOutboundJson)) return null;

        JsonObject? outbound = null;
        try { outbound = JsonNode.Parse(sockopt!.DialerOutboundJson!) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }

        return string.IsNullOrEmpty((string?)outbound?["tag"]) ? null : outbound;
    }

    /// <summary>
    /// Dispatches on the runtime profile type; a type outside the five listed throws
    /// ArgumentOutOfRangeException carrying that type's name.
    /// </summary>
    internal static JsonObject BuildOutbound(IProxyProfile profile) => profile switch
    {
        VlessProfile v => VlessOutbound(v),
        VmessProfile v => VmessOutbound(v),
        TrojanProfile t => TrojanOutbound(t),
        ShadowsocksProfile s => ShadowsocksOutbound(s),
        Hysteria2Profile h => Hysteria2Outbound(h),
        _ => throw new ArgumentOutOfRangeException(nameof(profile), profile.GetType().Name, "unknown profile type")
    };

    internal static JsonObject VlessOutbound(VlessProfile p)
    {
        var user = new JsonObject { ["id"] = p.Uuid, ["encryption"] = p.Encryption };
        // flow is written only when set, so a profile without one emits a user with id and
        // encryption alone.
        if (!string.IsNullOrEmpty(p.Flow)) user["flow"] = p.Flow;

        return new JsonObject
        {
            ["tag"] = OutboundProxy,
            ["protocol"] = "vless",
            ["settings"] = new JsonObject
            {
                ["vnext"] = new JsonArray(new JsonObject
                {
                    ["address"] = p.Address,
                    ["port"] = p.Port,
                    ["users"] = new JsonArray(user)
                })
            },
            ["streamSettings"] = StreamSettingsNode(p.StreamSettings),
        };
    }

    internal static JsonObject VmessOutbound(VmessProfile p)
    {
        // A single vnext user whose security field takes the profile's Cipher value.
        var user = new JsonObject
        {
            ["id"] = p.Uuid,
            ["alterId"] = p.AlterId,
            ["security"] = p.Cipher,
        };
        return new JsonObject
        {
            ["tag"] = OutboundProxy,
            ["protocol"] = "vmess",
            ["settings"] = new JsonObject
            {
                ["vnext"] = new JsonArray(new JsonObject
                {
                    ["address"] = p.Address,
                    ["port"] = p.Port,
                    ["users"] = new JsonArray(user)
                })
            },
            ["streamSettings"] = StreamSettingsNode(p.StreamSettings),
        };
    }

    /// <summary>
    /// Trojan authenticates by password in a servers entry rather than in a vnext user list.
    /// </summary>
    internal static JsonObject TrojanOutbound(TrojanProfile p) => new()
    {
        ["tag"] = OutboundProxy,
        ["protocol"] = "trojan",
        ["settings"] = new JsonObject
        {
            ["servers"] = new JsonArray(new JsonObject
            {
                ["address"] = p.Address,
                ["port"] = p.Port,
                ["password"] = p.Password,
            })
        },
        ["streamSettings"] = StreamSettingsNode(p.StreamSettings),
    };

    /// <summary>
    /// Shadowsocks has no StreamSettings of its own, so it never gets sockopt keep-alive defaults;
    /// streamSettings appears only when a supported plugin is named.
    /// </summary>
    internal static JsonObject ShadowsocksOutbound(ShadowsocksProfile p)
    {
        var root = new JsonObject
        {
            ["tag"] = OutboundProxy,
            ["protocol"] = "shadowsocks",
            ["settings"] = new JsonObject
            {
                ["servers"] = new JsonArray(new JsonObject
                {
                    ["address"] = p.Address,
                    ["port"] = p.Port,
                    ["method"] = p.Method,
                    ["password"] = p.Password,
                })
            }
        };

        if (!string.IsNullOrEmpty(p.Plugin) && SupportedSsPlugins.Contains(p.Plugin))
        {
            // The plugin name and its optional options go inside sockopt on a tcp network; an
            // empty PluginOpts leaves that key out.
            var sockopt = new JsonObject { ["plugin"] = p.Plugin };
            if (!string.IsNullOrEmpty(p.PluginOpts)) sockopt["pluginOpts"] = p.PluginOpts;
            root["streamSettings"] = new JsonObject
            {
                ["network"] = "tcp",
                ["sockopt"] = sockopt,
            };
        }

        return root;
    }

    /// <summary>
    /// Builds its own TLS and stream settings instead of using StreamSettingsNode, so this outbound
    /// gets no sockopt keep-alive defaults and no dialer.
    /// </summary>
    internal static JsonObject Hysteria2Outbound(Hysteria2Profile p)
    {
        var tls = new JsonObject
        {
            ["serverName"] = p.Sni ?? p.Address,
            ["alpn"] = new JsonArray(p.EffectiveAlpn.Select(static a => (JsonNode?)a).ToArray())
        };
        if (p.AllowInsecure) tls["allowInsecure"] = true;
        if (!string.IsNullOrEmpty(p.Fingerprint)) tls["fingerprint"] = p.Fingerprint;

        var streamSettings = new JsonObject
        {
            ["network"] = "hysteria",
            ["security"] = "tls",
            ["tlsSettings"] = tls,
            ["hysteriaSettings"] = new JsonObject { ["version"] = 2, ["auth"] = p.Auth }
        };
        var finalMask = Hysteria2FinalMask(p);
        if (finalMask is not null)
            streamSettings["finalMask"] = finalMask;

        return new JsonObject
        {
            ["tag"] = OutboundProxy,
            ["protocol"] = "hysteria",
            ["settings"] = new JsonObject
            {
                ["version"] = 2,
                ["address"] = p.Address,
                ["port"] = p.Port,
            },
            ["streamSettings"] = streamSettings
        };
    }

    private static JsonObject? Hysteria2FinalMask(Hysteria2Profile p)
    {
        var up = ParseBandwidthToBps(p.Up);
        var down = ParseBandwidthToBps(p.Down);
        // The is pattern is false for null, so a missing rate stays null and only a parsed rate
        // under the floor is cleared. Up "20m" gives 2,500,000 and stays; down "100k" gives 12,500
        // and is cleared, which leaves brutal on with brutalUp alone.
        if (up is < MinBrutalBytesPerSecond) up = null;
        if (down is < MinBrutalBytesPerSecond) down = null;
        var hasBrutal = up.HasValue || down.HasValue;
        var hasHop = !string.IsNullOrEmpty(p.HopPorts);
        var hasObfs = !string.IsNullOrEmpty(p.ObfsPassword);
        if (!hasBrutal && !hasHop && !hasObfs) return null;

        var quic = new JsonObject();
        if (hasBrutal || hasHop)
        {
            var quicParams = new JsonObject();
            if (hasBrutal)
            {
                quicParams["congestion"] = "brutal";
                // Rates are written as decimal strings of bytes per second.
                if (up.HasValue) quicParams["brutalUp"] = up.Value.ToString();
                if (down.HasValue) quicParams["brutalDown"] = down.Value.ToString();
            }
            if (hasHop)
            {
                var udpHop = new JsonObject { ["portList"] = p.HopPorts };
                // The single interval value is used as both bounds, which gives a fixed hop
                // period.
                if (p.HopIntervalSeconds is { } iv)
                    udpHop["interval"] = new JsonObject { ["from"] = iv, ["to"] = iv };
                quicParams["udpHop"] = udpHop;
            }
            quic["quicParams"] = quicParams;
        }
        if (hasObfs)
        {
            quic["udp"] = new JsonArray(new JsonObject
            {
                ["type"] = "salamander",
                ["settings"] = new JsonObject { ["password"] = p.ObfsPassword }
            });
        }
        return quic;
    }

    /// <summary>
    /// Reads a leading number made of digits and dots, then a unit suffix, and converts bits per
    /// second to bytes per second. For example " 2.5 Gbps " gives 2.5 × 125,000,000 = 312,500,000,
    /// and a bare "100" counts as megabits, giving 12,500,000. A missing number, a leading sign, a
    /// malformed number such as "1.2.3" or an unknown unit returns null; the cast truncates
    /// fractions of a byte.
    /// </summary>
    internal static long? ParseBandwidthToBps(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = raw.Trim().ToLowerInvariant();
        var i = 0;
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
        if (i == 0) return null;
        if (!double.TryParse(s[..i], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var value)) return null;
        var unit = s[i..].Trim();
        double bytesPerSec = unit switch
        {
            "mbps" or "m" or "" => value * 125_000,
            "kbps" or "k" => value * 125,
            "gbps" or "g" => value * 125_000_000,
            "bps" or "b" => value / 8,
            _ => -1,
        };
        return bytesPerSec < 0 ? null : (long)bytesPerSec;
    }

    /// <summary>
    /// The SOCKS listener binds to loopback only, requires the inbound's username and password, and
    /// accepts UDP.
    /// </summary>
    internal static JsonObject SocksInboundNode(SocksInbound inbound) => new()
    {
        ["tag"] = "socks-in",
        ["protocol"] = "socks",
        ["listen"] = "127.0.0.1",
        ["port"] = inbound.Port,
        ["settings"] = new JsonObject
        {
            ["auth"] = "password",
            ["udp"] = true,
            ["accounts"] = new JsonArray(new JsonObject
            {
                ["user"] = inbound.Username,
                ["pass"] = inbound.Password
            })
        }
    };

    /// <summary>
    /// Reality and TLS blocks are each added whenever their settings object is non-null,
    /// independent of the transport. Only the transport that matches Network gets its settings
    /// block, and only if that settings object exists; any other case gets just network, security
    /// and sockopt.
    /// </summary>
    private static JsonObject StreamSettingsNode(StreamSettings s)
    {
        var root = new JsonObject
        {
            ["network"] = TransportParser.ToRaw(s.Network),
            ["security"] = SecurityParser.ToRaw(s.Security),
        };
        root["sockopt"] = SockoptBlock(s.Sockopt);

        if (s.Reality is not null) root["realitySettings"] = RealityBlock(s.Reality);
        if (s.Tls is not null) root["tlsSettings"] = TlsBlock(s.Tls);

        switch (s.Network)
        {
            case Transport.Xhttp when s.Xhttp is not null:
                root["xhttpSettings"] = XhttpBlock(s.Xhttp);
                break;
            case Transport.Ws when s.Ws is not null:
                root["wsSettings"] = WsBlock(s.Ws);
                break;
            case Transport.Grpc when s.Grpc is not null:
                root["grpcSettings"] = GrpcBlock(s.Grpc);
                break;
            case Transport.HttpUpgrade when s.HttpUpgrade is not null:
                // HTTPUpgrade reuses the WebSocket block, so it gets the same path, host, header
                // and heartbeat handling.
                root["httpupgradeSettings"] = WsBlock(s.HttpUpgrade);
                break;
            case Transport.Kcp when s.Kcp is not null:
                root["kcpSettings"] = KcpBlock(s.Kcp);
                break;
        }

        return root;
    }

    private static JsonObject RealityBlock(RealitySettings r)
    {
        var node = new JsonObject
        {
            ["serverName"] = r.ServerName,
            ["fingerprint"] = r.Fingerprint,
            ["publicKey"] = r.PublicKey,
            ["shortId"] = r.ShortId,
        };
        // spiderX is optional; the other four reality fields are written even when they are null.
        if (!string.IsNullOrEmpty(r.SpiderX)) node["spiderX"] = r.SpiderX;
        return node;
    }

    private static JsonObject TlsBlock(TlsSettings t)
    {
        var node = new JsonObject { ["serverName"] = t.ServerName };
        if (!string.IsNullOrEmpty(t.Fingerprint)) node["fingerprint"] = t.Fingerprint;

        // ALPN is emitted only for a non-empty list and keeps the list's order.
        if (t.Alpn is { Count: > 0 } alpn)
        {
            var arr = new JsonArray();
            foreach (var a in alpn) arr.Add(a);
            node["alpn"] = arr;
        }

        if (!string.IsNullOrWhiteSpace(t.EchConfigList))
            node["echConfigList"] = t.EchConfigList;

        if (t.PinnedCertSha256 is { Count: > 0 })
        {
            // Each pin passes through CertPin.Normalise, and any that come back null are dropped;
            // if none remain, the key is left out. The rest are joined into one comma-separated
            // string.
            var pins = t.PinnedCertSha256.Select(CertPin.Normalise).OfType<string>().ToList();
            if (pins.Count > 0)
                node["pinnedPeerCertSha256"] = string.Join(",", pins);
        }

        // Peer names are likewise joined into one comma-separated string.
        if (t.VerifyPeerCertByName is { Count: > 0 })
            node["verifyPeerCertByName"] = string.Join(",", t.VerifyPeerCertByName);

        return node;
    }

    private static JsonObject XhttpBlock(XhttpSettings x)
    {
        var node = new JsonObject { ["path"] = x.Path, ["mode"] = x.Mode };
        if (!string.IsNullOrEmpty(x.Host)) node["host"] = x.Host;
        // extra is copied only when ExtraJson parses to a JSON object; invalid JSON, arrays and
        // primitives are left out without error.
        if (!string.IsNullOrWhiteSpace(x.ExtraJson))
        {
            JsonNode? extra = null;
            try { extra = JsonNode.Parse(x.ExtraJson!); }
            catch (System.Text.Json.JsonException) { extra = null; }
            if (extra is JsonObject) node["extra"] = extra;
        }
        return node;
    }

    private static JsonObject WsBlock(WsSettings w)
    {
        var node = new JsonObject { ["path"] = w.Path };
        if (!string.IsNullOrEmpty(w.Host)) node["host"] = w.Host;
        if (w.Headers is { Count: > 0 })
        {
            var headers = new JsonObject();
            // Headers are sorted by ordinal key so the same dictionary always serialises in the
            // same order.
            foreach (var (k, v) in w.Headers.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                headers[k] = v;
            node["headers"] = headers;
        }
        // A zero or negative heartbeat period leaves the key out.
        if (w.HeartbeatPeriodSeconds > 0) node["heartbeatPeriod"] = w.HeartbeatPeriodSeconds;
        return node;
    }

    /// <summary>
    /// For header, an explicit HeaderType wins over any header in the raw KCP JSON, which in turn
    /// wins over the default type none. A non-empty Seed likewise replaces any seed from the JSON.
    /// </summary>
    private static JsonObject KcpBlock(KcpSettings k)
    {
        JsonObject? root = null;
        if (!string.IsNullOrWhiteSpace(k.Json))
        {
            try { root = JsonNode.Parse(k.Json!) as JsonObject; }
            catch (System.Text.Json.JsonException) { root = null; }
        }
        root ??= new JsonObject();
        if (!string.IsNullOrEmpty(k.Seed)) root["seed"] = k.Seed;
        if (!string.IsNullOrEmpty(k.HeaderType))
            root["header"] = new JsonObject { ["type"] = k.HeaderType };
        root["header"] ??= new JsonObject { ["type"] = "none" };
        return root;
    }

    private static JsonObject GrpcBlock(GrpcSettings g)
    {
        // Optional gRPC keys appear only when set: booleans when true, strings when not blank and
        // numbers when positive.
        var node = new JsonObject { ["serviceName"] = g.ServiceName };
        if (g.MultiMode) node["multiMode"] = true;
        if (!string.IsNullOrWhiteSpace(g.Authority)) node["authority"] = g.Authority;
        if (!string.IsNullOrWhiteSpace(g.UserAgent)) node["user_agent"] = g.UserAgent;
        if (g.InitialWindowsSize > 0) node["initial_windows_size"] = g.InitialWindowsSize;
        if (g.IdleTimeoutSeconds > 0) node["idle_timeout"] = g.IdleTimeoutSeconds;
        if (g.HealthCheckTimeoutSeconds > 0) node["health_check_timeout"] = g.HealthCheckTimeoutSeconds;
        if (g.PermitWithoutStream) node["permit_without_stream"] = true;
        return node;
    }

    /// <summary>
    /// Traffic routed to the direct tag leaves through the host network without the proxy.
    /// </summary>
    private static JsonObject FreedomOutbound() => new()
    {
        ["tag"] = OutboundDirect,
        ["protocol"] = "freedom"
    };

    private static JsonObject BlackholeOutbound() => new()
    {
        ["tag"] = OutboundBlock,
        ["protocol"] = "blackhole"
    };

    /// <summary>
    /// Copies the shared private-network CIDR list into a fresh array on each call, since a
    /// JsonNode can have only one parent.
    /// </summary>
    private static JsonArray PrivateCidrs()
    {
        var arr = new JsonArray();
        foreach (var c in ProxyConfigCommon.PrivateNetworkCidrs) arr.Add(c);
        return arr;
    }

    private static JsonObject BuildRouting(
        RoutingMode mode,
        bool geoSiteAvailable,
        IReadOnlyList<string>? splitBypassDomains,
        IReadOnlyList<string>? splitBypassIps)
    {
        // Rules are emitted in priority order: user bypass domains, user bypass IPs, private
        // networks, the mode's geo rules, and last the WhitelistVpn catch-all. Xray takes the
        // first matching rule, so user bypasses and private ranges go direct in every mode.
        var rules = new JsonArray();

        if (splitBypassDomains is { Count: > 0 })
        {
            var domains = new JsonArray();
            foreach (var d in splitBypassDomains)
            {
                // Blank entries are skipped and the rest are trimmed; if none remain, no domain
                // rule is added.
                if (!string.IsNullOrWhiteSpace(d))
                    domains.Add(d.Trim());
            }
            if (domains.Count > 0)
            {
                rules.Add(new JsonObject
                {
                    ["type"] = "field",
                    ["outboundTag"] = OutboundDirect,
                    ["domain"] = domains
                });
            }
        }

        if (splitBypassIps is { Count: > 0 })
        {
            var ips = new JsonArray();
            foreach (var ip in splitBypassIps)
            {
                // Same filtering as the domains: blanks skipped, values trimmed, and no rule when
                // nothing is left.
                if (!string.IsNullOrWhiteSpace(ip))
                    ips.Add(ip.Trim());
            }
            if (ips.Count > 0)
            {
                rules.Add(new JsonObject
                {
                    ["type"] = "field",
                    ["outboundTag"] = OutboundDirect,
                    ["ip"] = ips
                });
            }
        }

        rules.Add(new JsonObject
        {
            ["type"] = "field",
            ["outboundTag"] = OutboundDirect,
            ["ip"] = PrivateCidrs()
        });

        switch (mode)
        {
            case RoutingMode.BypassRu:
            {
                rules.Add(new JsonObject
                {
                    ["type"] = "field",
                    ["outboundTag"] = OutboundDirect,
                    ["ip"] = new JsonArray { "geoip:ru" }
                });
                // The domain rule needs geosite data, so without it BypassRu relies on the geoip
                // rule alone.
                if (geoSiteAvailable)
                {
                    rules.Add(new JsonObject
                    {
                        ["type"] = "field",
                        ["outboundTag"] = OutboundDirect,
                        ["domain"] = new JsonArray { "geosite:category-ru" }
                    });
                }
                break;
            }
            case RoutingMode.WhitelistVpn:
            {
                // Addresses outside the ru geoip set go to the proxy, and addresses inside it go
                // direct.
                rules.Add(new JsonObject
                {
                    ["type"] = "field",
                    ["outboundTag"] = OutboundProxy,
                    ["ip"] = new JsonArray { "geoip:!ru" }
                });
                rules.Add(new JsonObject
                {
                    ["type"] = "field",
                    ["outboundTag"] = OutboundDirect,
                    ["ip"] = new JsonArray { "geoip:ru" }
                });
                break;
            }
            case RoutingMode.AllVpn:
                break;
        }

        // Whitelist resolves a named host as soon as an IP rule is checked, so the geoip rules
        // see its address before the catch-all below sends it direct.
        var routing = new JsonObject
        {
            ["domainStrategy"] = mode == RoutingMode.WhitelistVpn ? "IPOnDemand" : "AsIs",
            ["rules"] = rules
        };

        if (mode == RoutingMode.WhitelistVpn)
        {
            // The catch-all is appended after routing was built but still reaches the output,
            // because routing holds this same rules array. Traffic that matched no earlier rule
            // goes direct instead of falling through to the first outbound, which is the proxy.
            rules.Add(new JsonObject
            {
                ["type"] = "field",
                ["outboundTag"] = OutboundDirect,
                ["network"] = "tcp,udp"
            });
        }

        return routing;
    }

    /// <summary>
    /// Using localhost as the only server makes Xray resolve names through the system resolver.
    /// </summary>
    internal static JsonObject SystemDns() => new()
    {
        ["servers"] = new JsonArray("localhost")
    };

    /// <summary>
    /// The endpoint string is used as given as the only DNS server.
    /// </summary>
    internal static JsonObject CustomDns(string endpoint) => new()
    {
        ["servers"] = new JsonArray(endpoint)
    };
}
