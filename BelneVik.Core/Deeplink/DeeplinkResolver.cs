using System.Text;
using System.Text.RegularExpressions;

namespace BelneVik.Core.Deeplink;

/// <summary>
/// Действие, которое просит сделать ссылка формата <c>ixrenix://</c>. Резолвер ничего
/// не выполняет: он разбирает строку, а что с результатом делать - решает UI.
/// </summary>
public abstract record DeeplinkAction
{
    /// <summary>Импорт профиля или подписки.</summary>
    public sealed record Import(string Url) : DeeplinkAction;

    /// <summary>Автовход по секретному токену.</summary>
    public sealed record Auth(string Token) : DeeplinkAction;
}

/// <summary>
/// Разбор входящих ссылок. Чистые функции без побочных эффектов. Любое действие
/// в окружении (открыть бота, показать ошибку) принадлежит UI-слою.
/// </summary>
public static class DeeplinkResolver
{
    /// <summary>
    /// Схемы, распознаваемые как прямой импорт: ссылка с таким префиксом
    /// импортируется целиком, как есть.
    /// </summary>
    private static readonly string[] DirectImportSchemes =
    {
        "vless://",
        "vmess://",
        "trojan://",
        "ss://",
        "hysteria2://",
        "hy2://"
    };

    /// <summary>
    /// Разбирает входящую ссылку. Возвращает <c>null</c>, когда ссылка неузнаваема:
    /// вызывающая сторона молча игнорирует такие ссылки, чтобы параллельный запуск
    /// не сбивал уже выбранный профиль.
    /// </summary>
    /// <param name="rawUri">Сырая ссылка.</param>
    /// <returns>Действие либо <c>null</c>.</returns>
    public static DeeplinkAction? Resolve(string? rawUri)
    {
        // Null or blank input yields null and is ignored, like any unrecognised link.
        if (string.IsNullOrWhiteSpace(rawUri))
        {
            return null;
        }

        // Trimming first keeps leading whitespace from hiding the scheme from the prefix checks
        // below.
        string text = rawUri.Trim();

        // Direct schemes are checked first and case-insensitively. The whole trimmed string is
        // imported, query and fragment included.
        foreach (string scheme in DirectImportSchemes)
        {
            if (text.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            {
                return new DeeplinkAction.Import(text);
            }
        }

        if (text.StartsWith("happ://", StringComparison.OrdinalIgnoreCase))
        {
            return ResolveHapp(text);
        }

        if (text.StartsWith("ixrenix://", StringComparison.OrdinalIgnoreCase))
        {
            return ResolveIxrenix(text);
        }

        return null;
    }

    /// <summary>
    /// Формат <c>happ://add/BASE64URL</c>: после хоста <c>add</c> идёт Base64URL
    /// исходной ссылки. Декодированное непустое значение импортируется как есть.
    /// </summary>
    private static DeeplinkAction? ResolveHapp(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri? parsed))
        {
            return null;
        }

        if (!string.Equals(parsed.Host, "add", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string payload = parsed.AbsolutePath.Trim('/');
        if (string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }

        // Maps the Base64URL alphabet to standard Base64 and pads to a multiple of 4. A length of
        // 10 gets "==" and 12 gets nothing. A length of 9 gets three '=', which FromBase64String
        // rejects, so the result is null.
        string base64 = payload.Replace('-', '+').Replace('_', '/');
        string padded = base64 + new string('=', (4 - base64.Length % 4) % 4);

        try
        {
            // Bad Base64 throws FormatException, caught below. Invalid UTF-8 does not throw and
            // decodes with replacement characters.
            byte[] bytes = Convert.FromBase64String(padded);
            string decoded = Encoding.UTF8.GetString(bytes).Trim();
            return string.IsNullOrWhiteSpace(decoded) ? null : new DeeplinkAction.Import(decoded);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Схема <c>ixrenix://</c>: <c>ixrenix://import?sub=&lt;URL&gt;</c> либо
    /// <c>ixrenix://auth?token=&lt;TOKEN&gt;</c>.
    /// </summary>
    private static DeeplinkAction? ResolveIxrenix(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri? parsed))
        {
            return null;
        }

        Dictionary<string, string> query = ParseQuery(parsed.Query);
        // Lowercasing lets "IMPORT" and "import" both match.
        string host = parsed.Host.ToLowerInvariant();

        switch (host)
        {
            case "import":
                // A missing or blank sub gives null, never an empty import.
                return query.TryGetValue("sub", out string? sub) && !string.IsNullOrWhiteSpace(sub)
                    ? new DeeplinkAction.Import(sub!)
                    : null;

            case "auth":
                return query.TryGetValue("token", out string? token) && !string.IsNullOrWhiteSpace(token)
                    ? new DeeplinkAction.Auth(token!)
                    : null;

            default:
                return null;
        }
    }

    /// <summary>
    /// Ручной разбор строки запроса. <c>HttpUtility.ParseQueryString</c> не годится:
    /// <c>System.Web</c> не включён в SDK по умолчанию.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string rawQuery)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Uri.Query includes the leading '?'.
        string text = rawQuery.StartsWith('?') ? rawQuery[1..] : rawQuery;
        if (text.Length == 0)
        {
            return result;
        }

        // Keys are case-insensitive and the last duplicate wins. A pair without '=' is skipped.
        // "sub=" gives an empty value that the blank checks then reject.
        foreach (string pair in text.Split('&'))
        {
            int separator = pair.IndexOf('=');
            if (separator < 0)
            {
                continue;
            }

            // UnescapeDataString leaves '+' as a literal plus, not a space.
            result[Uri.UnescapeDataString(pair[..separator])] = Uri.UnescapeDataString(pair[(separator + 1)..]);
        }

        return result;
    }

    /// <summary>
    /// Маскирует секреты в <c>ixrenix://auth?token=...</c> и ключах вида
    /// <c>secret_token=...</c> перед записью ссылки в журнал или сообщение об ошибке.
    /// В журнале остаётся сам факт цитирования URI, но не значение.
    /// </summary>
    public static string Redact(string uri)
    {
        // "\b" stops "token" from matching inside "secret_token", so each key masks only its own
        // parameter. "auth?token=abc&x=1" becomes "auth?token=***&x=1".
        string[] keys = { "token", "secret_token", "secret", "key", "auth" };
        string result = uri;
        foreach (string key in keys)
        {
            // The value runs up to the next '&' or '#'. The replacement uses the key as listed, so
            // "TOKEN=abc" becomes "token=***".
            string pattern = @"(?i)\b" + key + @"=[^&#]*";
            result = Regex.Replace(result, pattern, key + "=***");
        }

        return result;
    }
}
