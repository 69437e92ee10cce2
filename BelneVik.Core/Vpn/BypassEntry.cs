/*
 * Classifies entries of a split-tunnelling bypass list and turns them into rules for Xray and
 * sing-box. Raw entries go through Normalize, and then Split divides them into domain-like and
 * address-like lists with duplicates removed. Domain entries are then converted one by one with
 * ToXrayDomain, or grouped into a sing-box matcher object by SingBoxDomainMatchers, while
 * SingBoxCidrs filters the addresses. A "regexp:" pattern must pass a hand-written scan of an
 * accepted RE2 subset and then a trial .NET compile. Non-ASCII host names are converted to
 * punycode on the way out.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BelneVik.Core.Vpn;

/// <summary>
/// Запись списка обхода при раздельном туннелировании. Определяет, имя это или адрес,
/// и готовит её для Xray и для sing-box по отдельности.
/// </summary>
public static class BypassEntry
{
    /// <summary>
    /// Recognised domain prefixes, matched case-insensitively by HasDomainPrefix. Each one ends
    /// with its only colon, so in an entry carrying one of them the first ':' always ends the
    /// prefix. "geoip:" is not in this list, because it marks an address entry.
    /// </summary>
    private static readonly string[] DomainPrefixes =
        ["domain:", "full:", "keyword:", "regexp:", "geosite:", "ext:", "dotless:"];

    /// <summary>
    /// Приводит запись к единому виду. Из URL берётся хост. У записи с префиксом
    /// префикс переводится в нижний регистр. Голое имя теряет «*.» в начале и точки по краям.
    /// </summary>
    public static string Normalize(string raw)
    {
        // Null becomes an empty string, which Split treats as nothing to add.
        var e = (raw ?? string.Empty).Trim();
        if (e.Length == 0)
        {
            return e;
        }

        if (e.Contains("://", StringComparison.Ordinal))
        {
            return Uri.TryCreate(e, UriKind.Absolute, out var u) && u.Host is { Length: > 0 } host
                ? host.ToLowerInvariant() : e;
        }

        // Only the prefix is lower-cased and the value keeps its case, so "REGEXP:Foo" becomes
        // "regexp:Foo". This matters because ToXrayDomain and SingBoxDomainMatchers compare
        // prefixes as exact lower-case text.
        if (HasDomainPrefix(e) || e.StartsWith("geoip:", StringComparison.OrdinalIgnoreCase))
        {
            var c = e.IndexOf(':');
            return e[..c].ToLowerInvariant() + e[c..];
        }

        // Addresses are checked before the wildcard step and are returned untouched, including any
        // CIDR suffix.
        if (IsIpOrCidr(e))
        {
            return e;
        }

        // Only one leading "*." is removed, and then any remaining dots at either end are trimmed.
        // For example, "*.Example.com." becomes "example.com".
        if (e.StartsWith("*.", StringComparison.Ordinal))
        {
            e = e[2..];
        }

        return e.TrimStart('.').TrimEnd('.').ToLowerInvariant();
    }

    /// <summary>
    /// Запись адресная, а не доменная.
    /// </summary>
    public static bool IsAddress(string entry)
    {
        // Anything that neither starts with "geoip:" nor is a plain IP or CIDR counts as a domain
        // entry, even text that IsHostname would reject.
        var e = entry.Trim();
        return e.StartsWith("geoip:", StringComparison.OrdinalIgnoreCase) || IsIpOrCidr(e);
    }

    /// <summary>
    /// True for a single IPv4 or IPv6 address, optionally followed by "/bits" where bits is within
    /// the width of that address family. Surrounding whitespace is ignored.
    /// </summary>
    public static bool IsIpOrCidr(string entry)
    {
        var e = entry.Trim();
        if (e.Contains('%'))
        {
            return false; // Xray не ест зональный адрес — IPAddress.TryParse его ест.
        }

        var slash = e.IndexOf('/');
        var address = slash < 0 ? e : e[..slash];
        if (!IPAddress.TryParse(address, out var ip))
        {
            return false;
        }

        // .NET читает и сокращённый IPv4 вроде «1.2.3», а голым адресом считается ровно «a.b.c.d».
        if (ip.AddressFamily == AddressFamily.InterNetwork && address.Split('.').Length != 4)
        {
            return false;
        }

        if (slash < 0)
        {
            return true;
        }

        var max = ip.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32;
        return int.TryParse(e[(slash + 1)..], NumberStyles.None,
                   CultureInfo.InvariantCulture, out var bits)
               && bits <= max;
    }

    /// <summary>
    /// Делит список по <see cref="IsAddress"/>. Нормалка общая.
    /// </summary>
    public static (List<string> domains, List<string> addresses) Split(
        IEnumerable<string> domains, IEnumerable<string> addresses)
    {
        var domainsOut = new List<string>();
        var addressesOut = new List<string>();
        // Duplicates are judged after normalisation, with ordinal comparison, across both inputs.
        // So "Example.com" in domains and "example.com" in addresses yield one entry, kept in its
        // first place.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The input lists only set the order, since IsAddress places each entry; an IP passed
        // among the domains ends up in addresses. Null inputs count as empty.
        foreach (var raw in (domains ?? []).Concat(addresses ?? []))
        {
            var entry = Normalize(raw);
            if (entry.Length == 0 || !seen.Add(entry))
            {
                continue;
            }

            (IsAddress(entry) ? addressesOut : domainsOut).Add(entry);
        }

        return (domainsOut, addressesOut);
    }

    /// <param name="reason">Почему запись не подошла для Xray, одной фразой.</param>
    public static string? ToXrayDomain(string entry, out string? reason)
    {
        // Expects a normalised entry, because prefixes are compared with exact lower-case strings.
        // The result is the Xray form, or null together with a reason.
        reason = null;
        var colon = entry.IndexOf(':');
        if (HasDomainPrefix(entry))
        {
            var prefix = entry[..(colon + 1)];
            var value = entry[(colon + 1)..];

            if (prefix == "regexp:"
                && !IsRe2Regex(value))
            {
                reason = "— регулярное выражение с ошибкой или с конструкцией, которой нет в xray/sing-box";
                return null;
            }

            // Only domain: and full: values that pass IsHostname are converted to punycode.
            // keyword:, geosite:, ext:, dotless: and an accepted regexp: entry pass through
            // unchanged. So does a domain: or full: entry whose value is not a host name.
            return (prefix == "domain:" || prefix == "full:") && IsHostname(value)
                ? prefix + Ascii(value) : entry;
        }

        // A bare host name becomes a suffix rule: "example.com" gives "domain:example.com".
        // Anything else, such as a "geoip:" entry or a name containing '*' or '/', is refused with
        // a reason.
        if (IsHostname(entry))
        {
            return "domain:" + Ascii(entry);
        }

        reason = "не похоже на домен";
        return null;
    }

    /// <summary>
    /// Шаблон допустим в RE2 и компилируется в .NET.
    /// </summary>
    internal static bool IsRe2Regex(string pattern) =>
        pattern.Length > 0
        && pattern.Length <= 1000
        && ScanAndTryCompile(pattern);

    /// <summary>
    /// Walks the pattern once, rejecting anything outside a small accepted subset, and only then
    /// asks .NET to compile it. Two flags describe the previous token: anyPrev says a quantifier
    /// may follow, and noSub says a closing parenthesis came just before.
    /// </summary>
    private static bool ScanAndTryCompile(string p)
    {
        // Number of open groups. It must be back at zero when the scan ends.
        var depth = 0;
        var anyPrev = false; // перед квантификатором есть то, к чему его можно привязать
        var noSub = false; // стоит сразу после закрытой группы
        var k = 0;
        while (k < p.Length)
        {
            switch (p[k])
            {
                case '\\':
                    if (k + 1 >= p.Length)
                    {
                        return false;
                    }

                    var c = p[k + 1];
                    // The only escapes accepted are \b, \B, the six class escapes \d \D \s \S \w
                    // \W, and escaped ASCII punctuation. Letter escapes such as \n or \x fail, as
                    // do digit back-references and a backslash at the very end.
                    if (c is 'B' or 'b')
                    {
                        anyPrev = false; // граница слова, квантифицировать нечего
                    }
                    else if (IsClassEscape(c) || IsEscapablePunct(c))
                    {
                        anyPrev = true;
                    }
                    else
                    {
                        return false; // неизвестное экранирование
                    }

                    noSub = false;
                    k += 2;
                    break;
                case '[':
                    // SkipClass consumes the whole bracket expression and leaves k just past ']'.
                    if (!SkipClass(p, ref k))
                    {
                        return false;
                    } // пустой или незакрытый набор

                    anyPrev = true;
                    noSub = false;
                    break;
                case '(':
                    // The accepted openings are "(", "(?:", "(?flags:" and "(?flags)", with flags
                    // drawn from i, m and s. A bare "(?i)" opens no group, so depth is not raised.
                    // Anything else after "(?", such as "(?=" or "(?P<", is rejected.
                    if (k + 1 < p.Length && p[k + 1] == '?')
                    {
                        var e = k + 2;
                        if (e < p.Length && p[e] == ':')
                        {
                            depth++;
                            k = e + 1;
                        }
                        else
                        {
                            while (e < p.Length && p[e] is 'i' or 'm' or 's')
                            {
                                e++;
                            }

                            // e == k + 2 means no flag letter followed "(?", as in "(?=". A
                            // pattern that ends right after the flags, as in "(?i", fails too.
                            if (e == k + 2 || e >= p.Length)
                            {
                                return false; // пустые флаги или обрыв шаблона
                            }

                            if (p[e] == ':')
                            {
                                depth++;
                            }
                            else if (p[e] != ')')
                            {
                                return false; // после флагов ожидается «:» или «)»
                            }

                            k = e + 1;
                        }
                    }
                    else
                    {
                        depth++;
                        k++;
                    }

                    anyPrev = false;
                    noSub = false;
                    break;
                // A closed group can take *, + or ?, but noSub makes the '{' branch refuse a
                // counted repeat such as "(ab){2}".
                case ')':
                    if (depth == 0)
                    {
                        return false;
                    }

                    depth--;
                    k++;
                    anyPrev = true;
                    noSub = true;
                    break;
                // Only one quantifier per atom is allowed: clearing anyPrev makes "a**" and "a+*"
                // fail. A single trailing '?' makes the quantifier lazy, as in "a*?".
                case '*':
                case '+':
                case '?':
                    if (!anyPrev)
                    {
                        return false;
                    } // квантификатору не к чему относиться

                    k++;
                    if (k < p.Length && p[k] == '?')
                    {
                        k++;
                    }

                    anyPrev = false;
                    noSub = false;
                    break;
                case '{':
                    // Needs a plain atom just before it, not a group. SkipCount checks the "{n}",
                    // "{n,}" or "{n,m}" form and leaves k after '}'.
                    if (!anyPrev || noSub || !SkipCount(p, ref k))
                    {
                        return false;
                    }

                    if (k < p.Length && p[k] == '?')
                    {
                        k++;
                    }

                    anyPrev = false;
                    noSub = false;
                    break;
                // A ']' or '}' outside its own construct is rejected.
                case ']':
                case '}':
                    return false;
                // Anchors and alternation leave nothing to quantify, so "^*" and "|+" fail.
                case '$':
                case '^':
                case '|':
                    k++;
                    anyPrev = false;
                    noSub = false;
                    break;
                default:
                    // Every other character, '.' included, is a literal atom. Whitespace and
                    // control characters are refused.
                    if (char.IsControl(p[k]) || char.IsWhiteSpace(p[k]))
                    {
                        return false;
                    }

                    k++;
                    anyPrev = true;
                    noSub = false;
                    break;
            }
        }

        if (depth != 0)
        {
            return false;
        }

        // The scan only narrows the syntax; the .NET compile has the final word. An
        // ArgumentException from that compile means the pattern is invalid.
        return TryCompile(p);

        static bool TryCompile(string pattern)
        {
            try
            {
                _ = new Regex(pattern, RegexOptions.None, TimeSpan.FromMilliseconds(200));
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }

    private static bool IsClassEscape(char e) => e is 'D' or 'S' or 'W' or 'd' or 's' or 'w';

    /// <summary>
    /// Accepts ASCII punctuation and symbols as escapable, as in "\." or "\\". '_' is excluded, so
    /// "\_" fails.
    /// </summary>
    private static bool IsEscapablePunct(char e) =>
        e < 128 && e != '_' && !char.IsLetterOrDigit(e) && !char.IsWhiteSpace(e) && !char.IsControl(e);

    /// <summary>
    /// <c>p[i]='['</c> в начале; i указывает за закрывающую <c>]</c>.
    /// </summary>
    private static bool SkipClass(string p, ref int i)
    {
        i++;
        // A leading '^' negates the set and is not counted as a member.
        if (i < p.Length && p[i] == '^')
        {
            i++;
        }

        var n = 0;
        while (i < p.Length && p[i] != ']')
        {
            // A '-' after the first member is allowed only as the last character, as in "[a-]", so
            // "[a-b-c]" fails. As the first member, as in "[-a]", it is a literal.
            if (p[i] == '-' && n > 0 && (i + 1 >= p.Length || p[i + 1] != ']'))
            {
                return false; // нет левой границы
            }

            if (!ClassAtom(p, ref i, out var lo, out var loSet))
            {
                return false;
            }

            // A range needs plain characters at both ends, in non-decreasing order. "[a-z]"
            // passes, while "[z-a]" and "[\d-z]" fail.
            if (i + 1 < p.Length && p[i] == '-' && p[i + 1] != ']')
            {
                i++;
                if (loSet || !ClassAtom(p, ref i, out var hi, out var hiSet) || hiSet)
                {
                    return false;
                }

                if (hi < lo)
                {
                    return false; // обратный диапазон
                }
            }

            n++;
        }

        // Reaching the end of the pattern means there was no closing ']'. n == 0 covers "[]" and
        // "[^]", since a ']' right after '[' or '^' closes the set at once.
        if (i >= p.Length || n == 0)
        {
            return false; // незакрытый либо пустой набор
        }

        i++;
        return true;
    }

    /// <summary>
    /// Reads one set member at i and moves past it. ch is the literal character used as a range
    /// bound, and isSet marks a class escape. A nested '[', whitespace, control characters and
    /// unsupported escapes all fail.
    /// </summary>
    private static bool ClassAtom(string p, ref int i, out char ch, out bool isSet)
    {
        ch = p[i];
        isSet = false;
        if (ch == '[' || char.IsControl(ch) || char.IsWhiteSpace(ch))
        {
            return false;
        }

        if (ch != '\\')
        {
            i++;
            return true;
        }

        if (i + 1 >= p.Length)
        {
            return false;
        }

        ch = p[i + 1];
        if (IsClassEscape(ch))
        {
            isSet = true; // класс вроде «\d» не может быть границей диапазона
        }
        else if (!IsEscapablePunct(ch))
        {
            return false;
        }

        i += 2;
        return true;
    }

    /// <summary>
    /// Квантор <c>{n}</c>, <c>{n,}</c> или <c>{n,m}</c> с числами до 255; i указывает за <c>}</c>.
    /// </summary>
    private static bool SkipCount(string p, ref int i)
    {
        // For "{2,5}", ReadNumber gives 2, the comma is skipped, and 5 is read and checked against
        // 2; i then ends just after '}'. "{,5}", "{5,2}" and "{300}" all fail.
        var k = i + 1;
        var n = ReadNumber(p, ref k);
        if (n is < 0 or > 255)
        {
            return false;
        }

        if (k < p.Length && p[k] == ',')
        {
            k++;
            // With nothing after the comma, "{n,}" has an open upper bound.
            if (k < p.Length && p[k] != '}')
            {
                var m = ReadNumber(p, ref k);
                if (m is < 0 or > 255 || m < n)
                {
                    return false;
                }
            }
        }

        if (k >= p.Length || p[k] != '}')
        {
            return false;
        }

        i = k + 1;
        return true;
    }

    /// <summary>
    /// Имя в ASCII-виде (punycode), если оно содержит не-ASCII символы.
    /// </summary>
    private static string Ascii(string host)
    {
        // Pure-ASCII names are returned unchanged. Other names are turned into their "xn--" form
        // by IdnMapping, and a name it cannot map is returned as given.
        if (host.All(char.IsAscii))
        {
            return host;
        }

        try
        {
            return new IdnMapping().GetAscii(host);
        }
        catch (ArgumentException)
        {
            return host;
        }
    }

    /// <summary>
    /// Groups domain entries into sing-box matcher arrays: full: goes to domain, domain: and bare
    /// names to domain_suffix, keyword: to domain_keyword, and regexp: to domain_regex. Unusable
    /// entries are reported through skipped and left out. Returns null when no array was filled.
    /// </summary>
    public static JsonObject? SingBoxDomainMatchers(IEnumerable<string> domains, Action<string>? skipped)
    {
        var exact = new JsonArray();
        var suffix = new JsonArray();
        var keyword = new JsonArray();
        var regex = new JsonArray();
        foreach (var raw in domains)
        {
            var colon = raw.IndexOf(':');
            // The prefix is found case-insensitively, but the switch compares exact lower-case
            // text. Entries should therefore come through Normalize, because an upper-case prefix
            // lands in default.
            var prefix = colon > 0 && HasDomainPrefix(raw) ? raw[..(colon + 1)] : null;
            var value = prefix is null ? raw : raw[(colon + 1)..];
            switch (prefix)
            {
                case "domain:" when IsHostname(value):
                    suffix.Add(Ascii(value));
                    break;
                case "full:" when IsHostname(value):
                    exact.Add(Ascii(value));
                    break;
                case "keyword:" when value.Length > 0:
                    keyword.Add(value);
                    break;
                // The guarded case must stay before the unguarded one. The unguarded case then
                // collects only the patterns that failed IsRe2Regex.
                case "regexp:" when IsRe2Regex(value):
                    regex.Add(value);
                    break;
                case "regexp:":
                    skipped?.Invoke("«" + raw + "» — регулярное выражение с ошибкой или с конструкцией, которой нет в sing-box, пропущено");
                    break;

                case "geosite:":
                case "ext:":
                    skipped?.Invoke("«" + raw + "» — списки geosite работают только на серверах с маршрутизацией подписки, пропущено");
                    break;
                case null:
                    if (IsHostname(raw))
                    {
                        suffix.Add(Ascii(raw));
                    }
                    else
                    {
                        skipped?.Invoke(
                            "«" + raw + "» не похоже на домен — пропущено");
                    }

                    break;
                // Reached by dotless:, by an empty keyword:, and by domain: or full: entries whose
                // value is not a host name.
                default:
                    skipped?.Invoke("«" + raw + "» — такую запись sing-box не понимает, пропущено");
                    break;
            }
        }

        var obj = new JsonObject();
        if (exact.Count > 0)
        {
            obj["domain"] = exact;
        }

        if (suffix.Count > 0)
        {
            obj["domain_suffix"] = suffix;
        }

        if (keyword.Count > 0)
        {
            obj["domain_keyword"] = keyword;
        }

        if (regex.Count > 0)
        {
            obj["domain_regex"] = regex;
        }

        return obj.Count > 0 ? obj : null;
    }

    /// <summary>
    /// Keeps IP and CIDR entries as given, without trimming them. Everything else, geoip: entries
    /// included, is reported through skipped.
    /// </summary>
    public static List<string> SingBoxCidrs(IEnumerable<string> addresses, Action<string>? skipped)
    {
        var list = new List<string>();
        foreach (var raw in addresses)
        {
            if (IsIpOrCidr(raw))
            {
                list.Add(raw);
            }
            else
            {
                skipped?.Invoke("«" + raw + "» — списки geoip работают только на серверах с маршрутизацией подписки, пропущено");
            }
        }

        return list;
    }

    private static bool HasDomainPrefix(string e) => DomainPrefixes.Any(p => e.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Читает до четырёх десятичных цифр с позиции k; -1, если цифр нет.
    /// </summary>
    internal static int ReadNumber(string s, ref int k)
    {
        // Stops after four digits, so "12345" yields 1234 and leaves k on '5'. Four digits also
        // keep int.Parse far from overflow.
        var start = k;
        while (k < s.Length && char.IsAsciiDigit(s[k]) && k - start < 4)
        {
            k++;
        }

        return k == start ? -1 : int.Parse(s[start..k], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Letters and digits are judged by char.IsLetterOrDigit, so non-ASCII names pass and are later
    /// converted by Ascii. '*', '/', ':' and spaces fail, as do a leading or trailing dot and "..".
    /// Label length is not checked.
    /// </summary>
    private static bool IsHostname(string e) =>
        e.Length > 0 && e[0] != '.' && e[^1] != '.' && !e.Contains("..", StringComparison.Ordinal)
        && e.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_');
}
