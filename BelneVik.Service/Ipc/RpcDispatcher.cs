using System.Reflection;
using System.Text.Json;
using BelneVik.Core.Device;
using BelneVik.Core.Diag;
using BelneVik.Ipc;
using BelneVik.Ipc.Protocol;
using static BelneVik.Ipc.Protocol.Payloads;
using BelneVik.Service.Vpn;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BelneVik.Service.Ipc;

/// <summary>
/// Maps an incoming JSON-RPC method name to the local handler that owns the
/// request. Each handler returns a <see cref="RpcMessage"/> (response or
/// error) that the pipe loop will write back to the client.
///
/// <para><b>Method surface (v1):</b></para>
/// <list type="bullet">
/// <item><c>ping</c> — health probe; useful for cheap client-side connection retries.</item>
/// <item><c>get_hwid</c> — stable HWID plus device, user-agent and engine version values.</item>
/// <item><c>connect</c> / <c>disconnect</c> / <c>switch_server</c> / <c>get_vpn_state</c> / <c>set_lockdown</c> — tunnel-lifecycle.</item>
/// <item><c>shutdown_service</c> — graceful host stop.</item>
/// </list>
/// </summary>
internal sealed class RpcDispatcher
{
    /// <summary>
    /// Resolved once per process when the type initialises; every get_hwid call reuses this value.
    /// </summary>
    private static readonly string AppVersion = ResolveAppVersion();

    /// <summary>
    /// Pulls the version from <c>AssemblyInformationalVersion</c> when the type is
    /// initialised, so version bumps in the .csproj flow through to the reported
    /// UserAgent. Strips the source-revision suffix (<c>+&lt;hash></c>) when present
    /// so the value stays a clean <c>X.Y.Z</c>; falls back to <c>0.0.0</c>.
    /// </summary>
    private static string ResolveAppVersion()
    {
        var info = Assembly.GetExecutingAssembly()
            .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), inherit: false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(info)) return "0.0.0";
        // Example: "1.4.2+abc123" becomes "1.4.2". A '+' at index 0 is not treated as a suffix, so
        // that string passes through unchanged.
        var plusIdx = info.IndexOf('+');
        return plusIdx > 0 ? info[..plusIdx] : info;
    }

    private readonly ILogger<RpcDispatcher> _log;
    private readonly VpnController _vpn;
    private readonly IHostApplicationLifetime _lifetime;

    public RpcDispatcher(ILogger<RpcDispatcher> log, VpnController vpn, IHostApplicationLifetime lifetime)
    {
        _log = log;
        _vpn = vpn;
        _lifetime = lifetime;
    }

    public async Task<RpcMessage> DispatchAsync(RpcMessage req, CancellationToken ct)
    {
        // Only requests that carry an id may reach here. A null Id throws before the try block, so
        // no error response is built for it.
        var id = req.Id!.Value;
        try
        {
            // The error codes follow JSON-RPC 2.0: -32601 for an unknown method, -32602 for bad
            // params, -32603 for an internal error. -32001 is a code chosen by this service.
            return req.Method switch
            {
                IpcConstants.Methods.Ping => HandlePing(id, req.Params),
                IpcConstants.Methods.GetHwid => HandleGetHwid(id),
                IpcConstants.Methods.Connect => await HandleConnectAsync(id, req.Params, ct).ConfigureAwait(false),
                IpcConstants.Methods.Disconnect => await HandleDisconnectAsync(id, ct).ConfigureAwait(false),
                IpcConstants.Methods.SwitchServer => await HandleSwitchServerAsync(id, req.Params, ct).ConfigureAwait(false),
                IpcConstants.Methods.GetVpnState => HandleGetVpnState(id),
                IpcConstants.Methods.SetLockdown => await HandleSetLockdownAsync(id, req.Params, ct).ConfigureAwait(false),
                IpcConstants.Methods.ShutdownService => await HandleShutdownAsync(id, ct).ConfigureAwait(false),
                _ => RpcCodec.Err(id, RpcError.Codes.MethodNotFound, $"Unknown method: {req.Method}"),
            };
        }
        catch (InvalidOperationException inv)
        {
            // InvalidOperationException from the tunnel controller is surfaced
            // as a structured domain error rather than a generic internal one.
            return RpcCodec.Err(id, RpcError.Codes.VpnAlreadyRunning, inv.Message);
        }
        catch (Exception ex)
        {
            // This handler must stay after the InvalidOperationException one, or tunnel-controller
            // errors would be reported here as internal errors.
            _log.LogError(ex, "Handler for {Method} threw.", req.Method);
            return RpcCodec.Err(id, RpcError.Codes.InternalError, $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    private static RpcMessage HandlePing(long id, JsonElement? @params)
    {
        string? nonce = null;
        // The nonce is echoed only when it is a JSON string. Any other value, or a missing one,
        // comes back as an empty string.
        if (@params is { ValueKind: JsonValueKind.Object } p &&
            p.TryGetProperty("nonce", out var nEl) &&
            nEl.ValueKind == JsonValueKind.String)
            nonce = nEl.GetString();
        return RpcCodec.Ok(id, new PingResponse
        {
            Nonce = nonce ?? string.Empty,
            Ts = DateTime.UtcNow.ToString("O"),
            ProtocolVersion = IpcConstants.ProtocolVersion,
        });
    }

    private static RpcMessage HandleGetHwid(long id)
    {
        // Resolved fresh on every request; this class caches nothing but AppVersion.
        var f = DeviceFingerprint.Resolve(AppVersion);
        return RpcCodec.Ok(id, new HwidResponse
        {
            Hwid = f.Hwid,
            DeviceOs = f.DeviceOs,
            VerOs = f.VerOs,
            DeviceModel = f.DeviceModel,
            UserAgent = f.UserAgent,
            // Versions of the engines embedded in the service binary.
            SingBoxVersion = EngineVersions.SingBox(),
            XrayVersion = EngineVersions.Xray(),
        });
    }

    private async Task<RpcMessage> HandleConnectAsync(long id, JsonElement? @params, CancellationToken ct)
    {
        var uri = ExtractStringParam(@params, "uri");
        // A blank or whitespace-only uri is rejected before the options are parsed, so the
        // controller never receives it.
        if (string.IsNullOrWhiteSpace(uri))
            return RpcCodec.Err(id, RpcError.Codes.InvalidParams, "Missing 'uri' parameter.");

        var opts = ParseTunnelOptions(@params);
        // The snapshot is taken after the await, so the reply shows the state as it was when
        // ConnectAsync returned.
        await _vpn.ConnectAsync(uri, opts, ct).ConfigureAwait(false);
        return RpcCodec.Ok(id, ToResponse(_vpn.Snapshot()));
    }

    private async Task<RpcMessage> HandleDisconnectAsync(long id, CancellationToken ct)
    {
        await _vpn.DisconnectAsync(ct).ConfigureAwait(false);
        return RpcCodec.Ok(id, ToResponse(_vpn.Snapshot()));
    }

    private async Task<RpcMessage> HandleSwitchServerAsync(long id, JsonElement? @params, CancellationToken ct)
    {
        var uri = ExtractStringParam(@params, "uri");
        if (string.IsNullOrWhiteSpace(uri))
            return RpcCodec.Err(id, RpcError.Codes.InvalidParams, "Missing 'uri' parameter.");

        var opts = ParseTunnelOptions(@params);
        await _vpn.SwitchServerAsync(uri, opts, ct).ConfigureAwait(false);
        return RpcCodec.Ok(id, ToResponse(_vpn.Snapshot()));
    }

    /// <summary>
    /// Pulls the tunnel-build knobs out of a connect/switch_server request and
    /// hands them to <see cref="TunnelOptions"/>. Missing or wrong-typed params
    /// come through as <c>false</c> / <c>null</c>, so an older client that sends
    /// only <c>uri</c> still gets a working tunnel. <c>routing_mode</c> travels as
    /// its string key (see <see cref="BelneVik.Core.Vpn.RoutingModes"/>).
    /// </summary>
    private static TunnelOptions ParseTunnelOptions(JsonElement? @params)
        => new(
            ExtractBoolParam(@params, "lan_bypass"),
            ExtractStringParam(@params, "dns_endpoint"),
            BelneVik.Core.Vpn.RoutingModes.FromKey(ExtractStringParam(@params, "routing_mode")),
            ExtractStringArrayParam(@params, "split_bypass_domains"),
            ExtractStringArrayParam(@params, "split_bypass_ips"),
            ExtractStringArrayParam(@params, "split_bypass_apps"),
            ExtractBoolParam(@params, "kill_switch"),
            ExtractStringParam(@params, "xray_template"),
            ExtractStringParam(@params, "happ_routing"));

    private RpcMessage HandleGetVpnState(long id)
        => RpcCodec.Ok(id, ToResponse(_vpn.Snapshot()));

    private async Task<RpcMessage> HandleSetLockdownAsync(long id, JsonElement? @params, CancellationToken ct)
    {
        // A missing or non-boolean "enabled" reads as false, so such a request turns lockdown off.
        var enabled = ExtractBoolParam(@params, "enabled");
        await _vpn.SetLockdownAsync(enabled, ct).ConfigureAwait(false);
        return RpcCodec.Ok(id, ToResponse(_vpn.Snapshot()));
    }

    private async Task<RpcMessage> HandleShutdownAsync(long id, CancellationToken ct)
    {
        _log.LogInformation("Shutdown requested via IPC — initiating graceful stop.");

        // Capture the response BEFORE scheduling the host shutdown so the
        // pipe has a chance to flush it back to the client. The fire-and-forget
        // task below disconnects the tunnel and then stops the host.
        var response = RpcCodec.Ok(id, ToResponse(_vpn.Snapshot()));
        // The request's token is not passed in, so the teardown keeps running if the pipe or
        // request is cancelled. A failed DisconnectAsync is logged and the host still stops.
        _ = Task.Run(async () =>
        {
            try { await _vpn.DisconnectAsync().ConfigureAwait(false); }
            catch (Exception ex) { _log.LogWarning(ex, "DisconnectAsync during shutdown threw."); }
            // The 200 ms pause gives the pipe loop time to write the response built above before
            // the host begins stopping.
            try { await Task.Delay(200).ConfigureAwait(false); } catch { }
            _lifetime.StopApplication();
        });
        // The handler completes at once; shutdown continues in the background task.
        return response;
    }

    // --------------------------- param extraction ---------------------------

    /// <summary>Reads an optional string-array key (e.g. <c>split_bypass_domains</c> /
    /// <c>split_bypass_ips</c> / <c>split_bypass_apps</c>) directly off the
    /// <see cref="JsonElement"/>. Returns <c>null</c> when the key is absent,
    /// is not an array, or every entry is non-string / whitespace, so a client
    /// that doesn't send the key still gets a working tunnel.</summary>
    private static string[]? ExtractStringArrayParam(JsonElement? @params, string key)
    {
        if (@params is not { ValueKind: JsonValueKind.Object } p) return null;
        if (!p.TryGetProperty(key, out var el)) return null;
        if (el.ValueKind != JsonValueKind.Array) return null;
        // Non-string and blank entries are dropped. Example: ["a", 3, " "] gives ["a"], and [3]
        // gives null rather than an empty array.
        var list = new List<string>(el.GetArrayLength());
        foreach (var item in el.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String) continue;
            var s = item.GetString();
            if (!string.IsNullOrWhiteSpace(s)) list.Add(s);
        }
        return list.Count == 0 ? null : list.ToArray();
    }

    private static string? ExtractStringParam(JsonElement? @params, string key)
    {
        if (@params is not { ValueKind: JsonValueKind.Object } p) return null;
        if (!p.TryGetProperty(key, out var el)) return null;
        // A JSON null, number or object is treated the same as an absent key.
        return el.ValueKind == JsonValueKind.String ? el.GetString() : null;
    }

    private static bool ExtractBoolParam(JsonElement? @params, string key)
    {
        if (@params is not { ValueKind: JsonValueKind.Object } p) return false;
        if (!p.TryGetProperty(key, out var el)) return false;
        // Only a literal JSON true counts; "true" as a string, or 1, reads as false.
        return el.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Keep these fields in step with BuildStateChangedNotification so replies and broadcasts carry
    /// the same shape. ConnectedSince is a round-trip ISO 8601 string, or null.
    /// </summary>
    private static VpnStateResponse ToResponse(VpnStateSnapshot s) => new()
    {
        State = s.State.ToString(),
        CurrentUri = s.CurrentUri,
        ConnectedSince = s.ConnectedSinceUtc?.ToString("O"),
        LastError = s.LastError,
        RoutingNotice = s.RoutingNotice,
    };

    // ----------------------------- broadcasts -------------------------------

    /// <summary>
    /// Builds a <c>state_changed</c> notification message ready for fanout to
    /// every connected client. Caller is expected to hold a snapshot of the
    /// <see cref="VpnStateSnapshot"/> at the moment of the transition so the
    /// payload is internally consistent.
    /// </summary>
    public static RpcMessage BuildStateChangedNotification(VpnStateSnapshot s)
        => RpcCodec.Notification(IpcConstants.Notifications.StateChanged, new VpnStateNotification
        {
            State = s.State.ToString(),
            CurrentUri = s.CurrentUri,
            ConnectedSince = s.ConnectedSinceUtc?.ToString("O"),
            LastError = s.LastError,
            RoutingNotice = s.RoutingNotice,
        });
}
