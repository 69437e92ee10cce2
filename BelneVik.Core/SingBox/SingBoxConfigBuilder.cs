using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;

namespace BelneVik.Core.SingBox;

/// <summary>
/// Converts proxy profiles into sing-box JSON. Shares values via
/// <see cref="Vpn.ProxyConfigCommon"/>; transport / TLS / ProxyProfile field names differ from Xray.
/// </summary>
public static class SingBoxConfigBuilder
{
    public const string OutboundVpn = "vpn";
    /// <summary>
    /// These tag constants double as outbound types for direct and block, and DnsServerLocal is
    /// also written as the local DNS server's type, so renaming one changes the emitted type too.
    /// </summary>
    public const string OutboundDirect = "direct";
    public const string OutboundBlock = "block";
    public const string TunInboundTag = "tun-in";
    /// <summary>DNS server tag for the encrypted resolver. When a DNS endpoint is configured it is
    /// routed through the proxy; without one the same tag is a plain local server.</summary>
    public const string DnsServerProxy = "doh";
    public const string DnsServerLocal = "local";
    /// <summary>Fixed Wintun adapter name.</summary>
    public const string TunInterfaceName = "BelneVik";
    /// <summary>IPv4 CIDR on the TUN adapter sing-box creates.</summary>
    public const string TunIpv4Cidr = "172.19.0.1/30";
    /// <summary>TUN MTU.</summary>
    public const int TunMtu = 9000;

    /// <summary>True when the profile needs the xray bridge: its transport is one xray can serve and
    /// it uses pinned / name-verified TLS, Reality, XHTTP, KCP or gRPC options sing-box lacks.</summary>
    public static bool RequiresXrayBridge(Xray.IProxyProfile profile)
    {
        // Only VLESS, VMess and Trojan profiles carry stream settings, so every other profile kind
        // returns false here and runs natively.
        var s = StreamSettingsOf(profile);
        if (s is null) return false;
        // This test comes first, so an http, h2 or quic profile is never bridged, even with pinned
        // TLS or Reality.
        if (!XrayCanServe(s.Network)) return false;
        if (NeedsXrayTls(s.Tls)) return true;
        if (s.Security == Xray.Security.Reality) return true;
        return s.Network switch
        {
            Xray.Transport.Xhttp => true,
            Xray.Transport.Kcp => true,
            Xray.Transport.Grpc => NeedsXrayGrpc(s.Grpc),
            _ => false,
        };
    }

    /// <summary>False for the transports xray does not serve (http / h2 / quic), true otherwise.</summary>
    private static bool XrayCanServe(Xray.Transport t) => t switch
    {
        Xray.Transport.Http or Xray.Transport.H2 or Xray.Transport.Quic => false,
        _ => true,
    };

    /// <summary>True when the profile's transport can be served by xray, so falling back to the
    /// xray bridge keeps it working.</summary>
    public static bool XrayCanServe(Xray.IProxyProfile profile)
    {
        var s = StreamSettingsOf(profile);
        // Profiles without stream settings (any kind other than VLESS, VMess or Trojan) count as
        // servable.
        return s is null || XrayCanServe(s.Network);
    }

    /// <summary>
    /// Either a non-empty pin list or a non-empty name list is enough; null settings give false.
    /// </summary>
    private static bool NeedsXrayTls(Xray.TlsSettings? t)
        => t is { PinnedCertSha256.Count: > 0 } || t is { VerifyPeerCertByName.Count: > 0 };

    /// <summary>The shared stream settings of any profile kind.</summary>
    private static Xray.StreamSettings? StreamSettingsOf(Xray.IProxyProfile profile) => profile switch
    {
        Xray.VlessProfile vless => vless.StreamSettings,
        Xray.VmessProfile vmess => vmess.StreamSettings,
        Xray.TrojanProfile trojan => trojan.StreamSettings,
        _ => null,
    };

    /// <summary>True when the gRPC settings carry fields sing-box has no equivalent for (authority,
    /// user-agent, initial window, multi-mode).</summary>
    private static bool NeedsXrayGrpc(Xray.GrpcSettings? g) =>
        g is not null && (
            !string.IsNullOrWhiteSpace(g.Authority)
            || !string.IsNullOrWhiteSpace(g.UserAgent)
            || g.InitialWindowsSize > 0
            || g.MultiMode);

    private static JsonArray PrivateCidrs()
    {
        // A new array is built on every call because a System.Text.Json node can belong to only
        // one parent.
        var cidrs = new JsonArray();
        foreach (var cidr in Vpn.ProxyConfigCommon.PrivateNetworkCidrs)
        {
            cidrs.Add(cidr);
        }
        return cidrs;
    }

    public static string ForProfile(
        Xray.IProxyProfile profile,
        Xray.SocksInbound? xrayBridge = null,
        string? dnsEndpoint = null,
        Vpn.RoutingMode routingMode = Vpn.RoutingMode.AllVpn,
        bool geoIpAvailable = false,
        bool geoSiteAvailable = false,
        IReadOnlyList<string>? splitBypassDomains = null,
        IReadOnlyList<string>? splitBypassIps = null,
        IReadOnlyList<string>? splitBypassApps = null,
        bool routingInXray = false,
        string? xrayExePath = null,
        Action<string>? onNote = null)
    {
        // When Xray owns the rules, keep sing-box on AllVpn: its own route section sends everything
        // (after the DNS rule and the xray-exe exemption) to the vpn outbound, which Xray then sorts.
        var effectiveMode = routingInXray ? Vpn.RoutingMode.AllVpn : routingMode;
        // Falling back to AllVpn when a geo mode has no data: the geo modes need the geo assets.
        if (Vpn.RoutingModes.RequiresGeoData(routingMode) && !geoIpAvailable)
        {
            // This test uses the requested mode and only the geoip flag. A geo mode with geosite
            // data but no geoip data falls back completely, while missing geosite data alone only
            // drops the geosite rule in BuildRoute.
            effectiveMode = Vpn.RoutingMode.AllVpn;
        }

        // With an xray bridge, sing-box reaches the server through the bridge's loopback SOCKS
        // inbound instead of connecting to it directly.
        var vpnOutbound = xrayBridge is not null
            ? SocksUpstreamOutbound(xrayBridge)
            : BuildOutbound(profile);

        // The vpn outbound is listed first, and route rules reach all three by tag. When routing
        // is in Xray, the domain and IP bypass lists are dropped but the app bypass list still
        // applies. The xray exe path is passed only when a bridge exists.
        var root = new JsonObject
        {
            ["log"] = new JsonObject
            {
                ["level"] = "warn",
                ["timestamp"] = true,
            },
            ["dns"] = BuildDns(dnsEndpoint),
            ["inbounds"] = new JsonArray(TunInboundNode()),
            ["outbounds"] = new JsonArray(vpnOutbound, DirectOutbound(), BlockOutbound()),
            ["route"] = BuildRoute(effectiveMode, geoIpAvailable, geoSiteAvailable, routingInXray ? null : splitBypassDomains, routingInXray ? null : splitBypassIps, splitBypassApps, routingInXray, xrayBridge is not null ? xrayExePath : null, onNote),
            ["experimental"] = new JsonObject
            {
                ["cache_file"] = new JsonObject
                {
                    ["enabled"] = true,
                    ["path"] = CacheFilePath(),
                },
            },
        };

        return root.ToJsonString(Vpn.ProxyConfigCommon.WriteOptions);
    }

    /// <summary>The TUN inbound shared by every sing-box mode. sing-box only supplies the adapter;
    /// routes and DNS are managed by the application itself.</summary>
    internal static JsonObject TunInboundNode() => new()
    {
        ["type"] = "tun",
        ["tag"] = TunInboundTag,
        ["interface_name"] = TunInterfaceName,
        ["address"] = new JsonArray(TunIpv4Cidr),
        ["mtu"] = TunMtu,
        // The application manages DNS servers and default routes itself, so sing-box does none
        // of its own routing.
        ["auto_route"] = false,
        ["strict_route"] = false,
        ["stack"] = "gvisor",
    };

    /// <summary>SOCKS5 outbound pointing at the local xray bridge's loopback SOCKS inbound.</summary>
    private static JsonObject SocksUpstreamOutbound(Xray.SocksInbound bridge) => new()
    {
        ["type"] = "socks",
        ["tag"] = OutboundVpn,
        ["server"] = "127.0.0.1",
        ["server_port"] = bridge.Port,
        ["version"] = "5",
        ["username"] = bridge.Username,
        ["password"] = bridge.Password,
        ["udp_over_tcp"] = false,
    };

    /// <summary>
    /// Unknown profile kinds throw rather than yield a config with no vpn outbound.
    /// </summary>
    internal static JsonObject BuildOutbound(Xray.IProxyProfile profile) => profile switch
    {
        Xray.VlessProfile vless => VlessOutbound(vless),
        Xray.VmessProfile vmess => VmessOutbound(vmess),
        Xray.TrojanProfile trojan => TrojanOutbound(trojan),
        Xray.ShadowsocksProfile ss => ShadowsocksOutbound(ss),
        Xray.Hysteria2Profile h2 => Hysteria2Outbound(h2),
        _ => throw new ArgumentOutOfRangeException(nameof(profile), profile.GetType().Name, "unknown profile type"),
    };

    /// <summary>Every proxy outbound points <c>domain_resolver</c> at the local resolver, so the
    /// server's own hostname is resolved without going through the encrypted upstream.</summary>
    internal static JsonObject VlessOutbound(Xray.VlessProfile p)
    {
        var node = new JsonObject
        {
            ["type"] = "vless",
            ["tag"] = OutboundVpn,
            ["server"] = p.Address,
            ["server_port"] = p.Port,
            ["uuid"] = p.Uuid,
            // xudp: wrap each UDP packet in a per-destination stream over the single TCP session
            // so a busy UDP workload doesn't open one TCP socket per destination.
            ["packet_encoding"] = "xudp",
            ["domain_resolver"] = DnsServerLocal,
        };
        // A null or empty flow leaves the key out.
        if (!string.IsNullOrEmpty(p.Flow))
        {
            // The flow is passed through as-is.
            node["flow"] = p.Flow;
        }

        var transport = TransportNode(p.StreamSettings);
        if (transport is not null)
        {
            node["transport"] = transport;
        }

        var tls = TlsNode(p.StreamSettings);
        if (tls is not null)
        {
            node["tls"] = tls;
        }

        return node;
    }

    internal static JsonObject VmessOutbound(Xray.VmessProfile p)
    {
        var node = new JsonObject
        {
            ["type"] = "vmess",
            ["tag"] = OutboundVpn,
            ["server"] = p.Address,
            ["server_port"] = p.Port,
            ["uuid"] = p.Uuid,
            // sing-box's security enum (auto/none/zero/aes-128-gcm/chacha20-poly1305/aes-128-ctr)
            // lines up with Xray's vmess security names verbatim.
            ["security"] = p.Cipher,
            ["alter_id"] = p.AlterId,
            ["packet_encoding"] = "xudp",
            ["domain_resolver"] = DnsServerLocal,
        };

        var transport = TransportNode(p.StreamSettings);
        if (transport is not null)
        {
            node["transport"] = transport;
        }

        var tls = TlsNode(p.StreamSettings);
        if (tls is not null)
        {
            node["tls"] = tls;
        }

        return node;
    }

    internal static JsonObject TrojanOutbound(Xray.TrojanProfile p)
    {
        var node = new JsonObject
        {
            ["type"] = "trojan",
            ["tag"] = OutboundVpn,
            ["server"] = p.Address,
            ["server_port"] = p.Port,
            ["password"] = p.Password,
            ["domain_resolver"] = DnsServerLocal,
        };

        var transport = TransportNode(p.StreamSettings);
        if (transport is not null)
        {
            node["transport"] = transport;
        }

        // Trojan is TLS in practice, but when the shared StreamSettings says otherwise no TLS
        // block is synthesised.
        var tls = TlsNode(p.StreamSettings);
        if (tls is not null)
        {
            node["tls"] = tls;
        }

        return node;
    }

    /// <summary>Shadowsocks outbound; an optional plugin and its options are passed through.</summary>
    internal static JsonObject ShadowsocksOutbound(Xray.ShadowsocksProfile p)
    {
        var node = new JsonObject
        {
            ["type"] = "shadowsocks",
            ["tag"] = OutboundVpn,
            ["server"] = p.Address,
            ["server_port"] = p.Port,
            ["method"] = p.Method,
            ["password"] = p.Password,
            ["domain_resolver"] = DnsServerLocal,
        };

        // Plugin options are only written alongside a plugin.
        if (!string.IsNullOrEmpty(p.Plugin))
        {
            node["plugin"] = p.Plugin;
            if (!string.IsNullOrEmpty(p.PluginOpts))
            {
                node["plugin_opts"] = p.PluginOpts;
            }
        }

        return node;
    }

    /// <summary>sing-box native outbound for Hysteria2. The profile's <c>Auth</c> maps to
    /// sing-box's <c>password</c>; <c>up_mbps</c>/<c>down_mbps</c> are written only when the
    /// bandwidth strings can be parsed.</summary>
    internal static JsonObject Hysteria2Outbound(Xray.Hysteria2Profile p)
    {
        var node = new JsonObject
        {
            ["type"] = "hysteria2",
            ["tag"] = OutboundVpn,
            ["server"] = p.Address,
            ["server_port"] = p.Port,
            ["password"] = p.Auth,
            ["domain_resolver"] = DnsServerLocal,
        };

        // A blank or unparseable bandwidth just omits its key, so one direction can be set without
        // the other.
        var up = ParseBandwidthToMbps(p.Up);
        var down = ParseBandwidthToMbps(p.Down);
        if (up is { } u) node["up_mbps"] = u;
        if (down is { } d) node["down_mbps"] = d;

        if (!string.IsNullOrEmpty(p.ObfsPassword))
        {
            node["obfs"] = new JsonObject
            {
                ["type"] = "salamander",
                ["password"] = p.ObfsPassword,
            };
        }

        // Segments are trimmed after empty ones are dropped; e.g. "20000-20050, 443" becomes
        // ["20000:20050", "443"].
        if (!string.IsNullOrEmpty(p.HopPorts))
        {
            // Convert dash-sep port ranges ("20000-20050") to sing-box's colon form ("20000:20050").
            var converted = string.Join(",",
                p.HopPorts.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(seg => seg.Trim().Replace('-', ':')));
            // A value made only of commas leaves nothing, so neither server_ports nor hop_interval
            // is written.
            if (!string.IsNullOrEmpty(converted))
            {
                node["server_ports"] = new JsonArray(converted.Split(',').Select(seg => (JsonNode)seg).ToArray());
                // The hop interval is written only together with hop ports; e.g. 30 becomes "30s".
                if (p.HopIntervalSeconds is { } iv)
                {
                    node["hop_interval"] = $"{iv}s";
                }
            }
        }

        // Without an SNI, the server address is sent as the server name.
        var tls = new JsonObject
        {
            ["enabled"] = true,
            ["server_name"] = p.Sni ?? p.Address,
            ["alpn"] = new JsonArray(p.EffectiveAlpn.Select(a => (JsonNode)a).ToArray()),
        };
        if (p.AllowInsecure) tls["insecure"] = true;
        node["tls"] = tls;

        return node;
    }

    /// <summary>Parse a user-facing bandwidth string into the integer "Mbps" sing-box expects.
    /// Accepts forms like <c>"100"</c>, <c>"100 Mbps"</c>, <c>"12 Gbps"</c>, <c>"500 kbps"</c>,
    /// <c>"1 bps"</c>; results are rounded and at least 1. Returns null on blank input or
    /// unrecognised suffixes.</summary>
    internal static int? ParseBandwidthToMbps(string? raw)
    {
        // Examples: "100" gives 100, "12 Gbps" gives 12000, and "1 bps" gives 1 after the floor
        // below.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var clean = raw.Trim().ToLowerInvariant();
        // Pull the leading number out, handling forms like "1.5 Mbps" and "100".
        int end = 0;
        while (end < clean.Length && (char.IsDigit(clean[end]) || clean[end] == '.')) end++;
        // The number part is any leading run of digits and dots, so "-5" and "Mbps" stop here, and
        // "1.2.3" gets past this check but fails TryParse.
        if (end == 0) return null;
        if (!double.TryParse(clean[..end], NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) return null;
        // The unit is whatever follows the number, trimmed and lowercased, so "100Mbps", "100 M"
        // and "100 mbps" all match.
        var unit = clean[end..].Trim();
        double bps = unit switch
        {
            "mbps" or "m" or "" => n,
            "kbps" or "k" => n / 1000,
            "gbps" or "g" => n * 1000,
            "bps" or "b" => n / 1_000_000,
            _ => -1,
        };
        if (bps < 0) return null;
        // Math.Round rounds halves to even, so 2.5 gives 2 and 1.5 gives 2. "500 kbps" is 0.5,
        // which rounds to 0 and is lifted to 1.
        return Math.Max(1, (int)Math.Round(bps));
    }

    /// <summary>Builds the sing-box <c>transport</c> object from a <see cref="Xray.StreamSettings"/>.
    /// Null return means the profile has no transport block.</summary>
    private static JsonObject? TransportNode(Xray.StreamSettings s) => s.Network switch
    {
        Xray.Transport.Ws when s.Ws is not null => WsTransport(s.Ws),
        Xray.Transport.Grpc when s.Grpc is not null => GrpcTransport(s.Grpc),
        Xray.Transport.HttpUpgrade when s.HttpUpgrade is not null => HttpUpgradeTransport(s.HttpUpgrade),
        Xray.Transport.Http or Xray.Transport.H2 => new JsonObject { ["type"] = "http" },
        Xray.Transport.Quic => new JsonObject { ["type"] = "quic" },
        _ => null,
    };

    /// <summary>sing-box <c>httpupgrade</c> transport with path and optional host.</summary>
    private static JsonObject HttpUpgradeTransport(Xray.WsSettings hu)
    {
        // httpupgrade reuses the WsSettings shape; only its path and host are read.
        var inner = new JsonObject
        {
            ["type"] = "httpupgrade",
            ["path"] = hu.Path,
        };
        if (!string.IsNullOrEmpty(hu.Host)) inner["host"] = hu.Host;
        return inner;
    }

    /// <summary>WebSocket transport: path plus a headers object holding the custom headers in
    /// ordinal key order and the Host header.</summary>
    private static JsonObject WsTransport(Xray.WsSettings w)
    {
        var inner = new JsonObject
        {
            ["type"] = "ws",
            ["path"] = w.Path,
        };

        var hasHost = !string.IsNullOrEmpty(w.Host);
        var hasHeaders = w.Headers is { Count: > 0 };
        // The headers object is written only when there is a Host or at least one custom header.
        if (hasHost || hasHeaders)
        {
            var headers = new JsonObject();
            if (hasHeaders)
            {
                // Ordinal key order keeps the output identical across runs for the same headers.
                foreach (var (k, v) in w.Headers!.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                {
                    headers[k] = v;
                }
            }

            // Host is written after the custom headers, so it replaces a custom header spelled
            // exactly "Host".
            if (hasHost)
            {
                headers["Host"] = w.Host;
            }

            inner["headers"] = headers;
        }
        return inner;
    }

    /// <summary>gRPC transport with optional keepalive timeouts and permit-without-stream.</summary>
    private static JsonObject GrpcTransport(Xray.GrpcSettings g)
    {
        var inner = new JsonObject
        {
            ["type"] = "grpc",
            ["service_name"] = g.ServiceName,
        };

        // Zero or negative timeouts are left out, leaving sing-box's defaults in place.
        if (g.IdleTimeoutSeconds > 0)
        {
            inner["idle_timeout"] = $"{g.IdleTimeoutSeconds}s";
        }

        if (g.HealthCheckTimeoutSeconds > 0)
        {
            inner["ping_timeout"] = $"{g.HealthCheckTimeoutSeconds}s";
        }

        if (g.PermitWithoutStream)
        {
            inner["permit_without_stream"] = true;
        }

        return inner;
    }

    /// <summary>sing-box top-level <c>tls</c> object from a <see cref="Xray.StreamSettings"/>.
    /// Reality takes precedence over a generic Tls block.</summary>
    private static JsonObject? TlsNode(Xray.StreamSettings s)
    {
        // Security None drops TLS even when Reality or Tls settings are present.
        if (s.Security == Xray.Security.None)
        {
            return null;
        }

        var tls = new JsonObject
        {
            ["enabled"] = true,
        };

        // Reality wins whenever its settings exist, whatever s.Security says; any s.Tls values
        // (ALPN, insecure, ECH) are then ignored.
        if (s.Reality is not null)
        {
            tls["server_name"] = s.Reality.ServerName;
            // Reality always gets a uTLS block; an empty fingerprint falls back to "chrome".
            tls["utls"] = new JsonObject
            {
                ["enabled"] = true,
                ["fingerprint"] = string.IsNullOrEmpty(s.Reality.Fingerprint) ? "chrome" : s.Reality.Fingerprint,
            };
            var reality = new JsonObject
            {
                ["enabled"] = true,
                ["public_key"] = s.Reality.PublicKey,
            };
            if (!string.IsNullOrEmpty(s.Reality.ShortId))
            {
                reality["short_id"] = s.Reality.ShortId;
            }
            tls["reality"] = reality;
            return tls;
        }

        if (s.Tls is not null)
        {
            tls["server_name"] = s.Tls.ServerName;
            if (s.Tls.AllowInsecure)
            {
                tls["insecure"] = true;
            }

            // ECH (Encrypted ClientHello) client config: the base64 list is converted to PEM lines.
            if (!string.IsNullOrWhiteSpace(s.Tls.EchConfigList))
            {
                // When the conversion returns null, ECH is still enabled but has no config list.
                var echConfig = Xray.CertPin.EchBase64ToPem(s.Tls.EchConfigList);
                var echNode = new JsonObject { ["enabled"] = true };
                if (echConfig is not null)
                {
                    echNode["config"] = new JsonArray(echConfig.Select(l => (JsonNode)l).ToArray());
                }
                tls["ech"] = echNode;
            }

            if (s.Tls.Alpn is { Count: > 0 } alpns)
            {
                var arr = new JsonArray();
                foreach (var a in alpns)
                {
                    arr.Add(a);
                }
                tls["alpn"] = arr;
            }
            // Unlike Reality, plain TLS gets uTLS only when a fingerprint is set.
            if (!string.IsNullOrEmpty(s.Tls.Fingerprint))
            {
                tls["utls"] = new JsonObject
                {
                    ["enabled"] = true,
                    ["fingerprint"] = s.Tls.Fingerprint,
                };
            }
            return tls;
        }

        // Security is set but there are neither Reality nor Tls settings, so TLS is enabled with
        // no server name.
        return tls;
    }

    private static JsonObject DirectOutbound() => new()
    {
        ["type"] = OutboundDirect,
        ["tag"] = OutboundDirect,
        // Resolve direct-bound hostnames with the local resolver rather than the encrypted upstream.
        ["domain_resolver"] = DnsServerLocal,
    };

    /// <summary>Outbound for the block rules.</summary>
    private static JsonObject BlockOutbound() => new()
    {
        ["type"] = OutboundBlock,
        ["tag"] = OutboundBlock,
    };

    /// <summary>DNS section. Two servers: the <see cref="DnsServerProxy"/> server, which is an
    /// encrypted upstream routed through the proxy outbound when <paramref name="dnsEndpoint"/> is set
    /// and a local server otherwise, and a <c>local</c> server (<see cref="DnsServerLocal"/>).
    /// <c>final</c> is the <see cref="DnsServerProxy"/> server.</summary>
    private static JsonObject BuildDns(string? dnsEndpoint)
    {
        var servers = new JsonArray();
        // A null, empty or whitespace endpoint counts as none.
        if (string.IsNullOrWhiteSpace(dnsEndpoint))
        {
            // No encrypted upstream: keep a single local server tagged as the proxied DoH so the
            // rest of the route rules that reference DnsServerProxy still resolve.
            servers.Add(new JsonObject
            {
                ["type"] = DnsServerLocal,
                ["tag"] = DnsServerProxy,
            });
        }
        else
        {
            // The encrypted resolver is detoured through the vpn outbound, so its queries leave
            // through the proxy.
            servers.Add(BuildDnsServer(DnsServerProxy, dnsEndpoint, OutboundVpn));
        }

        // Every outbound's domain_resolver names this server, so proxy server hostnames are
        // resolved here and not through the tunnel they need.
        servers.Add(new JsonObject
        {
            ["type"] = DnsServerLocal,
            ["tag"] = DnsServerLocal,
        });

        // Queries that match no DNS rule go to DnsServerProxy. Only IPv4 answers are requested,
        // which matches the TUN adapter having only an IPv4 address.
        return new JsonObject
        {
            ["servers"] = servers,
            ["final"] = DnsServerProxy,
            ["strategy"] = "ipv4_only",
            ["disable_cache"] = false,
        };
    }

    /// <summary>Maps a DNS endpoint URL into the sing-box server shape: <c>https://host[/path]</c>
    /// → <c>https</c>, <c>h3://host[/path]</c> → <c>h3</c>, <c>tls://host</c> → <c>tls</c>,
    /// <c>quic://host</c> → <c>quic</c>, anything else (including a bare <c>host</c> or
    /// <c>udp://host</c>) → <c>udp</c>. <c>detour</c> routes the resolver traffic through
    /// whichever outbound the caller wants the upstream behind.</summary>
    private static JsonObject BuildDnsServer(string tag, string endpoint, string detour)
    {
        // Only surrounding whitespace is removed. Schemes are matched case-insensitively; hosts
        // and paths are kept as typed.
        var value = endpoint.Trim();
        var node = new JsonObject
        {
            ["tag"] = tag,
            ["detour"] = detour,
        };

        if (TryParseScheme(value, out var scheme, out var rest))
        {
            switch (scheme)
            {
                case "https":
                {
                    SplitHostPath(rest, out var host, out var path);
                    node["type"] = "https";
                    node["server"] = host;
                    if (!string.IsNullOrEmpty(path))
                    {
                        node["path"] = path;
                    }
                    return node;
                }
                case "h3":
                {
                    SplitHostPath(rest, out var host, out var path);
                    node["type"] = "h3";
                    node["server"] = host;
                    if (!string.IsNullOrEmpty(path))
                    {
                        node["path"] = path;
                    }
                    return node;
                }
                case "tls":
                {
                    node["type"] = "tls";
                    node["server"] = HostOnly(rest);
                    return node;
                }
                case "quic":
                {
                    node["type"] = "quic";
                    node["server"] = HostOnly(rest);
                    return node;
                }
            }
        }

        // Reached when there is no scheme or an unrecognised one; what follows any scheme becomes
        // the server.
        node["type"] = "udp";
        node["server"] = rest;
        return node;
    }

    private static bool TryParseScheme(string s, out string scheme, out string rest)
    {
        var sep = s.IndexOf("://", StringComparison.Ordinal);
        // A string starting with "://" has an empty scheme and is treated as having none.
        if (sep <= 0)
        {
            scheme = string.Empty;
            rest = s;
            return false;
        }
        scheme = s[..sep].ToLowerInvariant();
        rest = s[(sep + 3)..];
        return true;
    }

    private static void SplitHostPath(string s, out string host, out string path)
    {
        var slash = s.IndexOf('/');
        if (slash < 0)
        {
            host = s;
            path = string.Empty;
            return;
        }
        host = s[..slash];
        // The path keeps its leading slash and everything after it, including any query string.
        path = s[slash..];
    }

    private static string HostOnly(string s)
    {
        var slash = s.IndexOf('/');
        return slash < 0 ? s : s[..slash];
    }

    private static JsonObject BuildRoute(Vpn.RoutingMode mode, bool geoIpAvailable, bool geoSiteAvailable, IReadOnlyList<string>? splitBypassDomains, IReadOnlyList<string>? splitBypassIps, IReadOnlyList<string>? splitBypassApps, bool routingInXray = false, string? xrayExePath = null, Action<string>? onNote = null)
    {
        // sing-box applies route rules in order, and the first match wins. Sniffing goes first so
        // the domain rules below can match sniffed hostnames. Every bypass rule sits ahead of the
        // geo rules, and anything unmatched reaches final.
        var rules = new JsonArray
        {
            new JsonObject { ["action"] = "sniff" },
        };
        // Without Xray routing, DNS traffic is hijacked into sing-box's own resolver; when Xray
        // owns the rules, DNS is sent to the vpn outbound instead.
        if (!routingInXray)
        {
            // Sniffed DNS traffic is answered by the servers built in BuildDns.
            rules.Add(new JsonObject
            {
                ["protocol"] = "dns",
                ["action"] = "hijack-dns",
            });
        }
        else
        {
            rules.Add(new JsonObject
            {
                ["protocol"] = "dns",
                ["outbound"] = OutboundVpn,
            });
        }

        // App rules precede domain and IP rules, so a bypassed app goes direct whatever it
        // connects to.
        if (splitBypassApps is { Count: > 0 })
        {
            var (paths, names) = SplitAppRules(splitBypassApps);
            if (paths.Count > 0)
            {
                var arr = new JsonArray();
                foreach (var p in paths)
                {
                    arr.Add(p);
                }
                rules.Add(new JsonObject { ["process_path"] = arr, ["outbound"] = OutboundDirect });
            }
            if (names.Count > 0)
            {
                var arr = new JsonArray();
                foreach (var n in names)
                {
                    arr.Add(n);
                }
                rules.Add(new JsonObject { ["process_name"] = arr, ["outbound"] = OutboundDirect });
            }
        }

        // ForProfile supplies this path only when an xray bridge is in use.
        if (!string.IsNullOrWhiteSpace(xrayExePath))
        {
            // Keep the xray bridge process itself off the tunnel so its upstream connection does
            // not loop back into the TUN.
            rules.Add(new JsonObject
            {
                ["process_path"] = new JsonArray { xrayExePath },
                ["outbound"] = OutboundDirect,
            });
        }

        // Both lists arrive as null when routing is in Xray.
        var (bypassDomains, bypassIps) = Vpn.BypassEntry.Split(splitBypassDomains, splitBypassIps);
        var domainMatchers = Vpn.BypassEntry.SingBoxDomainMatchers(bypassDomains, onNote);
        // Null means there are no usable domain entries, so no rule is added.
        if (domainMatchers is not null)
        {
            domainMatchers["outbound"] = OutboundDirect;
            rules.Add(domainMatchers);
        }

        var customCidrs = Vpn.BypassEntry.SingBoxCidrs(bypassIps, onNote);
        if (customCidrs.Count > 0)
        {
            var arr = new JsonArray();
            foreach (var cidr in customCidrs)
            {
                arr.Add(cidr);
            }
            rules.Add(new JsonObject { ["ip_cidr"] = arr, ["outbound"] = OutboundDirect });
        }
        // Private network ranges go direct in every mode, after any user bypass rules.
        rules.Add(new JsonObject { ["ip_cidr"] = PrivateCidrs(), ["outbound"] = OutboundDirect });

        var ruleSets = new JsonArray();

        void UseGeoIpRu()
        {
            rules.Add(new JsonObject
            {
                ["rule_set"] = new JsonArray(Vpn.GeoAssets.GeoIpRuleSetTag),
                ["outbound"] = OutboundDirect,
            });
            ruleSets.Add(new JsonObject
            {
                ["type"] = "local",
                ["tag"] = Vpn.GeoAssets.GeoIpRuleSetTag,
                ["format"] = "binary",
                ["path"] = Path.Combine(Vpn.GeoAssets.DefaultDir, Vpn.GeoAssets.GeoIpFile),
            });
        }

        void UseGeoSiteRu()
        {
            rules.Add(new JsonObject
            {
                ["rule_set"] = new JsonArray(Vpn.GeoAssets.GeoSiteRuleSetTag),
                ["outbound"] = OutboundDirect,
            });
            ruleSets.Add(new JsonObject
            {
                ["type"] = "local",
                ["tag"] = Vpn.GeoAssets.GeoSiteRuleSetTag,
                ["format"] = "binary",
                ["path"] = Path.Combine(Vpn.GeoAssets.DefaultDir, Vpn.GeoAssets.GeoSiteFile),
            });
        }

        // WhitelistVpn uses only the geoip list even when geosite data exists, and unlisted modes
        // behave like AllVpn.
        switch (mode)
        {
            case Vpn.RoutingMode.BypassRu:
                if (geoIpAvailable) UseGeoIpRu();
                if (geoSiteAvailable) UseGeoSiteRu();
                break;
            case Vpn.RoutingMode.WhitelistVpn:
                if (geoIpAvailable) UseGeoIpRu();
                break;
            case Vpn.RoutingMode.AllVpn:
            default:
                break;
        }

        // Hostnames without an explicit resolver are resolved through the DnsServerProxy server.
        var route = new JsonObject
        {
            ["rules"] = rules,
            ["auto_detect_interface"] = true,
            ["default_domain_resolver"] = new JsonObject { ["server"] = DnsServerProxy },
            ["final"] = OutboundVpn,
        };
        // rule_set is written only when a geo rule was added, because those rules name their set
        // by tag.
        if (ruleSets.Count > 0)
        {
            route["rule_set"] = ruleSets;
        }
        return route;
    }

    /// <summary>Splits process-bypass entries into process_path patterns (entries starting with a
    /// drive letter or a UNC prefix) and process_name patterns (everything else).</summary>
    private static (List<string> Paths, List<string> Names) SplitAppRules(IReadOnlyCollection<string> entries)
    {
        var paths = new List<string>();
        var names = new List<string>();
        foreach (var raw in entries)
        {
            // Blank entries are skipped.
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            var entry = raw.Trim();
            // e.g. "C:\\Apps\\x.exe", "D:/x.exe" and "\\\\host\\share\\x.exe" count as paths,
            // while "x.exe", "C:" and "apps\\x.exe" count as names.
            var isPath = (entry.Length >= 3 && entry[1] == ':' && (entry[2] == '\\' || entry[2] == '/'))
                || entry.StartsWith("\\\\", StringComparison.Ordinal);
            if (isPath)
            {
                paths.Add(entry);
            }
            else
            {
                names.Add(entry);
            }
        }
        return (paths, names);
    }

    /// <summary>Cache DB location under the machine-wide <c>%ProgramData%</c>, in a folder named after
    /// the adapter. The directory is created on demand.</summary>
    private static string CacheFilePath()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            TunInterfaceName,
            "cache");
        // A failure to create the directory is ignored, and the path is returned either way.
        try { Directory.CreateDirectory(dir); } catch { }
        return Path.Combine(dir, "sing-box-cache.db");
    }
}
