namespace BelneVik.Core.Xray;

/// <summary>
/// A typed <c>vless://</c> proxy endpoint.
/// </summary>
/// <param name="Uuid">VLESS user ID.</param>
/// <param name="StreamSettings">Typed stream settings: the network, the security kind and
/// the settings of that network.</param>
/// <param name="Encryption">VLESS encryption; <c>none</c> by default.</param>
/// <param name="Flow">Flow value; empty when unset.</param>
/// <param name="Tag">Optional display label.</param>
/// <param name="Description">Optional description.</param>
/// <param name="OriginalUri">The share URI the profile was parsed from, if any.</param>
public sealed record VlessProfile(
    string Uuid,
    string Address,
    int Port,
    StreamSettings StreamSettings,
    string Encryption = "none",
    string Flow = "",
    string? Tag = null,
    string? Description = null,
    string? OriginalUri = null) : IProxyProfile
{
    /// <summary>Logical endpoint identity (uuid@address:port) for dedup and selection.</summary>
    public string StableKey => $"{Uuid}@{Address}:{Port}";

    /// <summary>
    /// Fixed label that does not vary with the network or security kind; callers wanting the
    /// transport read TransportRaw.
    /// </summary>
    public string ProtocolDisplayName => "VLESS";

    /// <summary>
    /// Computed from the typed network on each read, so it always matches StreamSettings rather
    /// than any text from the share link.
    /// </summary>
    public string TransportRaw => TransportParser.ToRaw(StreamSettings.Network);
}
