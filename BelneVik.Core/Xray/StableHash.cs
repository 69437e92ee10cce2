namespace BelneVik.Core.Xray;

/// <summary>
/// Deterministic 32-bit FNV-1a hash over the UTF-8 bytes, rendered as 8
/// lower-case hex chars. Used to fold a secret into a short token for
/// `StableKey` without exposing the raw secret. The constants must not
/// change, since persisted `StableKey` values depend on them.
/// </summary>
public static class StableHash
{
    public static string Of(string input)
    {
        const uint Offset = 2166136261u;
        const uint Prime = 16777619u;

        uint hash = Offset;
        // The hash runs over UTF-8 bytes, not chars, so each non-ASCII char adds two to four
        // rounds.
        foreach (var ch in System.Text.Encoding.UTF8.GetBytes(input))
        {
            hash ^= ch;
            hash *= Prime;
        }

        // "x8" left-pads with zeros, so the token is always exactly 8 chars.
        return hash.ToString("x8");
    }
}
