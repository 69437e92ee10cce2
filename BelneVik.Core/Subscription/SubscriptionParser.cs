/*
 * Turns a subscription response into a Subscription record. Parse decodes the body bytes to text,
 * either plain or base64-decoded, and then ParseText takes one of two paths. A JSON config array
 * goes to XrayJsonSubscriptionParser. Otherwise the text is split into lines: `# key: value`
 * comment lines feed metadata, and the other lines are parsed as share URLs, with rejected lines
 * reported through onSkip. Metadata from headers and inline comments is read by ParseHappHeaders
 * into HappMeta fields, and a `routing` header is decoded separately.
 */
using System.Text;
using System.Text.Json;
using BelneVik.Core.Xray;

namespace BelneVik.Core.Subscription;

public static class SubscriptionParser
{
    /// <summary>До 512 символов сниффа: фиксированный набор схем — ими разделяется сырой vs base64.</summary>
    private static readonly string[] LooksPlaintext =
        { "vless://", "vmess://", "trojan://", "ss://", "hysteria2://", "hy2://" };

    /// <summary>from-url: байты тела → единый текст формата подписки.</summary>
    public static Subscription Parse(
        string sourceUrl,
        byte[] body,
        IReadOnlyDictionary<string, string>? headers = null,
        Action<string>? onSkip = null)
    {
        // Callers that already hold decoded text can skip this step and call ParseText directly.
        var text = DecodeBodyToText(body);
        return ParseText(sourceUrl, text, headers, onSkip);
    }

    /// <summary>
    /// Текст подписки (share-URL построчно или JSON-массив конфигов) + заголовки → подписка.
    /// </summary>
    public static Subscription ParseText(
        string sourceUrl,
        string text,
        IReadOnlyDictionary<string, string>? headers = null,
        Action<string>? onSkip = null)
    {
        // A null headers argument becomes an empty map, so the merge and lookup steps below need
        // no null checks.
        headers ??= new Dictionary<string, string>();

        // JSON-массив полных конфигов (Happ / xray template format): отдельный разбор.
        if (XrayJsonSubscriptionParser.LooksLikeJson(text))
        {
            var env = XrayJsonSubscriptionParser.ParseWithTemplates(text, onSkip);
            // No inline comments here: the headers alone, matched as on the text path below.
            var jsonMeta = ParseHappHeaders(MergeHeaders(new Dictionary<string, string>(), headers));
            // The `with` expression adds the templates and the decoded routing to the record built
            // from profiles and header metadata.
            return BuildSubscription(sourceUrl, env.Profiles, jsonMeta) with
            {
                XrayTemplates = env.Templates,
                HappRoutingJson = HappRoutingFrom(headers),
            };
        }

        // Trim also strips the '\r' left by CRLF line endings, and blank lines are dropped.
        var rawLines = text.Split('\n')
                           .Select(l => l.Trim())
                           .Where(l => l.Length > 0)
                           .ToList();

        // Metadata is read from the full list, before the next step filters comment lines out.
        var inlineMeta = ParseInlineCommentMeta(rawLines);

        // Every line starting with '#' is kept out of profile parsing, even one that carries no
        // key/value pair.
        var lines = rawLines.Where(l => !l.StartsWith('#')).ToList();

        var profiles = new List<IProxyProfile>();
        foreach (var line in lines)
        {
            var p = ParseLine(line, onSkip);
            if (p != null) profiles.Add(p);
        }

        // Headers are written after the inline entries, so a header wins over a comment with the
        // same key: "# profile-title: A" plus a header Profile-Title: B gives B.
        var merged = MergeHeaders(inlineMeta, headers);
        var subscription = BuildSubscription(sourceUrl, profiles, ParseHappHeaders(merged));
        return subscription with { HappRoutingJson = HappRoutingFrom(merged) };
    }

    private static Dictionary<string, string> MergeHeaders(
        IReadOnlyDictionary<string, string> inlineMeta, IReadOnlyDictionary<string, string> headers)
    {
        // With this case-insensitive comparer, a header key that differs only in case replaces the
        // inline entry instead of adding a second one.
        var merged = new Dictionary<string, string>(inlineMeta, StringComparer.OrdinalIgnoreCase);
        foreach (var (k, v) in headers)
            merged[k.ToLowerInvariant()] = v;
        return merged;
    }

    /// <summary>Значение заголовка `routing`, декодированное через HappRoutingProfile.DecodeHeader; нет заголовка — null.</summary>
    private static string? HappRoutingFrom(IReadOnlyDictionary<string, string> headers)
    {
        // The linear scan with a case-insensitive compare works whatever comparer the passed
        // dictionary uses, and the first match wins.
        foreach (var (k, v) in headers)
            if (string.Equals(k, "routing", StringComparison.OrdinalIgnoreCase))
                return HappRoutingProfile.DecodeHeader(v);
        return null;
    }

    /// <summary>
    /// The timestamp is the moment of parsing, not anything taken from the response.
    /// </summary>
    private static Subscription BuildSubscription(string sourceUrl, IReadOnlyList<IProxyProfile> profiles, HappMeta meta) =>
        new(sourceUrl, profiles, DateTimeOffset.UtcNow,
            Title: meta.Title,
            Announce: meta.Announce,
            UpdateIntervalHours: meta.UpdateIntervalHours,
            SupportUrl: meta.SupportUrl,
            WebPageUrl: meta.WebPageUrl,
            ExpireAtEpochSeconds: meta.ExpireAt,
            UsedBytes: meta.UsedBytes,
            TotalBytes: meta.TotalBytes);

    /// <summary>Одна строка формата подписки → профиль или null.</summary>
    private static IProxyProfile? ParseLine(string line, Action<string>? onSkip)
    {
        // The scheme check ignores case. Only ShareUrlParseException is turned into a skip; other
        // exception types propagate to the caller.
        var lower = line.ToLowerInvariant();
        var scheme = lower.StartsWith("vless://") || lower.StartsWith("vmess://")
                  || lower.StartsWith("trojan://") || lower.StartsWith("ss://")
                  || lower.StartsWith("hysteria2://") || lower.StartsWith("hy2://");
        if (!scheme)
        {
            onSkip?.Invoke("unknown subscription line skipped");
            return null;
        }
        try { return ShareUrlParser.Parse(line); }
        catch (ShareUrlParseException ex)
        {
            onSkip?.Invoke("bad share-URL line: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Body bytes → текст: plain (если уже содержит схему/начало JSON) или base64. Иначе сырой текст.
    /// </summary>
    public static string DecodeBodyToText(byte[] body)
    {
        // Bytes that are not valid UTF-8 decode to replacement characters and do not throw.
        var raw = Encoding.UTF8.GetString(body);
        // Leading `[`/`{` (after whitespace) = already a JSON config array, not base64 — return as-is.
        foreach (var c in raw)
        {
            if (char.IsWhiteSpace(c)) continue;
            if (c is '[' or '{') return raw;
            break;
        }
        // Only the first 512 characters are searched for a scheme. A plain body whose first link
        // appears later is therefore tried as base64, and if that fails the raw text is returned
        // anyway.
        var sniff = raw.Length > 512 ? raw[..512] : raw;
        var sniffLower = sniff.ToLowerInvariant();
        if (LooksPlaintext.Any(p => sniffLower.Contains(p)))
            return raw;

        // base64 (std/url, с padding или без)
        var clean = new string(raw.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // The URL-safe alphabet is mapped to the standard one, and padding is restored. Length 10
        // gives (4 − 2) % 4 = 2 '=' characters, while length 8 gives (4 − 0) % 4 = 0. Length 9
        // gets three, which fails to decode and falls back to the raw text.
        var normalized = clean.Replace('-', '+').Replace('_', '/');
        var pad = normalized + new string('=', (4 - normalized.Length % 4) % 4);
        try
        {
            var decoded = Convert.FromBase64String(pad);
            return Encoding.UTF8.GetString(decoded);
        }
        catch (FormatException)
        {
            return raw; // не base64 — отдадим сырой текст как есть
        }
    }

    /* ==================================================================== */
    /*  Inline `# key: value` meta out of the subscription/share-link text   */
    /* ==================================================================== */

    /// <summary>
    /// Строки `# key: value` / `# key=value` → словарь метаданных (ключи в нижнем регистре, пустые пропускаются).
    /// </summary>
    public static IReadOnlyDictionary<string, string> ParseInlineCommentMeta(IEnumerable<string> lines)
    {
        // When a key appears more than once, the later line overwrites the earlier value.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in lines)
        {
            var t = l.TrimStart();
            if (!t.StartsWith('#')) continue;
            var body = t[1..].Trim();
            var sep = body.IndexOfAny(new[] { ':', '=' });
            if (sep <= 0) continue;
            var key = body[..sep].Trim().ToLowerInvariant();
            var value = body[(sep + 1)..].Trim();
            if (key.Length == 0 || value.Length == 0) continue;
            result[key] = value;
        }
        return result;
    }

    /* ==================================================================== */
    /*  Happ response-headers                                                */
    /* ==================================================================== */

    public sealed record HappMeta(
        string? Title = null, string? Announce = null,
        int? UpdateIntervalHours = null,
        string? SupportUrl = null, string? WebPageUrl = null,
        long? ExpireAt = null, long? UsedBytes = null, long? TotalBytes = null);

    /// <summary>
    /// Lookups use lowercase names, so a dictionary built by MergeHeaders matches header keys in
    /// any casing.
    /// </summary>
    public static HappMeta ParseHappHeaders(IReadOnlyDictionary<string, string> headers)
    {
        int? interval = null;
        // Find is a local function declared further down. A value that is not an integer leaves
        // the interval null.
        if (Find("profile-update-interval") is { } i && int.TryParse(i, out var ih))
            interval = ih;

        long? upload = null, download = null, total = null, expire = null;
        if (Find("subscription-userinfo") is { } ui)
        {
            // Pairs are split on ';' or ','. Pairs without '=', with a non-numeric value, or with
            // an unknown key are ignored. For example, "upload=100; download=200; total=1000"
            // gives used 300 and total 1000.
            foreach (var pair in ui.Split(new[] { ';', ',' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                var idx = pair.IndexOf('=');
                if (idx <= 0) continue;
                var k = pair[..idx].Trim().ToLowerInvariant();
                if (!long.TryParse(pair[(idx + 1)..].Trim(), out var v)) continue;
                switch (k)
                {
                    case "upload": upload = v; break;
                    case "download": download = v; break;
                    case "total": total = v; break;
                    case "expire": expire = v; break;
                }
            }
        }
        // Used is null only when both counters are missing. If only upload=5 is present, used is
        // 5.
        long? used = (upload, download) is (null, null) ? null : (upload ?? 0) + (download ?? 0);

        string? Find(string name) =>
            headers.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

        var rawTitle = Find("profile-title");
        // Base64Prefix.DecodeIfPresent runs before truncation, so the 60-character title and
        // 200-character announce limits apply to the decoded text.
        var title = rawTitle is not null ? Truncate(Base64Prefix.DecodeIfPresent(rawTitle), 60) : null;
        var rawAnnounce = Find("announce");
        var announce = rawAnnounce is not null ? Truncate(Base64Prefix.DecodeIfPresent(rawAnnounce), 200) : null;

        return new HappMeta(
            title,
            announce,
            interval,
            Find("support-url"),
            Find("profile-web-page-url"),
            expire,
            used,
            total);
    }

    /// <summary>
    /// The cut counts UTF-16 code units, not user-visible characters.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max];
}
