/*
 * Builds a read-only summary of the routing a subscription carries, merging rules from the
 * subscription envelope with an optional happ routing profile. From first asks
 * SubscriptionXrayConfigBuilder.Inspect whether the subscription decides routing or DNS, and
 * returns None if it decides neither. Otherwise it maps outbound tags to protocols, resolves each
 * rule's outboundTag against those tags, and files the rule's entries into the direct, proxy or
 * block list. Happ profile lists are then appended to the same lists. Parse, Str and Add turn
 * malformed JSON and non-string nodes into skips and drop blanks and case-insensitive duplicates.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BelneVik.Core.Subscription;

namespace BelneVik.Core.Xray;

/// <summary>
/// Итоги маршрутизации, унаследованной от подписки: <c>DECIDES_ROUTING</c>/<c>DECIDES_DNS</c>
/// и три списка «напрямую / через защиту / заблокировать», извлечённые из конверта подписки
/// и профиля <c>happ://routing/</c>.
/// </summary>
public sealed record SubscriptionRoutingSummary(
    bool DecidesRouting,
    bool DecidesDns,
    IReadOnlyList<string> Direct,
    IReadOnlyList<string> Proxy,
    IReadOnlyList<string> Block)
{
    /// <summary>Подписка без собственной маршрутизации (простой список серверов).</summary>
    public static readonly SubscriptionRoutingSummary None =
        new(false, false, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());

    /// <summary>Есть ли хотя бы одна запись в любом из трёх списков.</summary>
    public bool HasEntries => Direct.Count + Proxy.Count + Block.Count > 0;

    /// <summary>
    /// Разбирает конверт подписки (<paramref name="envelopeJson"/>) и профиль
    /// <c>happ://routing/</c> устойчиво к неполноте: отсутствующие или нестроковые узлы
    /// пропускаются, а не роняют разбор.
    /// </summary>
    /// <param name="envelopeJson">Тело конверта подписки с <c>outbounds</c> и <c>routing.rules</c>.</param>
    /// <param name="happRoutingJson">Содержимое <c>happ://routing/</c>-профиля, если подписка
    /// его несёт.</param>
    public static SubscriptionRoutingSummary From(string? envelopeJson, string? happRoutingJson)
    {
        (bool decidesRouting, bool decidesDns) =
            SubscriptionXrayConfigBuilder.Inspect(envelopeJson, happRoutingJson);
        // Even an envelope full of rules yields empty lists here unless at least one of the two
        // flags is set.
        if (!decidesRouting && !decidesDns)
        {
            return None;
        }

        List<string> direct = new();
        List<string> proxy = new();
        List<string> block = new();

        JsonObject? root = Parse(envelopeJson);
        if (root is not null)
        {
            // Tags compare case-sensitively, and a repeated tag overwrites the earlier entry, so
            // the last outbound with that tag decides its protocol. A missing protocol is stored
            // as an empty string.
            Dictionary<string, string> outboundTags = new(StringComparer.Ordinal);
            if (root["outbounds"] is JsonArray outbounds)
            {
                foreach (JsonObject o in outbounds.OfType<JsonObject>())
                {
                    string? tag = Str(o["tag"]);
                    if (tag is { Length: > 0 })
                    {
                        outboundTags[tag] = (Str(o["protocol"]) ?? string.Empty).ToLowerInvariant();
                    }
                }
            }

            if (root["routing"] is JsonObject routing
                && routing["rules"] is JsonArray rules)
            {
                foreach (JsonObject rule in rules.OfType<JsonObject>())
                {
                    string? rawTag = Str(rule["outboundTag"]);
                    if (rawTag is not { Length: > 0 })
                    {
                        continue;
                    }

                    // A null result means the rule points at no known outbound, so the rule is
                    // skipped. The indexer below expects the returned tag to be one of these keys.
                    string? matched = SubscriptionXrayConfigBuilder.ResolveTag(rawTag, outboundTags.Keys);
                    if (matched is null)
                    {
                        continue;
                    }

                    List<string>? bucket;
                    // freedom goes to direct and blackhole to block, dns rules are left out, and
                    // any other protocol, including an empty one, counts as proxy. For example, a
                    // rule targeting an outbound whose protocol is "vless" lands in the proxy
                    // list.
                    switch (outboundTags[matched])
                    {
                        case "freedom":
                            bucket = direct;
                            break;
                        case "blackhole":
                            bucket = block;
                            break;
                        case "dns":
                            bucket = null;
                            break;
                        default:
                            bucket = proxy;
                            break;
                    }

                    if (bucket is null)
                    {
                        continue;
                    }

                    // Fields that are absent or not arrays are skipped. Protocol entries get a
                    // Russian label prefix so they read apart from domains and IPs; "bittorrent"
                    // becomes "протокол bittorrent".
                    foreach (string field in new[] { "domain", "ip", "protocol" })
                    {
                        if (rule[field] is not JsonArray items)
                        {
                            continue;
                        }

                        foreach (JsonNode? item in items)
                        {
                            string? value = Str(item);
                            if (value is { Length: > 0 })
                            {
                                Add(bucket, field == "protocol" ? "протокол " + value : value);
                            }
                        }
                    }
                }
            }
        }

        // Happ entries go after the envelope entries in each list, even when the envelope was
        // empty or unparsable. Add keeps the envelope's spelling of any entry that appears in
        // both.
        HappRoutingProfile? happ = HappRoutingProfile.TryParse(happRoutingJson);
        if (happ is not null)
        {
            foreach (string s in happ.DirectSites.Concat(happ.DirectIp))
            {
                Add(direct, s);
            }

            foreach (string s in happ.ProxySites.Concat(happ.ProxyIp))
            {
                Add(proxy, s);
            }

            foreach (string s in happ.BlockSites.Concat(happ.BlockIp))
            {
                Add(block, s);
            }
        }

        return new SubscriptionRoutingSummary(decidesRouting, decidesDns, direct, proxy, block);
    }

    /// <summary>Лёгкий JSON-разбор: пустой или некорректный JSON даёт <c>null</c>.</summary>
    private static JsonObject? Parse(string? json)
    {
        // Null, empty and whitespace-only input returns null without attempting a parse.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // Valid JSON whose root is an array or a scalar also yields null through the as cast.
            return JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>JSON-строковое значение без выбросов — всё, что не строка, считаем отсутствием.</summary>
    private static string? Str(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out string? s) ? s : null;

    /// <summary>Добавляет обрезанное значение, пропуская пустые и дубликаты без учёта регистра.</summary>
    internal static void Add(List<string> list, string s)
    {
        // Trimming happens before the duplicate check, so " Example.com " and "example.com" count
        // as the same entry, and the first spelling seen is the one kept.
        string t = s.Trim();
        if (t.Length > 0 && !list.Contains(t, StringComparer.OrdinalIgnoreCase))
        {
            list.Add(t);
        }
    }
}
