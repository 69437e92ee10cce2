namespace BelneVik.Core.Subscription;

/// <summary>
/// Helpers for values that may carry a <c>base64:</c> sentinel.
/// </summary>
public static class Base64Prefix
{
    private const string Prefix = "base64:";

    /// <summary>
    /// If the input begins with the <c>base64:</c> sentinel, decodes the remaining data as
    /// UTF-8 Base64 (standard characters, url-safe <c>-</c>/<c>_</c> are translated,
    /// optional trailing padding). Otherwise, or if the data cannot be decoded, returns the
    /// input unchanged, so call sites can safely apply this to arbitrary values.
    /// </summary>
    public static string DecodeIfPresent(string value)
    {
        // The match ignores case, so "BASE64:" also triggers decoding.
        if (!value.StartsWith(Prefix, System.StringComparison.OrdinalIgnoreCase)) return value;

        string body = value[Prefix.Length..].Trim();
        // A bare prefix comes back as is, prefix included.
        if (body.Length == 0) return value;

        string normalized = body.Replace('-', '+').Replace('_', '/');
        // FromBase64String requires the full padding block; re-pad if the caller stripped it.
        string padded = normalized + new string('=', (4 - normalized.Length % 4) % 4);
        // For example, a body of length 6 gets two '=' and decodes, while length 5 gets three and
        // fails.
        try
        {
            byte[] raw = System.Convert.FromBase64String(padded);
            // Invalid UTF-8 bytes become U+FFFD instead of throwing, so such payloads come back
            // altered, not unchanged.
            return System.Text.Encoding.UTF8.GetString(raw);
        }
        catch (System.FormatException)
        {
            return value;
        }
    }
}
