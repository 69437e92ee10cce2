namespace BelneVik.Core.Xray;

/// <summary>
/// A typed <c>vmess://</c> proxy endpoint.
/// </summary>
/// <param name="Uuid">Account ID.</param>
/// <param name="StreamSettings">Typed stream settings: the network, the security kind and
/// the settings of that network.</param>
/// <param name="AlterId">Legacy alterId; 0 = AEAD only.</param>
/// <param name="Cipher">VMess security cipher; <c>auto</c> by default.</param>
/// <param name="Tag">Optional display label from the link's <c>ps</c> field.</param>
/// <param name="Description">Optional description.</param>
/// <param name="OriginalUri">The share URI the profile was parsed from, if any.</param>
public sealed record VmessProfile(
    string Uuid,
    string Address,
    int Port,
    StreamSettings StreamSettings,
    int AlterId = 0,
    string Cipher = "auto",
    string Tag = null,
    string Description = null,
    string OriginalUri = null) : IProxyProfile
{
    /// <summary>Logical endpoint identity (uuid@address:port) for dedup and selection.</summary>
    public string StableKey => $"{Uuid}@{Address}:{Port}";

    /// <summary>
    /// Both the base64 and URL forms yield this same label, since ParseStandard also builds a
    /// VmessProfile.
    /// </summary>
    public string ProtocolDisplayName => "VMess";

    /// <summary>
    /// Derived from the typed network, so it cannot drift from StreamSettings whichever link form
    /// produced the profile.
    /// </summary>
    public string TransportRaw => TransportParser.ToRaw(StreamSettings.Network);
}
