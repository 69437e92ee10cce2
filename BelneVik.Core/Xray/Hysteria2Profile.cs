using System.Collections.Generic;

namespace BelneVik.Core.Xray
{
    // Hysteria2 profile, parsed from and rendered back to a hysteria2:// share URL.
    //
    // Encoding rules baked into the URI:
    //   Scheme:        hysteria2://
    //   Userinfo:      URL-encoded auth password (single shared secret).
    //   Host + Port:   the server endpoint.
    //   Query:
    //     sni          → TLS SNI override
    //     alpn         → comma-separated ALPN list
    //     fp           → TLS fingerprint preset
    //     insecure     → "1" when AllowInsecure
    //     obfs         → always "salamander". Emitted only when an obfs
    //                    password is set.
    //     obfs-password → password for Salamander obfuscation
    //     up           → client→server bandwidth string (e.g. "100 mbps")
    //     down         → server→client bandwidth string
    //     ports        → port hopping spec (e.g. "1000-2000")
    //     hop-interval → port hop interval in seconds
    //   Fragment:      display name (URL-encoded)

    public sealed record Hysteria2Profile(
        // ----- endpoint -------------------------------------------------
        string Auth,                                  // shared password used for authentication
        string Address,
        int Port,
        // ----- TLS ------------------------------------------------------
        string? Sni = null,
        IReadOnlyList<string>? Alpn = null,
        string? Fingerprint = null,
        bool AllowInsecure = false,

        // ----- Salamander obfuscation -----------------------------------
        string? ObfsPassword = null,

        // ----- bandwidth (strings the user can override per-URI) --------
        string? Up = null,                           // e.g. "100 mbps"
        string? Down = null,                         // e.g. "200 mbps"

        // ----- port hopping ---------------------------------------------
        string? HopPorts = null,                     // e.g. "1000-2000"
        int? HopIntervalSeconds = null,

        // ----- metadata -------------------------------------------------
        string? Tag = null,
        string? Description = null,
        string? OriginalUri = null) : IProxyProfile
    {
        public string StableKey => $"hy2{StableHash.Of(Auth)}@{Address}:{Port}";

        public string ProtocolDisplayName => "Hysteria2";

        // Hysteria 2 runs over QUIC.
        public string? TransportRaw => "quic";

        /// <summary>
        /// ALPN values to emit in the TLS block. Falls back to the HTTP/3
        /// value `h3` when no ALPN list was given; otherwise the configured
        /// list is returned unchanged.
        /// </summary>
        public IReadOnlyList<string> EffectiveAlpn
        {
            get
            {
                // A null list and an empty list are treated alike, and each call returns a new
                // one-element array.
                if (Alpn is null || Alpn.Count == 0)
                {
                    // Default advertises the standard HTTP/3 ALPN.
                    return new[] { "h3" };
                }
                // The stored list itself is returned, not a copy.
                return Alpn;
            }
        }
    }
}
