using System.Text;

namespace BelneVik.Core.Geo;

/// <summary>
/// Страна сервера по его тегу: ISO-код из флага (пара regional-indicator) или из кода в начале
/// тега, русское название страны и тег без флага и кода. Названия — таблицей: локализованные
/// имена регионов фреймворка зависят от языка системы и на Linux дают родное название.
/// </summary>
public static class CountryNames
{
    private static readonly Dictionary<string, string> Russian = new(StringComparer.OrdinalIgnoreCase)
    {
        ["AE"] = "ОАЭ", ["AM"] = "Армения", ["AR"] = "Аргентина", ["AT"] = "Австрия", ["AU"] = "Австралия",
        ["AZ"] = "Азербайджан", ["BE"] = "Бельгия", ["BG"] = "Болгария", ["BR"] = "Бразилия", ["BY"] = "Беларусь",
        ["CA"] = "Канада", ["CH"] = "Швейцария", ["CL"] = "Чили", ["CN"] = "Китай", ["CY"] = "Кипр",
        ["CZ"] = "Чехия", ["DE"] = "Германия", ["DK"] = "Дания", ["EE"] = "Эстония", ["EG"] = "Египет",
        ["ES"] = "Испания", ["FI"] = "Финляндия", ["FR"] = "Франция", ["GB"] = "Великобритания", ["GE"] = "Грузия",
        ["GR"] = "Греция", ["HK"] = "Гонконг", ["HR"] = "Хорватия", ["HU"] = "Венгрия", ["ID"] = "Индонезия",
        ["IE"] = "Ирландия", ["IL"] = "Израиль", ["IN"] = "Индия", ["IR"] = "Иран", ["IS"] = "Исландия",
        ["IT"] = "Италия", ["JP"] = "Япония", ["KG"] = "Киргизия", ["KR"] = "Южная Корея", ["KZ"] = "Казахстан",
        ["LT"] = "Литва", ["LU"] = "Люксембург", ["LV"] = "Латвия", ["MD"] = "Молдавия", ["MX"] = "Мексика",
        ["MY"] = "Малайзия", ["NL"] = "Нидерланды", ["NO"] = "Норвегия", ["NZ"] = "Новая Зеландия", ["PL"] = "Польша",
        ["PT"] = "Португалия", ["RO"] = "Румыния", ["RS"] = "Сербия", ["RU"] = "Россия", ["SE"] = "Швеция",
        ["SG"] = "Сингапур", ["SI"] = "Словения", ["SK"] = "Словакия", ["TH"] = "Таиланд", ["TJ"] = "Таджикистан",
        ["TR"] = "Турция", ["TW"] = "Тайвань", ["UA"] = "Украина", ["US"] = "США", ["UZ"] = "Узбекистан",
        ["VN"] = "Вьетнам", ["ZA"] = "ЮАР",
    };

    /// <summary>ISO-код страны: из первого флага тега, иначе из кода в начале; нет — null.</summary>
    public static string? ExtractIsoCode(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return null;
        if (FindFlag(tag) is { } flag) return flag.Code;
        return LeadingCode(tag.Trim()) is { } code ? code : null;
    }

    /// <summary>Русское название страны по ISO-коду; неизвестный код — null.</summary>
    public static string? RussianName(string? iso) =>
        iso is not null && Russian.TryGetValue(iso, out var name) ? name : null;

    /// <summary>Тег без флага и без кода страны в начале.</summary>
    public static string CleanServerLabel(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return string.Empty;
        var text = tag;
        if (FindFlag(text) is { } flag) text = text.Remove(flag.Index, 4);
        text = text.Trim();
        if (LeadingCode(text) is not null) text = text[2..];
        return text.Trim(' ', '-', '_', '|', '.', ':', ',').Trim();
    }

    /// <summary>Первая пара regional-indicator (U+1F1E6..U+1F1FF, по 2 UTF-16 символа).</summary>
    private static (int Index, string Code)? FindFlag(string text)
    {
        for (var i = 0; i + 3 < text.Length; i++)
        {
            if (Rune.TryGetRuneAt(text, i, out var a) && IsRegional(a)
                && Rune.TryGetRuneAt(text, i + 2, out var b) && IsRegional(b))
            {
                return (i, $"{(char)('A' + a.Value - 0x1F1E6)}{(char)('A' + b.Value - 0x1F1E6)}");
            }
        }
        return null;
    }

    private static bool IsRegional(Rune r) => r.Value is >= 0x1F1E6 and <= 0x1F1FF;

    /// <summary>Two capital letters of a known country, then the end or a non-letter.</summary>
    private static string? LeadingCode(string text) =>
        text.Length >= 2 && char.IsAsciiLetterUpper(text[0]) && char.IsAsciiLetterUpper(text[1])
        && (text.Length == 2 || !char.IsLetter(text[2])) && Russian.ContainsKey(text[..2])
            ? text[..2]
            : null;
}
