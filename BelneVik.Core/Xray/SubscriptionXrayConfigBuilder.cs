/*
 * Builds the xray JSON config for a subscription from an optional template object, an optional
 * Happ routing profile, a proxy profile and user bypass lists. The template is parsed and trimmed,
 * and its outbounds are de-duplicated. A server outbound is taken from it or built from the
 * profile. The app's own SOCKS inbound, utility outbounds, routing rules and DNS block are then
 * added. Every dropped or changed template piece is written to a notes list, which is returned
 * with the JSON and two flags. Inspect answers the same two flag questions without building
 * anything.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BelneVik.Core.Subscription;
using BelneVik.Core.Vpn;

namespace BelneVik.Core.Xray;

/// <summary>Конфиг xray по шаблону подписки (формат JSON конфигов Happ).</summary>
/// <remarks>
/// Шаблон разбирается с проверками (дубли исходящих, правила маршрутизации, списки гео-данных и балансировщики);
/// к нему добавляются свой SOCKS-входящий, исходящие direct/block/dns, профиль маршрутизации Happ (сайты
/// прямо/через VPN/блокировка, свой DNS) и пользовательские сайты из обходов.
/// </remarks>
public static class SubscriptionXrayConfigBuilder
{
    /// <summary>
    /// Tag given to the single SOCKS inbound; the port-53 rule matches traffic by this tag.
    /// </summary>
    public const string InboundTag = "socks-in";

    /// <summary>Свои теги исходящих, чтобы не пересекаться с исходящими шаблона.</summary>
    public const string DirectTag = "ixrenix-direct";
    /// <summary>
    /// Added only when the template has no outbound with this exact tag.
    /// </summary>
    public const string BlockTag = "ixrenix-block";
    public const string DnsOutTag = "ixrenix-dns";

    /// <summary>Собрать конфиг. <paramref name="geoHas"/> — проверка, что в файле гео-данных есть такой код:
    /// шаблонные правила со списками, которых там нет, убираются.</summary>
    public static SubscriptionXrayConfig Build(
        IProxyProfile profile, string? envelopeJson, string? happRoutingJson, SocksInbound inbound,
        Func<string, string, bool> geoHas, string? fallbackDnsEndpoint = null,
        RoutingMode fallbackRoutingMode = RoutingMode.AllVpn,
        IReadOnlyList<string>? userBypassDomains = null, IReadOnlyList<string>? userBypassIps = null)
    {
        // Collects readable messages about everything skipped or corrected; it is returned to the
        // caller inside the result.
        List<string> notes = [];
        // A missing, invalid or non-object template gives an empty root, so the build continues
        // from the profile alone.
        JsonObject root = ParseObject(envelopeJson, "шаблон подписки", notes) ?? new JsonObject();
        var happ = HappRoutingProfile.TryParse(happRoutingJson);
        if (!string.IsNullOrWhiteSpace(happRoutingJson) && happ is null) notes.Add("профиль маршрутизации Happ не разобран — пропущен");

        // Must run before DroppedTopLevel removes "inbounds", because the sniffing block is read
        // from the template inbounds.
        JsonObject sniffing = TemplateSniffing(root);
        // поля шаблона, которые приложение задаёт само или которые не нужны
        foreach (string key in DroppedTopLevel) root.Remove(key);

        if (root["outbounds"] is not JsonArray outbounds)
        {
            outbounds = [];
            root["outbounds"] = outbounds;
        }
        // xray не принимает два исходящих с одинаковым тегом — оставляем один (серверный, если есть)
        DropDuplicateTags(outbounds, notes);
        // Runs after de-duplication, so a server outbound that shared a tag with others is still
        // counted. No server outbound at all means one is built from the profile link.
        if (outbounds.OfType<JsonObject>().All(o => !IsServerOutbound(o)))
        {
            if (envelopeJson is not null) notes.Add("в шаблоне нет исходящего сервера — он собран из ссылки");
            JsonArray profileOutbounds = XrayConfigBuilder.ProfileOutbounds(profile);
            // Walking backwards and inserting at index 0 keeps the profile order ahead of the
            // template outbounds: [A, B] gives B first, then A in front of it. Each node is
            // detached before insertion because a JsonNode can have only one parent.
            for (int i = profileOutbounds.Count - 1; i >= 0; i--)
            {
                JsonNode? outbound = profileOutbounds[i];
                profileOutbounds.RemoveAt(i);
                outbounds.Insert(0, outbound);
            }
        }

        // A server outbound tagged "proxy" is preferred; otherwise the first server outbound in
        // array order is used.
        JsonObject server = outbounds.OfType<JsonObject>().FirstOrDefault(o => IsServerOutbound(o) && Str(o["tag"]) == "proxy")
            ?? outbounds.OfType<JsonObject>().First(IsServerOutbound);
        if (string.IsNullOrWhiteSpace(Str(server["tag"]))) server["tag"] = "proxy";
        string proxyTag = Str(server["tag"])!;
        // Must come after the tag is settled. proxyTag is used later for the DNS dialer, Happ
        // proxy sites and mode rules.
        AddKeepalive(server);

        // The tag set is built after de-duplication. If the template already owns a tag such as
        // ixrenix-direct, AddOutbound keeps the template's outbound and adds nothing.
        HashSet<string> tags = new(StringComparer.Ordinal);
        // Only string tags are collected. They serve for AddOutbound's duplicate check and as the
        // set SanitizeRule resolves rule targets against.
        foreach (var o in outbounds.OfType<JsonObject>())
        {
            string? tag = Str(o["tag"]);
            if (!string.IsNullOrEmpty(tag)) tags.Add(tag);
        }
        AddOutbound(outbounds, tags, DirectTag, new JsonObject { ["protocol"] = "freedom" });
        AddOutbound(outbounds, tags, BlockTag, new JsonObject { ["protocol"] = "blackhole" });
        // dns-исходящий: запросы A/AAAA перехватываются, остальные уходят как есть
        AddOutbound(outbounds, tags, DnsOutTag, new JsonObject
        {
            ["protocol"] = "dns",
            ["settings"] = new JsonObject { ["rules"] = new JsonArray(new JsonObject { ["action"] = "hijack", ["qType"] = "1,28" }, new JsonObject { ["action"] = "direct" }) },
            // соединения dns-исходящего идут через серверный исходящий
            ["streamSettings"] = new JsonObject { ["sockopt"] = new JsonObject { ["dialerProxy"] = proxyTag } },
        });

        // Every template inbound has already been removed, so this SOCKS inbound is the only one
        // in the config.
        JsonObject socks = XrayConfigBuilder.SocksInboundNode(inbound);
        socks["tag"] = InboundTag;
        // sniffing шаблона переносится на свой входящий
        socks["sniffing"] = sniffing;
        root["inbounds"] = new JsonArray(socks);

        if (root["routing"] is not JsonObject routing)
        {
            routing = new JsonObject();
            root["routing"] = routing;
        }
        // Template balancer tags; a template rule pointing at a balancerTag outside this set is
        // dropped.
        HashSet<string> balancers = new(StringComparer.Ordinal);
        if (routing["balancers"] is JsonArray templateBalancers)
            foreach (JsonObject b in templateBalancers.OfType<JsonObject>())
            {
                string? btag = Str(b["tag"]);
                if (!string.IsNullOrEmpty(btag)) balancers.Add(btag);
            }
        // A rules value that is not an array is treated as no template rules.
        var rules = routing["rules"] as JsonArray;
        JsonArray builtRules = [];
        // запросы на порт 53 — в dns-исходящий, раньше всех остальных правил
        builtRules.Add(new JsonObject { ["type"] = "field", ["inboundTag"] = new JsonArray(InboundTag), ["port"] = "53", ["outboundTag"] = DnsOutTag });
        // Counts every object rule in the template, including ones SanitizeRule later drops, so
        // userRules can be true even when no template rule survives.
        int templateRules = 0;
        if (rules is not null)
            foreach (JsonObject templateRule in rules.OfType<JsonObject>())
            {
                templateRules++;
                // Cloned because each template rule still belongs to the template array, and a
                // node with a parent cannot be added to builtRules.
                JsonObject rule = (JsonObject)templateRule.DeepClone();
                if (SanitizeRule(rule, tags, balancers, geoHas, notes, "шаблон")) builtRules.Add(rule);
            }
        // сайты из профиля Happ раньше пользовательских обходов
        if (happ is not null)
            foreach (string area in happ.RouteOrder)
            {
                // Any area name other than "block" or "proxy" falls to the direct branch. Areas
                // get rules in the order RouteOrder lists them, and xray matches the first rule
                // that fits.
                var (areaDomains, areaIps, areaTag) = area switch
                {
                    "block" => (happ.BlockSites, happ.BlockIp, BlockTag),
                    "proxy" => (happ.ProxySites, happ.ProxyIp, proxyTag),
                    _ => (happ.DirectSites, happ.DirectIp, DirectTag),
                };
                AddListRule(builtRules, "domain", areaDomains, areaTag, geoHas, notes, "профиль Happ");
                AddListRule(builtRules, "ip", areaIps, areaTag, geoHas, notes, "профиль Happ");
            }
        // When neither the template nor Happ brings rules, the app's routing mode decides instead.
        bool userRules = templateRules > 0 || happ?.HasRules == true;
        if (!userRules) AddModeRules(builtRules, fallbackRoutingMode, proxyTag, geoHas, notes);
        // User bypass entries are added after template, Happ and mode rules, so an earlier rule
        // for the same site takes precedence.
        var (bypassDomains, bypassIps) = BypassEntry.Split(userBypassDomains, userBypassIps);
        AddListRule(builtRules, "domain", XrayDomains(bypassDomains, notes), DirectTag, geoHas, notes, "ваши сайты");
        AddListRule(builtRules, "ip", bypassIps, DirectTag, geoHas, notes, "ваши адреса");
        // A closing catch-all sends any unmatched TCP/UDP traffic direct, rather than to xray's
        // default first outbound. It is added when Happ is not in global-proxy mode, or for the
        // whitelist fallback.
        if ((happ is not null && !happ.GlobalProxy) || (!userRules && fallbackRoutingMode == RoutingMode.WhitelistVpn))
            builtRules.Add(new JsonObject { ["type"] = "field", ["network"] = "tcp,udp", ["outboundTag"] = DirectTag });
        // This replaces the template's rules array; the surviving template rules are already
        // cloned into builtRules.
        routing["rules"] = builtRules;
        // A domainStrategy set by the template is kept; Happ's value, or else "IPOnDemand" for the
        // whitelist fallback (its geoip rules must see a named host's address) and "AsIs" for the
        // rest, is used only when it is absent.
        if (routing["domainStrategy"] is null)
            routing["domainStrategy"] = happ?.DomainStrategy
                ?? (!userRules && fallbackRoutingMode == RoutingMode.WhitelistVpn ? "IPOnDemand" : "AsIs");

        // Set whenever the config carries DNS servers from the template or Happ rather than the
        // app's fallback.
        bool happDns = false;
        if (root["dns"] is JsonObject dns && dns["servers"] is JsonArray dnsServers && dnsServers.Count > 0)
        {
            // May remove every server, so the count is checked again.
            SanitizeDnsServers(dnsServers, geoHas, notes);
            if (dnsServers.Count > 0)
            {
                happDns = true;
                // Happ's hosts and direct-site resolver are merged in only when template servers
                // survive.
                if (happ is not null) MergeHappDns(dns, happ, geoHas, notes);
            }
            else
            {
                notes.Add("все DNS-серверы шаблона отброшены — использую настройку приложения");
                root["dns"] = FallbackDns(fallbackDnsEndpoint);
            }
        }
        else if (happ?.RemoteDns is not null)
        {
            root["dns"] = HappDnsBlock(happ, geoHas, notes);
            happDns = true;
        }
        else root["dns"] = FallbackDns(fallbackDnsEndpoint);

        // The log block is always replaced: warning level, no access log.
        root["log"] = new JsonObject { ["loglevel"] = "warning", ["access"] = "none" };
        return new SubscriptionXrayConfig(root.ToJsonString(ProxyConfigCommon.WriteOptions), notes, userRules, happDns);
    }

    /// <summary>Без полной сборки: есть ли маршрутизация из шаблона или профиля Happ и свой DNS.</summary>
    public static (bool UserRouting, bool HappDns) Inspect(string? envelopeJson, string? happRoutingJson)
    {
        // Only parses and counts, without pruning. It can report rules or DNS servers that Build
        // would later discard as unusable.
        var happ = HappRoutingProfile.TryParse(happRoutingJson);
        // A null notes list means parse failures here are silent.
        JsonObject? root = ParseObject(envelopeJson, string.Empty, null);
        bool rules = root?["routing"] is JsonObject { } routing
                     && routing["rules"] is JsonArray { Count: > 0 };
        bool dns = root?["dns"] is JsonObject { } d
                   && d["servers"] is JsonArray { Count: > 0 };
        return (rules || happ?.HasRules == true, dns || happ?.RemoteDns is not null);
    }

    /// <summary>
    /// Only string JSON values give text; numbers, booleans, objects, arrays and null give null.
    /// </summary>
    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>
    /// Null for blank input, invalid JSON or a JSON value that is not an object; the last two add a
    /// note when notes is given.
    /// </summary>
    private static JsonObject? ParseObject(string? json, string what, List<string>? notes)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { if (JsonNode.Parse(json) is JsonObject o) return o; } catch (JsonException) { }
        notes?.Add(what + ": не JSON-объект — пропущен");
        return null;
    }

    /// <summary>
    /// An outbound counts as a server when its protocol is a non-empty string outside
    /// UtilityProtocols, compared case-insensitively.
    /// </summary>
    private static bool IsServerOutbound(JsonObject o)
        => Str(o["protocol"]) is { Length: > 0 } protocol && !UtilityProtocols.Contains(protocol);

    private static readonly HashSet<string> UtilityProtocols = new(StringComparer.OrdinalIgnoreCase) { "freedom", "blackhole", "dns", "loopback" };

    // поля шаблона, которые приложение задаёт само или которые не нужны
    private static readonly string[] DroppedTopLevel = ["remarks", "inbounds", "log", "api", "metrics"];

    /// <summary>
    /// After pruning, a rule needs at least one of these keys; otherwise it would match all traffic
    /// and it is dropped.
    /// </summary>
    private static readonly string[] MatcherKeys =
    [
        "domain", "domains", "ip", "port", "sourcePort", "network", "source", "sourceIP", "user",
        "inboundTag", "protocol", "attrs", "localIP", "localPort", "vlessRoute", "process",
    ];

    // ключи правил, значения которых могут ссылаться на гео-списки
    private static readonly string[] GeoListKeys = ["domain", "domains", "ip", "source", "sourceIP"];

    /// <summary>
    /// Only outbounds with a non-empty string tag are grouped, compared case-sensitively. Untagged
    /// outbounds are never removed here.
    /// </summary>
    private static void DropDuplicateTags(JsonArray outbounds, List<string> notes)
    {
        // ToList materialises the groups before outbounds is changed, so removals inside the loop
        // do not disturb the query.
        foreach (var group in outbounds.OfType<JsonObject>()
                     .Where(o => !string.IsNullOrEmpty(Str(o["tag"])))
                     .GroupBy(o => Str(o["tag"])!, StringComparer.Ordinal)
                     .Where(g => g.Count() > 1).ToList())
        {
            // The first server outbound in the group is kept, else the first one. For tag "proxy"
            // on [freedom, vless], vless stays and freedom is removed.
            JsonObject keep = group.FirstOrDefault(IsServerOutbound) ?? group.First();
            foreach (JsonObject o in group.Where(o => !ReferenceEquals(o, keep))) outbounds.Remove(o);
            notes.Add($"шаблон: исходящих с тегом «{group.Key}» несколько ({string.Join(", ", group.Select(o => Str(o["protocol"]) ?? "?"))}) — "
                      + $"оставлен {Str(keep["protocol"]) ?? "?"}, остальные убраны: xray не принимает повторяющиеся теги (поправьте шаблон)");
        }
    }

    /// <summary>Пользовательские сайты обхода в записи xray; неподходящие записи уходят в заметки.</summary>
    private static List<string> XrayDomains(IEnumerable<string> entries, List<string> notes)
    {
        List<string> domains = [];
        foreach (string entry in entries)
        {
            // Entries that ToXrayDomain rejects are noted with its error and left out. Bypass IPs
            // skip this step.
            string? domain = BypassEntry.ToXrayDomain(entry, out string? error);
            if (domain is not null) domains.Add(domain);
            else notes.Add($"ваши сайты: «{entry}» {error} — пропущено");
        }
        return domains;
    }

    private static void AddOutbound(JsonArray outbounds, HashSet<string> tags, string tag, JsonObject node)
    {
        // HashSet.Add returns false for an existing tag. The template outbound is then kept and
        // the new node is discarded.
        if (!tags.Add(tag)) return;
        node["tag"] = tag;
        outbounds.Add(node);
    }

    /// <summary>
    /// The sniffing block of the first template inbound that has one is cloned, since its original
    /// is removed along with the inbounds.
    /// </summary>
    private static JsonObject TemplateSniffing(JsonObject root)
    {
        if (root["inbounds"] is JsonArray inbounds)
            foreach (JsonObject inbound in inbounds.OfType<JsonObject>())
                if (inbound["sniffing"] is JsonObject sniffing) return (JsonObject)sniffing.DeepClone();
        // Default when the template has none: sniff HTTP, TLS and QUIC for routing only, without
        // rewriting the destination.
        return new JsonObject
        {
            ["enabled"] = true,
            ["destOverride"] = new JsonArray("http", "tls", "quic"),
            ["routeOnly"] = true,
        };
    }

    /// <summary>Серверному исходящему по TCP — keepalive, если шаблон его не задал.</summary>
    private static void AddKeepalive(JsonObject server)
    {
        // These protocols are skipped here, as are the UDP transports below.
        if (Str(server["protocol"]) is "hysteria" or "hysteria2" or "wireguard") return;
        if (server["streamSettings"] is not JsonObject stream)
        {
            stream = [];
            server["streamSettings"] = stream;
        }
        string? network = Str(stream["network"]);
        if (network is "kcp" or "mkcp" or "quic" or "hysteria") return;  // транспорты поверх UDP
        if (stream["sockopt"] is not JsonObject sockopt)
        {
            sockopt = [];
            stream["sockopt"] = sockopt;
        }
        // ??= keeps any keepalive values the template already set and fills only missing ones.
        sockopt["tcpKeepAliveIdle"] ??= XrayConfigBuilder.TcpKeepAliveIdleSec;
        sockopt["tcpKeepAliveInterval"] ??= XrayConfigBuilder.TcpKeepAliveIntervalSec;
    }

    /// <summary>Чинит правило: ссылка на исходящий — с точным совпадением регистра, на балансировщик — только
    /// существующий; убирает записи гео-списков, которых нет в файле. false — правило не годится.</summary>
    private static bool SanitizeRule(JsonObject rule, HashSet<string> tags, HashSet<string> balancers,
        Func<string, string, bool> geoHas, List<string> notes, string source)
    {
        // Computed before pruning, so notes name the rule as the template wrote it.
        string which = Describe(rule);
        // outboundTag wins over balancerTag when both are present.
        if (Str(rule["outboundTag"]) is { Length: > 0 } tag)
        {
            string? resolved = ResolveTag(tag, tags);
            if (resolved is null) { notes.Add($"{source}: правило «{which}» ведёт в несуществующий исходящий «{tag}» — пропущено"); return false; }
            if (resolved != tag) { notes.Add($"{source}: исходящего «{tag}» нет, есть «{resolved}» — правило «{which}» направлено туда (поправьте регистр в шаблоне)"); rule["outboundTag"] = resolved; }
        }
        else if (Str(rule["balancerTag"]) is { Length: > 0 } balancer)
        {
            if (!balancers.Contains(balancer)) { notes.Add($"{source}: правило «{which}» ведёт в несуществующий балансировщик «{balancer}» — пропущено"); return false; }
        }
        else { notes.Add($"{source}: правило «{which}» без исходящего — пропущено"); return false; }
        foreach (string key in GeoListKeys)
        {
            if (rule[key] is not JsonArray entries) continue;
            JsonArray kept = [];
            foreach (JsonNode? n in entries)
            {
                // Non-string entries are dropped without a note.
                if (Str(n) is not { } entry) continue;
                if (GeoAvailable(entry, geoHas)) kept.Add(entry);
                else notes.Add($"{source}: «{entry}» нет в базе гео-данных — убрано");
            }
            if (kept.Count == 0)
            {
                // If every listed entry was removed, the rule is dropped. Keeping it without that
                // condition would widen what it matches. An array that was already empty is
                // removed without dropping the rule.
                if (entries.Count > 0) { notes.Add($"{source}: правило «{which}» осталось без «{key}» — пропущено"); return false; }
                rule.Remove(key);
            }
            else rule[key] = kept;
        }
        if (!MatcherKeys.Any(k => rule[k] is not null)) { notes.Add($"{source}: правило «{which}» без условий — пропущено"); return false; }
        return true;
    }

    /// <summary>Исходящий по тегу с учётом регистра; опечатка только регистром исправляется, чужое имя — нет.</summary>
    internal static string? ResolveTag(string tag, IReadOnlyCollection<string> tags)
    {
        // An exact match comes first. Otherwise exactly one case-insensitive match is accepted:
        // "Proxy" against {"proxy"} gives "proxy", while against {"proxy", "PROXY"} it gives null.
        if (tags.Contains(tag)) return tag;
        List<string> sameName = tags.Where(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase)).ToList();
        return sameName.Count == 1 ? sameName[0] : null;
    }

    /// <summary>Есть ли в файле гео-данных список из записи geosite:/geoip:/ext: (атрибут после @ отбрасывается);
    /// прочие записи по файлу не проверяются.</summary>
    internal static bool GeoAvailable(string entry, Func<string, string, bool> geoHas)
    {
        // Strips an attribute suffix and spaces: "category-ru@cn" becomes "category-ru".
        static string Code(string s)
        {
            int at = s.IndexOf('@');
            return (at >= 0 ? s[..at] : s).Trim();
        }
        string value = entry.Trim();
        if (value.StartsWith("geosite:", StringComparison.OrdinalIgnoreCase))
        {
            string code = Code(value[8..]);
            return code.Length > 0 && geoHas(XrayGeoData.GeoSiteFile, code);
        }
        if (value.StartsWith("geoip:", StringComparison.OrdinalIgnoreCase))
        {
            // A leading "!" negates a geoip entry, so "geoip:!ru" is checked as "ru".
            string code = Code(value[6..].TrimStart('!'));
            return code.Length > 0 && geoHas(XrayGeoData.GeoIpFile, code);
        }
        if (value.StartsWith("ext:", StringComparison.OrdinalIgnoreCase))
        {
            string rest = value[4..];
            // The last colon splits the file name from the code: "ext:f.dat:x" checks code "x" in
            // file "f.dat". A colon at position 0 or none means no file name, so the entry is
            // refused.
            int colon = rest.LastIndexOf(':');
            if (colon <= 0) return false;
            string code = Code(rest[(colon + 1)..]);
            return code.Length > 0 && geoHas(rest[..colon], code);
        }
        // голый домен/IP и прочие записи — в файл не заглядываем
        return true;
    }

    /// <summary>
    /// Adds one field rule with all usable entries, trimmed. Nothing is added for an empty list or
    /// when every entry fails the geo check.
    /// </summary>
    private static void AddListRule(JsonArray rules, string key, IReadOnlyList<string> entries, string target,
        Func<string, string, bool> geoHas, List<string> notes, string source)
    {
        if (entries.Count == 0) return;
        JsonArray kept = [];
        foreach (string entry in entries)
        {
            if (GeoAvailable(entry, geoHas)) kept.Add(entry.Trim());
            else notes.Add($"{source}: «{entry}» нет в базе гео-данных — убрано");
        }
        if (kept.Count == 0) return;
        rules.Add(new JsonObject { ["type"] = "field", [key] = kept, ["outboundTag"] = target });
    }

    private static void AddModeRules(JsonArray rules, RoutingMode mode, string proxyTag, Func<string, string, bool> geoHas, List<string> notes)
    {
        // BypassRu sends Russian IPs and sites direct. WhitelistVpn proxies non-Russian IPs, sends
        // Russian IPs direct and relies on the catch-all direct rule in Build. Any other mode,
        // AllVpn included, adds no rules.
        switch (mode)
        {
            case RoutingMode.BypassRu:
                AddListRule(rules, "ip", ["geoip:ru"], DirectTag, geoHas, notes, "режим «Обход РФ»");
                AddListRule(rules, "domain", ["geosite:category-ru"], DirectTag, geoHas, notes, "режим «Обход РФ»");
                break;
            case RoutingMode.WhitelistVpn:
                AddListRule(rules, "ip", ["geoip:!ru"], proxyTag, geoHas, notes, "режим «Белый список»");
                AddListRule(rules, "ip", ["geoip:ru"], DirectTag, geoHas, notes, "режим «Белый список»");
                break;
        }
    }

    /// <summary>Короткое человекочитаемое описание правила для заметок шаблона.</summary>
    private static string Describe(JsonObject rule)
    {
        // The first key present in this order describes the rule. An array shows its first item
        // and a count of the rest, so ["a","b","c"] gives "domain: a" plus "ещё 2".
        foreach (string key in new[] { "domain", "ip", "protocol", "port", "network", "inboundTag" })
        {
            JsonNode? node = rule[key];
            if (node is JsonArray { Count: > 0 } list)
                return key + ": " + Str(list[0]) + (list.Count > 1 ? $" и ещё {list.Count - 1}" : "");
            if (node is JsonValue) return $"{key}: {node}";
        }
        return "без условий";
    }

    /// <summary>Списки гео-данных в DNS-серверах шаблона: записи, которых нет в файле, убираются; сервер,
    /// оставшийся без списка, пропускается.</summary>
    private static void SanitizeDnsServers(JsonArray servers, Func<string, string, bool> geoHas, List<string> notes)
    {
        // Walks backwards so RemoveAt does not shift servers not yet visited. Plain string servers
        // are left untouched.
        for (int i = servers.Count - 1; i >= 0; i--)
        {
            if (servers[i] is not JsonObject server) continue;
            foreach (string key in new[] { "domains", "expectIPs", "expectedIPs", "unexpectedIPs" })
            {
                // These keys may hold geo lists; each is pruned the same way.
                if (server[key] is not JsonArray list || list.Count == 0) continue;
                JsonArray kept = [];
                foreach (JsonNode? n in list)
                {
                    if (Str(n) is { } e && GeoAvailable(e, geoHas)) kept.Add(e);
                    else notes.Add($"DNS шаблона: «{Str(n)}» нет в базе гео-данных — убрано");
                }
                if (kept.Count == 0)
                {
                    notes.Add($"DNS шаблона: сервер {Str(server["address"])} остался без «{key}» — пропущен");
                    servers.RemoveAt(i);
                    // The server is gone, so its remaining keys are not checked.
                    break;
                }
                server[key] = kept;
            }
        }
    }

    /// <summary>Свой DNS Happ дополняется к DNS шаблона: домашние имена (hosts) и резолвер, в обход VPN,
    /// для прямых сайтов.</summary>
    private static void MergeHappDns(JsonObject dns, HappRoutingProfile happ, Func<string, string, bool> geoHas, List<string> notes)
    {
        // Template hosts entries win over Happ entries with the same name. A new hosts object is
        // created when the template has none.
        JsonObject hosts = dns["hosts"] as JsonObject ?? [];
        foreach (var (host, address) in happ.DnsHosts)
            if (hosts[host] is null) hosts[host] = address;
        var servers = (JsonArray)dns["servers"]!;
        // A domestic resolver is added only when no template server already has its own domain
        // list.
        if (!servers.OfType<JsonObject>().Any(s => s["domains"] is JsonArray))
        {
            JsonObject? domestic = DomesticServer(happ, hosts, geoHas, notes);
            if (domestic is not null) { servers.Add(domestic); notes.Add("DNS: для прямых сайтов из профиля Happ добавлен его домашний резолвер"); }
        }
        // A hosts object created above is attached only when it gained entries. The template's own
        // object is already attached, since its Parent is set.
        if (hosts.Count > 0 && hosts.Parent is null) dns["hosts"] = hosts;
    }

    private static JsonObject HappDnsBlock(HappRoutingProfile happ, Func<string, string, bool> geoHas, List<string> notes)
    {
        JsonObject hosts = [];
        foreach (var (host, address) in happ.DnsHosts) hosts[host] = address;
        // The remote resolver comes first, with no domain list, so it serves every name the
        // domestic one does not claim.
        JsonArray servers = [DnsAddress(happ.RemoteDns!, false, hosts, notes)];
        JsonObject? domestic = DomesticServer(happ, hosts, geoHas, notes);
        if (domestic is not null) servers.Add(domestic);
        JsonObject dns = new() { ["servers"] = servers };
        if (hosts.Count > 0) dns["hosts"] = hosts;
        return dns;
    }

    /// <summary>Резолвер, в обход VPN, для прямых сайтов профиля Happ; без них — и без этого сервера.</summary>
    private static JsonObject? DomesticServer(HappRoutingProfile happ, JsonObject hosts, Func<string, string, bool> geoHas, List<string> notes)
    {
        // Returns null without a domestic DNS setting, or when no Happ direct site passes the geo
        // check. Happ direct sites are trimmed and used as the server's domain list.
        if (happ.DomesticDns is null) return null;
        JsonArray domains = [];
        foreach (string suffix in happ.DirectSites)
            if (GeoAvailable(suffix, geoHas)) domains.Add(suffix.Trim());
        if (domains.Count == 0) return null;
        // skipFallback keeps this resolver to its listed domains only.
        return new JsonObject { ["address"] = DnsAddress(happ.DomesticDns, true, hosts, notes), ["domains"] = domains, ["skipFallback"] = true };
    }

    /// <summary>dns.* профиля Happ — адрес xray: DoH-сервер (хост с известным IP дополняется в hosts),
    /// «+local» — запрос напрямую; DoT в xray нет — опрос по TCP.</summary>
    private static string DnsAddress(HappDns d, bool local, JsonObject hosts, List<string> notes)
    {
        switch (d.Type.ToUpperInvariant())
        {
            case "DOH" when d.Domain is { } doh:
                string url = doh.Contains("://") ? doh : "https://" + doh.TrimEnd('/') + "/dns-query";
                if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
                {
                    // The known IP is pinned in hosts only for a DNS host name not already mapped,
                    // so the DoH host can be reached without first resolving it.
                    if (d.Ip is { } ip && Uri.CheckHostName(uri.Host) == UriHostNameType.Dns && hosts[uri.Host] is null) hosts[uri.Host] = ip;
                    return local ? "https+local://" + url[(url.IndexOf("://", StringComparison.Ordinal) + 3)..] : url;
                }
                break;
        }
        // Non-DoH types and unparsable DoH addresses end here. The IP is preferred over the
        // domain, and the constant is used when neither is set.
        string host = d.Ip ?? d.Domain ?? "1.1.1.1";
        if (d.Type.ToUpperInvariant() == "DOT")
        {
            notes.Add("DNS профиля Happ: DoT в xray нет — " + host + " опрашивается по TCP");
            return local ? "tcp+local://" + host : "tcp://" + host;
        }
        // Any other type gives the bare host, or tcp+local for the domestic server.
        return local ? "tcp+local://" + host : host;
    }

    /// <summary>DNS из настроек приложения: свой сервер или системный.</summary>
    private static JsonObject FallbackDns(string? endpoint)
        => string.IsNullOrWhiteSpace(endpoint) ? XrayConfigBuilder.SystemDns() : XrayConfigBuilder.CustomDns(endpoint);
}
