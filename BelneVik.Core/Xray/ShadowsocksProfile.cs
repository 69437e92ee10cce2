namespace BelneVik.Core.Xray;

/// <summary>
/// One Shadowsocks server, parsed from an <c>ss://</c> URI. Supports both SIP002
/// (base64-wrapped <c>method:password</c> with optional plugin query — the modern shape)
/// and SIP001 (legacy whole-string base64, <c>ss://base64(method:password@host:port)#tag</c>).
/// Plugin metadata is captured but NOT executed.
/// </summary>
public sealed record ShadowsocksProfile(
    string Method,         // e.g. "chacha20-ietf-poly1305", "2022-blake3-aes-256-gcm"
    string Password,
    string Address,
    int Port,
    string? Plugin = null,     // e.g. "obfs-local", "v2ray-plugin"
    string? PluginOpts = null, // raw QS-encoded opts string
    string? Tag = null,
    string? Description = null,
    string? OriginalUri = null) : IProxyProfile
{
    /// <summary>
    /// Holds a hash of the password, never the password itself. Method, plugin and tag are left
    /// out, so profiles differing only in those share a key.
    /// </summary>
    public string StableKey => $"ss{StableHash.Of(Password)}@{Address}:{Port}";

    public string ProtocolDisplayName => "SS";

    /// <summary>
    /// Shadowsocks carries no stream transport, hence empty.
    /// </summary>
    public string TransportRaw => string.Empty;
}
