using Microsoft.Extensions.Logging;
using BelneVik.Core.Xray;
using BelneVik.Core.Diag;
using BelneVik.Core.SingBox;
using BelneVik.Core.Vpn;
using BelneVik.Service.SingBox;
using BelneVik.Service.Vpn;

namespace BelneVik.Service.Xray;

/// <summary>
/// Owns one (xray + sing-box + network-config) triple for an active PROXY session.
/// One instance per active session.
///
/// Topology after Start:
/// <code>
///   Windows app  ──TUN──▶  sing-box (tun inbound)
///                              │
///                              └──socks5 ▶ xray SOCKS5 inbound (127.0.0.1:port, only when a bridge is needed)
///                                            │
///                                            └──▶ proxy server
/// </code>
///
/// Stop is reverse: detach routes, stop sing-box, then xray.
/// </summary>
internal sealed class ProxyRuntime : IAsyncDisposable
{
    // SIGTERM grace for the sing-box exit before it gets killed.
    private static readonly TimeSpan SingBoxStopGrace = TimeSpan.FromSeconds(6);

    /// <summary>
    /// The same name is used to remove a stale adapter and to apply routes.
    /// </summary>
    private const string AdapterName = SingBoxConfigBuilder.TunInterfaceName;

    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<ProxyRuntime> _log;
    /// <summary>
    /// Serializes StopAsync between the owner and the watchdog.
    /// </summary>
    private readonly SemaphoreSlim _stopGate = new(1, 1);

    private XrayRunner? _xray;
    private SingBoxRunner? _singBox;
    private TunNetworkConfigurator.AppliedConfig? _netConfig;

    /// <summary>
    /// One of the child processes died without us asking. Raised from the watchdog task on the
    /// threadpool — subscribers must marshal themselves.
    /// Args: child name ("sing-box" | "xray") and its exit code.
    /// </summary>
    public event Action<string, int>? UnexpectedExit;

    private CancellationTokenSource? _watchdogCts;
    private Task? _watchdogTask;
    /// <summary>
    /// _stopping suppresses the watchdog's reaction. _stopped makes a completed StopAsync run once per start.
    /// </summary>
    private bool _stopping;
    private bool _stopped;

    /// <summary>Set by <see cref="StartAsync"/> when a subscription routing template was supplied
    /// but unusable and the runtime fell back to the generated default. Null in the normal case.</summary>
    public string? RoutingNotice { get; private set; }

    public bool IsRunning
    {
        get
        {
            // sing-box is mandatory. xray is optional: when it exists, down = dead.
            if (_singBox is null || _singBox.HasExited) return false;
            // A null xray means no bridge was needed, which doesn't count as down.
            if (_xray is not null && _xray.HasExited) return false;
            return true;
        }
    }

    public TunNetworkConfigurator.AppliedConfig? NetworkConfig => _netConfig;

    public ProxyRuntime(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
        _log = loggerFactory.CreateLogger<ProxyRuntime>();
    }

    /// <summary>
    /// Starts the whole PROXY+TUN stack: optional xray SOCKS5 bridge → sing-box →
    /// WinTun adapter → routes.
    ///
    /// Each step is logged with its elapsed time so a failure shows which step broke.
    /// </summary>
    public async Task StartAsync(IProxyProfile profile, TunnelOptions? options = null, CancellationToken ct = default)
    {
        var opts = options ?? TunnelOptions.Default;

        // When nothing has been started yet, _singBox is null and this check passes.
        if (IsRunning) throw new InvalidOperationException("ProxyRuntime is already running. Call StopAsync first.");
        // Reset so the new session's watchdog doesn't treat real crashes as a requested stop, and
        // so its StopAsync runs again.
        _stopping = false;
        _stopped = false;
        RoutingNotice = null;
        var startedAtUtc = DateTime.UtcNow;
        // Milliseconds since StartAsync began, used only as a log prefix.
        int Elapsed() => (int)(DateTime.UtcNow - startedAtUtc).TotalMilliseconds;

        // Subscription template mode: xray runs the built template config. ANY problem with
        // the template drops us back to the generated default with a human-readable notice
        // rather than failing the connect.
        var templateMode = opts.HasSubscriptionTemplate
            && await TemplateUsableAsync(profile, opts, Elapsed, ct).ConfigureAwait(false);

        // Template mode always needs xray, because xray runs the template config even for
        // transports sing-box could dial natively.
        var needsXray = templateMode || SingBoxConfigBuilder.RequiresXrayBridge(profile);
        SocksInbound? xrayInbound = null;
        try
        {
            // ───────────────────────────────────────────────────────────────────────
            // STEP 3: xray SOCKS5 inbound (transport-only bridge).
            // Random high ephemeral port to dodge WinError 10013.
            // ───────────────────────────────────────────────────────────────────────
            // A failed attempt re-rolls the port and retries, up to three attempts in total.
            int passes = needsXray ? 3 : 1;
            // Without a bridge there is a single pass that only logs.
            for (int pass = 1; pass <= passes; pass++)
            {
                // Each pass picks a fresh random port, so a retry doesn't hit the same blocked or
                // busy port.
                xrayInbound = needsXray ? SocksInbound.Random() : null;
                if (needsXray)
                {
                    _log.LogInformation("▸ STEP 3/7 [+{Ms,5}ms] xray bridge: transport={Tr} → spawning xray as SOCKS5 on 127.0.0.1:{Port} " +
                                        "(попытка {A}/{Max})…",
                        Elapsed(), profile.TransportRaw, xrayInbound!.Port, pass, passes);
                    _xray = new XrayRunner(_loggerFactory.CreateLogger<XrayRunner>());
                    // On the final pass the filter below no longer matches, so the failure reaches
                    // the outer catch. That catch reverts routes, disposes both children and
                    // rethrows.
                    try
                    {
                        if (templateMode)
                            await _xray.StartWithConfigAsync(BuildTemplate(profile, opts, xrayInbound).Json,
                                                              xrayInbound, TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
                        else
                            await _xray.StartAsync(profile, xrayInbound, TimeSpan.FromSeconds(5), ct: ct)
                                       .ConfigureAwait(false);
                        _log.LogInformation("  ✓ xray SOCKS5 accepting on 127.0.0.1:{Port}", xrayInbound.Port);
                        break;
                    }
                    catch (Exception ex) when (pass < passes && !ct.IsCancellationRequested)
                    {
                        _log.LogWarning("  ↻ xray bridge failed on 127.0.0.1:{Port} (попытка {A}/{Max}): {Msg} — " +
                                        "пробуем другой порт.",
                            xrayInbound.Port, pass, passes, ex.Message);
                        // Best-effort kill BEFORE re-spawning — otherwise the orphan keeps the
                        // port and keeps running with our outbound config.
                        try { await _xray.DisposeAsync().ConfigureAwait(false); } catch { /* best-effort */ }
                        // Cleared so the outer catch doesn't dispose this instance a second time.
                        _xray = null;
                        // Cancellation during this pause throws, and the outer catch handles it
                        // like any other failure.
                        await Task.Delay(150, ct).ConfigureAwait(false);
                    }
                }
                else
                {
                    _log.LogInformation("▸ STEP 3/7 [+{Ms,5}ms] xray bridge: not needed (sing-box-native dialer)", Elapsed());
                }
            }

            // ───────────────────────────────────────────────────────────────────────
            // STEP 4: sing-box (TUN, plus dial-through bridge or native dialer).
            // If the WinTun adapter never comes up (route setup times out), tear down
            // sing-box, pause for the driver to release the adapter, and try once more.
            // ───────────────────────────────────────────────────────────────────────
            int maxPasses = 2;
            // Only a TimeoutException from ApplyAsync on the first attempt triggers a retry. Any
            // other exception, or a timeout on the second attempt, goes straight to the outer
            // catch, with sing-box still set so it gets torn down there.
            for (int attempt = 1; attempt <= maxPasses; attempt++)
            {
                _log.LogInformation("▸ STEP 4/7 [+{Ms,5}ms] sing-box: spawning (adapter={Adapter}, попытка {A}/{Max})…",
                    Elapsed(), AdapterName, attempt, maxPasses);

                // Remove a stale adapter of the same name left over by an earlier run
                // before sing-box creates its own.
                await new TunNetworkConfigurator(_loggerFactory.CreateLogger<TunNetworkConfigurator>())
                    .RemoveStaleAdapterAsync(AdapterName, ct).ConfigureAwait(false);

                _singBox = new SingBoxRunner(_loggerFactory.CreateLogger<SingBoxRunner>());
                // The xray path is passed whenever an xray bridge exists, for the `xray test` validator.
                await _singBox.StartAsync(profile, xrayInbound, opts.DnsEndpoint, opts.RoutingMode,
                                           opts.SplitBypassDomains, opts.SplitBypassIps, opts.SplitBypassApps, templateMode,
                                           xrayInbound != null ? XrayBinariesLocator.ResolveXrayPath() : null,
                                           ct).ConfigureAwait(false);
                _log.LogInformation("  ✓ sing-box alive (pid through ChildProcessRunner — see [sing-box] lines above)");

                // ───────────────────────────────────────────────────────────────────────
                // STEP 5: OS routes (server-IP exempt → sing-box TUN).
                // ───────────────────────────────────────────────────────────────────────
                _log.LogInformation("▸ STEP 5/7 [+{Ms,5}ms] Configuring routes (server-bypass for {Srv}, lanBypass={Lan})…",
                    Elapsed(), profile.Address, opts.LanBypass);
                var netCfg = new TunNetworkConfigurator(_loggerFactory.CreateLogger<TunNetworkConfigurator>());
                try
                {
                    _netConfig = await netCfg.ApplyAsync(AdapterName, profile.Address, opts.LanBypass, ct).ConfigureAwait(false);
                    _log.LogInformation("  ✓ routes applied: tun ifIdx={Tun}, physical gateway={Gw}", _netConfig?.TunInterfaceIndex, _netConfig?.PhysicalGatewayIp);
                    break; // success — fall out of retry loop.
                }
                catch (TimeoutException te) when (attempt < maxPasses && !ct.IsCancellationRequested)
                {
                    _log.LogWarning("  ↻ WinTun adapter не поднялся (попытка {A}/{Max}): {Msg} — перезапускаю sing-box.",
                        attempt, maxPasses, te.Message);
                    // CancellationToken.None keeps the full grace period, so the adapter is
                    // released before the retry.
                    try { await _singBox.StopAsync(SingBoxStopGrace, CancellationToken.None).ConfigureAwait(false); } catch { /* best-effort */ }
                    try { await _singBox.DisposeAsync().ConfigureAwait(false); } catch { /* best-effort */ }
                    _singBox = null;
                    // Give Windows ~800 ms to release the adapter before retrying.
                    await Task.Delay(800, ct).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogError("  ✗ ProxyRuntime startup failed at [+{Ms}ms]: {Type}: {Msg}",
                Elapsed(), ex.GetType().Name, ex.Message);
            // Routes go before processes, the same order as StopAsync, so traffic is never routed
            // into a TUN with no reader.
            await SafeRevertNetworkAsync().ConfigureAwait(false);
            await SafeDisposeChildrenAsync().ConfigureAwait(false);
            _singBox = null;
            _xray = null;
            throw;
        }

        // The watchdog starts only after every step succeeded, so a failed start never leaves one
        // running.
        StartWatchdog();
    }

    /// <summary>
    /// Assembles the subscription routing template's xray config against the bundled geo-data.
    /// Shared by <see cref="StartAsync"/> and <see cref="TemplateUsableAsync"/> so
    /// the shipped config is built the same way as the validated one.
    /// </summary>
    private static SubscriptionXrayConfig BuildTemplate(IProxyProfile profile, TunnelOptions opts, SocksInbound inbound) =>
        SubscriptionXrayConfigBuilder.Build(profile, opts.XrayTemplateJson, opts.HappRoutingJson, inbound,
            geoHas: GeoDatIndex.ProbeFor(GeoAssets.EnsureDir()), fallbackDnsEndpoint: opts.DnsEndpoint,
            fallbackRoutingMode: opts.RoutingMode, userBypassDomains: opts.SplitBypassDomains, userBypassIps: opts.SplitBypassIps);

    /// <summary>
    /// Decides whether the subscription template can drive this connection. False (⇒ generated
    /// default, with <see cref="RoutingNotice"/> set) when xray can't serve the profile's transport,
    /// or `xray test` rejects the built config.
    /// </summary>
    private async Task<bool> TemplateUsableAsync(IProxyProfile profile, TunnelOptions opts, Func<int> elapsed, CancellationToken ct)
    {
        if (!SingBoxConfigBuilder.XrayCanServe(profile))
        {
            _log.LogWarning("  ⚠ маршрутизация подписки не применяется: транспорт {Tr} xray не поддерживает — " +
                            "сервер идёт через sing-box с настройками приложения.",
                profile.TransportRaw);
            RoutingNotice = $"xray не поддерживает транспорт «{profile.TransportRaw}» этого сервера. Подключение работает, " +
                            "но сайты идут по настройкам приложения, а не по правилам подписки.";
            return false;
        }

        // Built here to surface the per-section provenance and to validate the config.
        var preview = BuildTemplate(profile, opts, SocksInbound.Random());
        // Null entries are dropped, so with both sources present the label is "шаблон панели +
        // профиль Happ". With only one source the label is just that source.
        var src = string.Join(" + ", new[]
        {
            string.IsNullOrWhiteSpace(opts.XrayTemplateJson) ? null : "шаблон панели",
            string.IsNullOrWhiteSpace(opts.HappRoutingJson) ? null : "профиль Happ",
        }.Where(x => x != null));
        _log.LogInformation("▸ STEP 3/7 [+{Ms,5}ms] маршрутизация подписки ({Src}): правила — {R}, DNS — {D}.",
            elapsed(), src,
            preview.SubscriptionRouting ? "из подписки" : "настройки приложения",
            preview.SubscriptionDns ? "из подписки" : "настройки приложения");
        foreach (var note in preview.Notes) _log.LogWarning("  · {Note}", note);

        // A null result means xray accepted the config.
        var error = await XrayRunner.TestConfigAsync(preview.Json, ct).ConfigureAwait(false);
        if (error is null) return true;

        _log.LogWarning("  ⚠ xray не принял конфиг подписки ({Err}) — подключаюсь с настройками приложения.", error);
        RoutingNotice = $"xray не принял шаблон подписки: {error}. Подключение работает, но сайты идут по настройкам " +
                        "приложения, а не по правилам подписки.";
        return false;
    }

    /// <summary>Stops in reverse: clear routes → stop sing-box → stop xray.
    /// Each child has its own grace timeout inside its runner.</summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        // Set before waiting on the gate, so a watchdog woken while we wait or stop children
        // ignores the exit.
        _stopping = true;
        // Wait — don't just grab — while the watchdog is in the middle of a StopAsync:
        // otherwise an unexpected child exit could race our Dispose calls. Getting the
        // gate after the watchdog has already completed StopAsync is fine because
        // _stopped catches re-entry.
        await _stopGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            // A call after a completed stop returns here without touching the children, for
            // example the owner's StopAsync following the watchdog's.
            if (_stopped) return;
            if (_watchdogCts is not null)
            {
                try { _watchdogCts.Cancel(); } catch { /* best-effort */ }
                // The token is never passed to WhenAny, so cancelling doesn't wake the watchdog.
                // It only takes effect at the check after a child exits, and the watchdog then
                // returns quietly.
                _watchdogCts.Dispose();
                _watchdogCts = null;
                _watchdogTask = null;
            }

            // Routes are cleared first for the same reason: sing-box must still be reading the TUN
            // while routes point at it.
            await SafeRevertNetworkAsync().ConfigureAwait(false);

            if (_singBox is not null)
            {
                // Unlike SafeDisposeChildrenAsync, cancellation and failures here propagate to the
                // caller. The gate is still released in the finally block.
                await _singBox.StopAsync(SingBoxStopGrace, ct).ConfigureAwait(false);
                await _singBox.DisposeAsync().ConfigureAwait(false);
                _singBox = null;
            }
            if (_xray is not null)
            {
                // xray gets a 2 s grace here, against 6 s for sing-box.
                await _xray.StopAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
                await _xray.DisposeAsync().ConfigureAwait(false);
                _xray = null;
            }

            // Set only once every child is stopped, so a stop that threw is done again next call.
            _stopped = true;
            _log.LogInformation("ProxyRuntime stopped.");
        }
        finally
        {
            _stopGate.Release();
        }
    }

    /// <summary>
    /// Disposal takes the best-effort path: routes are reverted and children ended, with their
    /// exceptions swallowed. It is a requested stop, so the watchdog ignores the exits.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _stopping = true;
        return new(SafeDisposeChildrenAsync());
    }

    /// <summary>
    /// Watches the child processes under the tunnel. When one dies on its own, routes would
    /// otherwise stay installed and traffic would go to a TUN with no reader, so the
    /// survivor is torn down and <see cref="UnexpectedExit"/> is raised.
    /// </summary>
    private void StartWatchdog()
    {
        _watchdogCts = new CancellationTokenSource();
        var token = _watchdogCts.Token;
        // Capture the tasks now — StopAsync nulls the fields while the watchdog may
        // still be parked in WhenAny.
        var singBoxExit = _singBox!.ExitedTask;
        var xrayExit = _xray?.ExitedTask;
        _watchdogTask = Task.Run(async () =>
        {
            // Without xray, only the sing-box exit is watched.
            var exited = xrayExit is null
                ? await Task.WhenAny(singBoxExit).ConfigureAwait(false)
                : await Task.WhenAny(singBoxExit, xrayExit).ConfigureAwait(false);
            // Stops and failed starts also end the children and complete these tasks. The owner's
            // StopAsync sets _stopping first, so only an exit nobody asked for gets past this
            // check.
            if (token.IsCancellationRequested || _stopping) return;

            int code;
            string name;
            if (ReferenceEquals(exited, singBoxExit)) { code = await singBoxExit.ConfigureAwait(false); name = "sing-box"; }
            else { code = await xrayExit!.ConfigureAwait(false); name = "xray"; }

            _log.LogWarning("Unexpected exit: {Name} (code {Code}). Tearing down survivor.", name, code);
            UnexpectedExit?.Invoke(name, code);
            try
            {
                // StopAsync takes _stopGate, so this teardown is serialized with any StopAsync the
                // owner makes.
                await StopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Cleanup after unexpected exit threw.");
            }
        });
    }

    private async Task SafeRevertNetworkAsync()
    {
        // The field is cleared before the revert, so routes are reverted at most once even if
        // RevertAsync throws or a second caller arrives.
        var cfg = _netConfig;
        if (cfg is null) return;
        _netConfig = null;
        try
        {
            var netCfg = new TunNetworkConfigurator(_loggerFactory.CreateLogger<TunNetworkConfigurator>());
            await netCfg.RevertAsync(cfg, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Network revert threw.");
        }
    }

    private async Task SafeDisposeChildrenAsync()
    {
        await SafeRevertNetworkAsync().ConfigureAwait(false);
        if (_singBox is not null)
        {
            try { await _singBox.StopAsync(SingBoxStopGrace, CancellationToken.None); } catch { /* best-effort */ }
            try { await _singBox.DisposeAsync(); } catch { /* best-effort */ }
            _singBox = null;
        }
        if (_xray is not null)
        {
            // xray is disposed directly here, without the graceful StopAsync used in StopAsync.
            try { await _xray.DisposeAsync(); } catch { /* best-effort */ }
            _xray = null;
        }
        if (_watchdogCts is not null)
        {
            // Only cancels. It doesn't wait for the watchdog task.
            try { _watchdogCts.Cancel(); } catch { /* best-effort */ }
            _watchdogCts.Dispose();
            _watchdogCts = null;
        }
    }
}

/// <summary>Helpers for writing runtime config dumps.</summary>
internal static class RuntimeConfigFile
{
    public static string Write(string filePrefix, string json)
    {
        var dir = FileLog.ConfigDumpDirectory;
        // This is a no-op when the directory already exists.
        Directory.CreateDirectory(dir);
        // Timestamped file name so each session's runtime config is kept for diagnosis.
        var path = Path.Combine(dir, $"{filePrefix}-{DateTime.UtcNow:yyyyMMddTHHmmssfff}.json");
        File.WriteAllText(path, json);
        return path;
    }

    public static void DeleteSafe(string? path)
    {
        if (path is null) return;
        // Any IO or permission failure is swallowed, so deletion never throws to the caller.
        try { File.Delete(path); } catch { /* file may already be gone */ }
    }
}
