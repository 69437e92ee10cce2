/*
 * Typed JSON shapes for each RPC method's params and results, with snake_case wire names fixed per
 * property by JsonPropertyName. Connect and SwitchServer requests carry identical field sets under
 * identical keys. VpnStateNotification inherits every field of VpnStateResponse, so a pushed state
 * change has the same shape as a polled one. Non-nullable strings default to empty, so a missing
 * key deserializes as "" rather than null.
 */
using System.Text.Json.Serialization;

namespace BelneVik.Ipc.Protocol;

/// <summary>
/// Typed request/response shapes for every RPC method and notification.
/// </summary>
public static class Payloads
{
    public sealed class PingRequest
    {
        /// <summary>
        /// A ping without a "nonce" key deserializes with Nonce as "".
        /// </summary>
        [JsonPropertyName("nonce")]
        public string Nonce { get; init; } = string.Empty;
    }

    public sealed class PingResponse
    {
        [JsonPropertyName("protocol_version")]
        public int ProtocolVersion { get; init; }

        [JsonPropertyName("nonce")]
        public string Nonce { get; init; } = string.Empty;

        /// <summary>
        /// The timestamp is kept as plain text; nothing here parses or validates its format.
        /// </summary>
        [JsonPropertyName("ts")]
        public string Ts { get; init; } = string.Empty;
    }

    public sealed class ConnectRequest
    {
        [JsonPropertyName("uri")]
        public string Uri { get; init; } = string.Empty;

        [JsonPropertyName("lan_bypass")]
        public bool LanBypass { get; init; }

        /// <summary>
        /// Nullable options are left out of the JSON when null, because RpcJson.Options ignores
        /// nulls on write; a missing key reads back as null.
        /// </summary>
        [JsonPropertyName("dns_endpoint")]
        public string? DnsEndpoint { get; init; }

        [JsonPropertyName("routing_mode")]
        public string? RoutingMode { get; init; }

        /// <summary>
        /// Null and empty differ on the wire: null drops the key, while an empty array is written
        /// as [].
        /// </summary>
        [JsonPropertyName("split_bypass_domains")]
        public string[]? SplitBypassDomains { get; init; }

        [JsonPropertyName("split_bypass_ips")]
        public string[]? SplitBypassIps { get; init; }

        [JsonPropertyName("split_bypass_apps")]
        public string[]? SplitBypassApps { get; init; }

        /// <summary>
        /// Bools are always written, since the null-ignore rule never skips false; a missing key
        /// reads as false.
        /// </summary>
        [JsonPropertyName("kill_switch")]
        public bool KillSwitch { get; init; }

        [JsonPropertyName("xray_template")]
        public string? XrayTemplate { get; init; }

        [JsonPropertyName("happ_routing")]
        public string? HappRouting { get; init; }
    }

    /// <summary>
    /// This mirrors ConnectRequest field for field with the same wire names; a field added to one
    /// must be added to the other to keep them aligned.
    /// </summary>
    public sealed class SwitchServerRequest
    {
        [JsonPropertyName("uri")]
        public string Uri { get; init; } = string.Empty;

        [JsonPropertyName("lan_bypass")]
        public bool LanBypass { get; init; }

        [JsonPropertyName("dns_endpoint")]
        public string? DnsEndpoint { get; init; }

        [JsonPropertyName("routing_mode")]
        public string? RoutingMode { get; init; }

        [JsonPropertyName("split_bypass_domains")]
        public string[]? SplitBypassDomains { get; init; }

        [JsonPropertyName("split_bypass_ips")]
        public string[]? SplitBypassIps { get; init; }

        [JsonPropertyName("split_bypass_apps")]
        public string[]? SplitBypassApps { get; init; }

        [JsonPropertyName("kill_switch")]
        public bool KillSwitch { get; init; }

        [JsonPropertyName("xray_template")]
        public string? XrayTemplate { get; init; }

        [JsonPropertyName("happ_routing")]
        public string? HappRouting { get; init; }
    }

    /// <summary>
    /// Serializes to {}, so passing an instance yields a non-null params or result element, unlike
    /// passing null, which drops the key.
    /// </summary>
    public sealed class EmptyRequest
    {
    }

    public sealed class EmptyResponse
    {
    }

    public sealed class LockdownRequest
    {
        [JsonPropertyName("enabled")]
        public bool Enabled { get; init; }
    }

    /// <summary>
    /// Left unsealed so VpnStateNotification can derive from it; ToElement serializes by runtime
    /// type, so a derived instance writes all of these keys.
    /// </summary>
    public class VpnStateResponse
    {
        /// <summary>
        /// The state is a free-form string, not an enum, so unknown values pass through
        /// deserialization unchecked.
        /// </summary>
        [JsonPropertyName("state")]
        public string State { get; init; } = string.Empty;

        [JsonPropertyName("current_uri")]
        public string? CurrentUri { get; init; }

        [JsonPropertyName("connected_since")]
        public string? ConnectedSince { get; init; }

        [JsonPropertyName("last_error")]
        public string? LastError { get; init; }

        [JsonPropertyName("routing_notice")]
        public string? RoutingNotice { get; init; }
    }

    /// <summary>
    /// Adds no members, so its JSON is identical to VpnStateResponse.
    /// </summary>
    public sealed class VpnStateNotification : VpnStateResponse
    {
    }

    public sealed class HwidResponse
    {
        /// <summary>
        /// Every field defaults to "", so none is null and all seven keys are always written.
        /// </summary>
        [JsonPropertyName("hwid")]
        public string Hwid { get; init; } = string.Empty;

        [JsonPropertyName("device_os")]
        public string DeviceOs { get; init; } = string.Empty;

        [JsonPropertyName("ver_os")]
        public string VerOs { get; init; } = string.Empty;

        [JsonPropertyName("device_model")]
        public string DeviceModel { get; init; } = string.Empty;

        [JsonPropertyName("user_agent")]
        public string UserAgent { get; init; } = string.Empty;

        [JsonPropertyName("singbox_version")]
        public string SingBoxVersion { get; init; } = string.Empty;

        [JsonPropertyName("xray_version")]
        public string XrayVersion { get; init; } = string.Empty;
    }
}
