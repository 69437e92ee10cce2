using System.Text.Json;

namespace BelneVik.Core.Xray;

/// <summary>
/// Заголовки WebSocket в параметре <c>headers</c> share-ссылки: JSON-объект имя → значение.
/// <c>Host</c> выделяется отдельно, остальные заголовки идут в словарь.
/// </summary>
public static class HeaderMapCodec
{
    /// <summary>Значение параметра <c>headers</c> → (Host, прочие заголовки); пустое или не JSON — (null, null).</summary>
    public static (string? Host, IReadOnlyDictionary<string, string>? Headers) Decode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return default;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            return doc.RootElement.ValueKind == JsonValueKind.Object ? FromElement(doc.RootElement) : default;
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>JSON-объект заголовков (xray <c>wsSettings.headers</c>) → (Host, прочие заголовки).</summary>
    public static (string? Host, IReadOnlyDictionary<string, string>? Headers) FromElement(JsonElement element)
    {
        string? host = null;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var prop in element.EnumerateObject())
        {
            if (prop.Value.ValueKind != JsonValueKind.String) continue;
            var value = prop.Value.GetString()!;
            if (prop.Name.Equals("Host", StringComparison.OrdinalIgnoreCase)) host = value.Length > 0 ? value : null;
            else headers[prop.Name] = value;
        }
        return (host, headers.Count > 0 ? headers : null);
    }

    /// <summary>Обратное <see cref="Decode"/>: заголовки → JSON-объект; нет заголовков — null.</summary>
    public static string? Encode(IReadOnlyDictionary<string, string>? headers) =>
        headers is { Count: > 0 } ? JsonSerializer.Serialize(headers) : null;
}
