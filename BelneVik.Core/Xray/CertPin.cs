using System.Text;

namespace BelneVik.Core.Xray;

/// <summary>
/// Пины сертификатов (<c>pinnedPeerCertSha256</c>) и ECH-конфиг: разбор списков из ссылок и
/// JSON, приведение пина к одному виду, base64 ECH → PEM для sing-box.
/// </summary>
public static class CertPin
{
    /// <summary>
    /// Список пинов через запятую → нормализованные пины. Неверные пропускаются и сообщаются
    /// через <paramref name="onInvalid"/>; пустой итог — null.
    /// </summary>
    public static IReadOnlyList<string>? ParseList(string? raw, Action<string>? onInvalid = null)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var pins = new List<string>();
        foreach (var item in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (Normalise(item) is { } pin) pins.Add(pin);
            else onInvalid?.Invoke(item);
        }
        return pins.Count > 0 ? pins : null;
    }

    /// <summary>
    /// SHA-256 пин в hex (с двоеточиями или без, любой регистр) или base64 → 64 hex-символа в
    /// нижнем регистре; не SHA-256 — null.
    /// </summary>
    public static string? Normalise(string pin)
    {
        var hex = pin.Trim().Replace(":", "");
        if (hex.Length == 64 && hex.All(Uri.IsHexDigit)) return hex.ToLowerInvariant();
        try
        {
            var bytes = Convert.FromBase64String(pin.Trim());
            return bytes.Length == 32 ? Convert.ToHexString(bytes).ToLowerInvariant() : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// ECHConfigList в base64 (std или URL-safe) → строки PEM-блока <c>ECH CONFIGS</c>;
    /// не base64 — null.
    /// </summary>
    public static IReadOnlyList<string>? EchBase64ToPem(string base64)
    {
        var clean = base64.Trim().Replace('-', '+').Replace('_', '/');
        clean += new string('=', (4 - clean.Length % 4) % 4);
        byte[] bytes;
        try { bytes = Convert.FromBase64String(clean); }
        catch (FormatException) { return null; }
        if (bytes.Length == 0) return null;

        var body = Convert.ToBase64String(bytes);
        var lines = new List<string> { "-----BEGIN ECH CONFIGS-----" };
        for (var i = 0; i < body.Length; i += 64)
            lines.Add(body.Substring(i, Math.Min(64, body.Length - i)));
        lines.Add("-----END ECH CONFIGS-----");
        return lines;
    }
}
