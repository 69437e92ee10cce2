using BelneVik.Core.Diag;
using BelneVik.Core.SingBox;
using BelneVik.Core.Vpn;
using BelneVik.Core.Xray;
using BelneVik.Service.Xray;
using Microsoft.Extensions.Logging;

namespace BelneVik.Service.SingBox;

/// <summary>
/// Manages exactly one sing-box child process:
/// – Writes the sing-box config to a runtime config file
/// – Spawns <c>sing-box.exe run -c &lt;config&gt;</c>
/// – Waits up to 750 ms → throws if sing-box exited early
/// – Exposes <see cref="ExitedTask"/> so <see cref="Vpn.VpnController"/> can watch for crashes
/// </summary>
internal sealed class SingBoxRunner : IAsyncDisposable
{
    public const string AdapterName = SingBoxConfigBuilder.TunInterfaceName;

    private readonly ILogger<SingBoxRunner> _log;
    private readonly ChildProcessRunner     _proc;
    private string?                          _configPath;

    public SingBoxRunner(ILogger<SingBoxRunner> log)
    {
        _log  = log;
        _proc = new ChildProcessRunner("sing-box", log);
    }

    /// <summary>Whether the sing-box child has exited.</summary>
    public bool HasExited => _proc.HasExited;

    /// <summary>
    /// A task that completes when and if the sing-box child exits.
    /// Resolves with the child's exit code.
    /// </summary>
    public Task<int> ExitedTask => _proc.ExitedTask;

    /// <summary>
    /// Writes the sing-box config and launches sing-box; returns once the
    /// 750 ms watchdog confirms the child is still alive.
    /// </summary>
    /// <param name="xrayBridge">
    /// Non-null when sing-box forwards traffic to an Xray SOCKS inbound.
    /// </param>
    public async Task StartAsync(
        IProxyProfile    profile,
        SocksInbound?    xrayBridge         = null,
        string?          dnsEndpoint        = null,
        RoutingMode      routingMode        = RoutingMode.AllVpn,
        IReadOnlyList<string>? splitBypassDomains = null,
        IReadOnlyList<string>? splitBypassIps = null,
        IReadOnlyList<string>? splitBypassApps = null,
        bool routingInXray = false,
        string? xrayExePath = null,
        CancellationToken ct = default)
    {
        // Geo files are checked here and the flags go to the builder, so a missing file changes
        // the generated rules rather than failing startup.
        GeoAssets.EnsureDir();
        bool hasGeoIp   = GeoAssets.GeoIpPresent;
        bool hasGeoSite = GeoAssets.GeoSitePresent;
        if (RoutingModes.RequiresGeoData(routingMode) && !hasGeoIp)
        {
            _log.LogWarning("Routing mode {Mode} needs {File} in {Dir}; not found → using All-VPN.",
                routingMode, GeoAssets.GeoIpFile, GeoAssets.DefaultDir);
        }

        string config = SingBoxConfigBuilder.ForProfile(
            profile, xrayBridge, dnsEndpoint,
            routingMode, hasGeoIp, hasGeoSite,
            splitBypassDomains, splitBypassIps, splitBypassApps,
            routingInXray, xrayExePath,
            onNote: n => _log.LogWarning("  · ваши сайты: {Note}", n));
        // Kept so the startup error message can point at the file and DisposeAsync can delete it.
        _configPath = RuntimeConfigFile.Write("sing-box-config", config);
        _log.LogInformation("sing-box config written to {Path} ({Bytes} bytes)", _configPath, config.Length);

        string exe  = SingBoxBinariesLocator.ResolveSingBoxPath();
        // The path is quoted because it may contain spaces.
        string args = $"run -c \"{_configPath}\" --disable-color";

        // Started only after the config file is fully written, because the child reads it at
        // launch.
        await _proc.StartAsync(exe, args).ConfigureAwait(false);

        // Give the child 750 ms to either crash on startup (bad config, missing
        // wintun.dll, no admin rights) or get past its initialisation.
        var tick = await Task.WhenAny(
            _proc.ExitedTask,
            Task.Delay(750, ct)).ConfigureAwait(false);
        // Cancelling ct completes the delay task rather than throwing here, so StartAsync then
        // returns normally without the full 750 ms check.
        if (tick == _proc.ExitedTask)
        {
            int code = await _proc.ExitedTask.ConfigureAwait(false);
            throw new InvalidOperationException(
                $"sing-box exited with code {code} during startup. " +
                $"Common causes: missing wintun.dll next to the binary, no Administrator privilege, " +
                $"adapter name '{AdapterName}' already in use, or a config parse error (inspect {_configPath}).");
        }
    }

    public Task StopAsync(TimeSpan grace, CancellationToken ct = default) => _proc.StopAsync(grace, ct);

    public async ValueTask DisposeAsync()
    {
        await _proc.DisposeAsync().ConfigureAwait(false);
        // Deleted only after the child has been disposed, so a running sing-box never loses its
        // config file.
        RuntimeConfigFile.DeleteSafe(_configPath);
    }
}
