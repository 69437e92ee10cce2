using Microsoft.Extensions.Logging;
using BelneVik.Core.SingBox;
using BelneVik.Core.Xray;
using BelneVik.Service.Wfp;
using BelneVik.Service.Xray;

namespace BelneVik.Service.Vpn;

/// <summary>
/// Orchestrates the tunnel lifecycle inside the service. Has a small async
/// state machine: <see cref="VpnState.Disconnected"/> ⇄
/// <see cref="VpnState.Connecting"/> ⇄ <see cref="VpnState.Connected"/>
/// ⇄ <see cref="VpnState.Disconnecting"/>, with <see cref="VpnState.Error"/>
/// reachable from any state on failure.
///
/// Responsibilities:
///   1. Parse the user's share URL into an <see cref="IProxyProfile"/>.
///   2. Start the proxy runtime with the current <see cref="TunnelOptions"/>.
///   3. Engage the kill switch — but only AFTER the runtime has started,
///      so a dead server doesn't wedge the user.
///
/// All transitions are serialised behind a single <c>_gate</c> mutex.
/// </summary>
internal sealed class VpnController : IAsyncDisposable
{
    private readonly ILogger<VpnController> _log;
    private readonly ILoggerFactory _loggerFactory;
    private readonly KillSwitch _killSwitch;

    private readonly SemaphoreSlim _gate = new(1, 1);

    private ProxyRuntime? _runtime;
    private VpnState _state = VpnState.Disconnected;
    private string? _currentUri;
    private bool _lockdownEnabled;
    private DateTime? _connectedSinceUtc;
    private string? _lastError;
    private TunnelOptions _currentOptions = TunnelOptions.Default;

    // Bounded auto-reconnect: if the runtime exits unexpectedly while connected
    // (network blip, server reset, transient handshake error), retry a few times
    // rather than snapping straight to Error and starving the UI. Counter is
    // reset on a user-driven Connect/Disconnect/SwitchServer call OR when a
    // connection has stayed up beyond StableConnectionThreshold.
    private const int MaxAutoReconnectAttempts = 5;
    private static readonly TimeSpan StableConnectionThreshold = TimeSpan.FromSeconds(60);
    private int _autoReconnectAttempt;
    private CancellationTokenSource? _autoReconnectCts;
    private readonly object _autoReconnectLock = new();
    private Task? _autoReconnectTask;

    public VpnController(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
        _log = loggerFactory.CreateLogger<VpnController>();
        _killSwitch = new KillSwitch(loggerFactory.CreateLogger<KillSwitch>());
    }

    public VpnState State => _state;
    public string? CurrentUri => _currentUri;
    public DateTime? ConnectedSinceUtc => _connectedSinceUtc;
    public string? LastError => _lastError;

    /// <summary>Raised after every state change.</summary>
    public event Action<VpnStateSnapshot>? StateChanged;

    /// <summary>
    /// Connect to a share URI (the protocol is resolved by
    /// <see cref="ShareUrlParser"/>).
    /// </summary>
    public async Task ConnectAsync(string uri, TunnelOptions? options = null, CancellationToken ct = default)
    {
        // A user-driven action supersedes any pending background auto-reconnect.
        var supersedesRetry = CancelAutoReconnect();

        // CancelAutoReconnect runs before waiting on the gate. A retry loop that is sleeping or
        // waiting for the gate therefore exits instead of competing with this call.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Only the in-flight states are rejected. Disconnected, Error and Connected all fall
            // through to a new connect, and so does the Connecting a cancelled retry left behind.
            if (_state is VpnState.Disconnecting || (_state is VpnState.Connecting && !supersedesRetry))
                throw new InvalidOperationException($"Cannot connect while in state {_state}.");

            _autoReconnectAttempt = 0;
            _currentOptions = options ?? TunnelOptions.Default;
            await InternalConnectAsync(uri, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Tear down the active tunnel. The kill switch is released unless lockdown is on.</summary>
    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        // Cancel any pending auto-reconnect BEFORE touching state — otherwise the
        // background retry loop could try to reinstate a tunnel the user just
        // explicitly asked to tear down.
        CancelAutoReconnect();

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Disconnect is idempotent: calling it when already idle does nothing, and the kill
            // switch and lockdown stay as they are.
            if (_state == VpnState.Disconnected || _state == VpnState.Disconnecting)
                return;

            _autoReconnectAttempt = 0;   // user-driven; forget any background retries
            await InternalDisconnectAsync(VpnState.Disconnected, ct).ConfigureAwait(false);

            if (_lockdownEnabled)
            {
                // Lockdown stays sealed — there is no VPN, so all internet is
                // blocked until the user connects (or turns Lockdown off).
                SafeApplyLockdownIdle();
            }
            else
            {
                SafeDisengageKillSwitch();     // normal Disconnect → open internet again
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>Switch from current connection to a new one without an explicit Disconnect.</summary>
    public async Task SwitchServerAsync(string newUri, TunnelOptions? options = null, CancellationToken ct = default)
    {
        // Explicit server switch wins over background auto-reconnect.
        var supersedesRetry = CancelAutoReconnect();

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _autoReconnectAttempt = 0;
            _currentOptions = options ?? TunnelOptions.Default;

            // From an idle or failed state there is no tunnel to tear down, so the normal connect
            // path with its Error handling is used.
            if (_state is VpnState.Disconnected or VpnState.Error)
            {
                await InternalConnectAsync(newUri, ct).ConfigureAwait(false);
                return;
            }

            if (_state is VpnState.Disconnecting || (_state is VpnState.Connecting && !supersedesRetry))
                throw new InvalidOperationException($"Cannot switch server while in state {_state}.");

            // Keep state as Connecting while we hot-swap so the UI shows activity.
            SetState(VpnState.Connecting, error: null);

            // Tear down the old tunnel but leave the kill switch in place (we
            // want traffic to keep being blocked during the reconnect window).
            await InternalDisconnectAsync(VpnState.Connecting, ct).ConfigureAwait(false);
            // A failed start ends in Error, as a failed connect does.
            await InternalConnectAsync(newUri, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// RoutingNotice is reported only while Connected, even if a runtime object exists in other
    /// states.
    /// </summary>
    public VpnStateSnapshot Snapshot() => new(
        State: _state,
        CurrentUri: _currentUri,
        ConnectedSinceUtc: _connectedSinceUtc,
        LastError: _lastError,
        RoutingNotice: _state == VpnState.Connected ? _runtime?.RoutingNotice : null);

    // ---------------------------------------------------------
    // Internals
    // ---------------------------------------------------------

    private async Task InternalConnectAsync(string uri, CancellationToken ct)
    {
        SetState(VpnState.Connecting, error: null);
        try
        {
            await InternalStartRuntimeAsync(uri, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Connect failed.");
            await SafeStopRuntimeAsync().ConfigureAwait(false);
            // The error text is the exception type name followed by its message, e.g.
            // "TimeoutException: <message>".
            SetState(VpnState.Error, error: ex.GetType().Name + ": " + ex.Message);
            // If lockdown is on, keep the internet sealed even though the
            // attempted connection failed — there is no tunnel to fall back to.
            if (_lockdownEnabled) SafeApplyLockdownIdle();
            // The exception is rethrown after the state is set, so callers see the failure and the
            // UI has already received the Error snapshot.
            throw;
        }
    }

    private async Task InternalStartRuntimeAsync(string uri, CancellationToken ct)
    {
        // Wall-clock origin for the whole connect flow. Each step logs the
        // cumulative [+Ms] since connect started, so any hang shows up
        // unambiguously in the log.
        var startedAtUtc = DateTime.UtcNow;
        // Elapsed time is truncated to whole milliseconds.
        static int Ms(DateTime st) => (int)(DateTime.UtcNow - st).TotalMilliseconds;

        _log.LogInformation("═══════════════════════════════════════════════════════════════════════");
        _log.LogInformation("▸ STEP 1/7 [+{Ms,5}ms] Parsing share URL ({Len} bytes)…", Ms(startedAtUtc), uri.Length);
        var profile = ShareUrlParser.Parse(uri);
        _currentUri = uri;
        _log.LogInformation(
            "  proto={Proto} server={Addr}:{Port} transport={Tr}",
            profile.ProtocolDisplayName, profile.Address, profile.Port,
            string.IsNullOrEmpty(profile.TransportRaw) ? "(default)" : profile.TransportRaw);

        var opts = _currentOptions;
        var dnsLabel = string.IsNullOrEmpty(opts.DnsEndpoint) ? "(system)" : opts.DnsEndpoint;
        _log.LogInformation(
            "▸ STEP 2/7 [+{Ms,5}ms] Connect attempt | routing={Routing} dns={Dns} killSwitch={Ks} lanBypass={Lan} splitDomains={Sd} splitIps={Si} splitApps={Sa}",
            Ms(startedAtUtc), opts.RoutingMode, dnsLabel, opts.KillSwitch, opts.LanBypass,
            opts.SplitBypassDomains?.Count ?? 0, opts.SplitBypassIps?.Count ?? 0, opts.SplitBypassApps?.Count ?? 0);

        // A connect while Connected replaces the running tunnel: the old runtime stops first.
        await SafeStopRuntimeAsync().ConfigureAwait(false);
        var runtime = new ProxyRuntime(_loggerFactory);
        runtime.UnexpectedExit += OnUnexpectedExit;
        // _runtime is assigned before StartAsync so that SafeStopRuntimeAsync can reap it if a
        // later step fails.
        _runtime = runtime;

        try
        {
            await runtime.StartAsync(profile, opts, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError("  ✗ runtime start failed at [+{Ms}ms]: {Type}: {Msg}",
                Ms(startedAtUtc), ex.GetType().Name, ex.Message);
            runtime.UnexpectedExit -= OnUnexpectedExit;
            _runtime = null;
            throw;
        }

        // The timestamp is taken before kill-switch setup. If that setup fails, the runtime is
        // stopped but this value stays until the next disconnect or error transition.
        _connectedSinceUtc = DateTime.UtcNow;

        // If Lockdown is on, engage the kill switch even when the user turned
        // the kill switch option off. Lockdown forces the system-wide sealed
        // guarantee regardless of the option flag.
        if (opts.KillSwitch || _lockdownEnabled)
        {
            _log.LogInformation("▸ STEP 6/7 [+{Ms,5}ms] Engaging kill switch (WFP filters, lockdown={Ld})…",
                Ms(startedAtUtc), _lockdownEnabled);
            try
            {
                var permits = BuildKillSwitchPermits();
                _killSwitch.Apply(permits, tunAdapterAlias: SingBoxConfigBuilder.TunInterfaceName);
                _log.LogInformation("  ✓ kill switch engaged (permits: {N})", permits.Count);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "  ✗ Kill switch engage failed; aborting connection.");
                // The runtime is stopped so that no tunnel runs without the requested filters. The
                // caller decides the resulting state.
                await SafeStopRuntimeAsync().ConfigureAwait(false);
                throw;
            }
        }
        else
        {
            _log.LogInformation("▸ STEP 6/7 [+{Ms,5}ms] Kill switch off (user setting)", Ms(startedAtUtc));
            // This clears filters left from an earlier session or from lockdown-idle when neither
            // the option nor lockdown asks for them.
            SafeDisengageKillSwitch();
        }

        _log.LogInformation(
            "▸ STEP 7/7 [+{Ms,5}ms] ✓ CONNECTED — traffic now routed via {Proto}://{Addr}:{Port}",
            Ms(startedAtUtc), profile.ProtocolDisplayName, profile.Address, profile.Port);
        _log.LogInformation("═══════════════════════════════════════════════════════════════════════");
        SetState(VpnState.Connected, error: null);
    }

    private void SafeDisengageKillSwitch()
    {
        try { _killSwitch.Disengage(); }
        catch (Exception ex) { _log.LogWarning(ex, "KillSwitch.Disengage threw."); }
    }

    /// <summary>
    /// Paths the kill switch must still allow: the sing-box and xray engine
    /// binaries. A binary that cannot be resolved is logged and skipped.
    /// </summary>
    private List<string> BuildKillSwitchPermits()
    {
        var permits = new List<string>();

        // sing-box.exe
        try
        {
            permits.Add(SingBoxBinariesLocator.ResolveSingBoxPath());
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "sing-box.exe not found for kill-switch permit.");
        }

        // xray.exe
        try
        {
            permits.Add(XrayBinariesLocator.ResolveXrayPath());
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex,
                "xray.exe not found for kill-switch permit (bridge mode would fail).");
        }

        return permits;
    }

    private void SafeApplyLockdownIdle()
    {
        try
        {
            var permits = BuildKillSwitchPermits();
            _killSwitch.Apply(permits, tunAdapterAlias: null);
            _log.LogInformation("Lockdown active — internet blocked until VPN connects (permits: {N}).", permits.Count);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Lockdown-idle engage failed; internet may not be sealed.");
        }
    }

    /// <summary>
    /// Startup hook: clear stale routes left behind by a previous abnormal
    /// exit (power loss, debugger kill, etc.). Failures are logged, not thrown.
    /// </summary>
    public async Task CleanupStaleStateAsync()
    {
        try
        {
            var cleanup = new TunNetworkConfigurator(_loggerFactory.CreateLogger<TunNetworkConfigurator>());
            await cleanup.CleanupStaleRoutesAsync(adapterName: SingBoxConfigBuilder.TunInterfaceName, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Startup stale-state cleanup failed.");
        }
    }

    public async Task InitializeLockdownAsync()
    {
        // Load the persisted lockdown preference.
        var persisted = LockdownStore.Load();
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _lockdownEnabled = persisted;
            // Sealing at startup happens only when idle. In any other state the preference is just
            // recorded and logged.
            if (persisted && _state == VpnState.Disconnected)
            {
                _log.LogInformation("Lockdown persisted ON — sealing internet at service startup.");
                SafeApplyLockdownIdle();
            }
            else
            {
                _log.LogInformation(
                    "Lockdown startup state: enabled={On}, vpnState={State}.",
                    persisted, _state);
            }
        }
        finally { _gate.Release(); }
    }

    public async Task SetLockdownAsync(bool enabled, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _lockdownEnabled = enabled;
            // The preference is persisted before filters are changed, so it survives even if
            // applying them fails.
            LockdownStore.Save(enabled);
            _log.LogInformation("Lockdown preference → {On} (vpnState={State}).", enabled ? "on" : "off", _state);

            // Turning lockdown off while connected leaves the filters as they are. DisconnectAsync
            // then releases them because _lockdownEnabled is false.
            if (_state == VpnState.Connected)
            {
                if (enabled)
                {
                    // Force full kill switch engage even if TunnelOptions.KillSwitch == false.
                    if (!_killSwitch.IsEngaged)
                    {
                        try
                        {
                            _killSwitch.Apply(BuildKillSwitchPermits(), tunAdapterAlias: SingBoxConfigBuilder.TunInterfaceName);
                        }
                        catch (Exception ex) { _log.LogError(ex, "Lockdown full-engage (connected) failed."); }
                    }
                }
            }
            else
            {
                // VPN idle: seal or release based on the new toggle.
                if (enabled) SafeApplyLockdownIdle();
                else         SafeDisengageKillSwitch();
            }
        }
        finally { _gate.Release(); }
    }

    // ----- Internals: disconnect + runtime start -----

    private async Task InternalDisconnectAsync(VpnState transitionTo, CancellationToken ct)
    {
        SetState(VpnState.Disconnecting, error: null);
        await SafeStopRuntimeAsync().ConfigureAwait(false);
        // SwitchServerAsync passes Connecting, which keeps _currentUri. Only a real disconnect
        // forgets the URI that auto-reconnect would reuse.
        _currentUri = transitionTo == VpnState.Disconnected ? null : _currentUri;
        _connectedSinceUtc = null;
        SetState(transitionTo, error: null);
    }

    private async Task SafeStopRuntimeAsync()
    {
        if (_runtime is null) return;
        var rt = _runtime;
        // The handler is detached before stopping, so a deliberate stop cannot start the reconnect
        // loop through OnUnexpectedExit.
        rt.UnexpectedExit -= OnUnexpectedExit;
        // _runtime is cleared before the first await, so a second caller returns early instead of
        // stopping the same runtime twice.
        _runtime = null;

        try { await rt.StopAsync().ConfigureAwait(false); }
        catch (Exception ex) { _log.LogWarning(ex, "Runtime stop threw."); }
        try { await rt.DisposeAsync().ConfigureAwait(false); }
        catch { /* ignore */ }
    }

    // ----- Unexpected-exit recovery -----

    private void OnUnexpectedExit(string childName, int exitCode)
    {
        // If the tunnel had already been up for a while, treat this as a fresh
        // failure episode — reset the retry budget so transient blips during a
        // long-running connection don't exhaust the bounded retry counter.
        if (_connectedSinceUtc is { } since &&
            (DateTime.UtcNow - since) >= StableConnectionThreshold)
        {
            // Stability is measured from _connectedSinceUtc, which is set once the runtime has
            // started. A tunnel that dies within 60 s of coming up keeps using the budget it
            // already spent.
            _autoReconnectAttempt = 0;
        }

        var uri = _currentUri;
        if (uri is null)
        {
            // Nothing to reconnect to → straight to Error.
            _log.LogWarning("Unexpected exit of {Child} (code {Code}) but no current URI; → Error.", childName, exitCode);
            // This is fire-and-forget because the event handler is synchronous.
            // TransitionToErrorAsync takes the gate on its own, so it waits behind any transition
            // in progress.
            _ = TransitionToErrorAsync($"{childName} exited unexpectedly with code {exitCode}");
            return;
        }

        _log.LogWarning(
            "Unexpected exit: {Child} (code {Code}). Auto-respawn attempt budget: {Used}/{Max}.",
            childName, exitCode, _autoReconnectAttempt, MaxAutoReconnectAttempts);

        // Each unexpected exit replaces the stored token source. Only the newest retry loop can
        // then be cancelled by CancelAutoReconnect, and any older loop is cancelled here.
        lock (_autoReconnectLock)
        {
            // Cancel any in-flight backoff/retry — we're starting a fresh episode.
            if (_autoReconnectCts is { } previous)
            {
                try { previous.Cancel(); } catch { }
                try { previous.Dispose(); } catch { }
            }
            var cts = new CancellationTokenSource();
            _autoReconnectCts = cts;
            var token = cts.Token;
            _autoReconnectTask = Task.Run(() => AutoReconnectLoopAsync(uri, childName, exitCode, token));
        }
    }

    private async Task AutoReconnectLoopAsync(string uri, string childName, int exitCode, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The budget is checked before the increment, so at most MaxAutoReconnectAttempts
            // retries run per episode. The counter is only reset by a user action or by a
            // connection that stayed up past StableConnectionThreshold.
            if (_autoReconnectAttempt >= MaxAutoReconnectAttempts)
            {
                _log.LogError(
                    "Auto-respawn budget exhausted ({Max} attempts); → Error.",
                    MaxAutoReconnectAttempts);
                await TransitionToErrorAsync(
                    $"{childName} kept exiting (code {exitCode}); gave up after {MaxAutoReconnectAttempts} reconnect attempts")
                    .ConfigureAwait(false);
                return;
            }

            _autoReconnectAttempt++;
            // Backoff doubles per attempt and is capped at 16 s. Attempts 1 to 5 wait 1, 2, 4, 8
            // and 16 s, about 31 s in all before the loop gives up.
            var backoff = TimeSpan.FromSeconds(Math.Min(16, 1 << (_autoReconnectAttempt - 1)));
            _log.LogInformation(
                "Auto-respawn attempt {N}/{Max} in {Backoff}.",
                _autoReconnectAttempt, MaxAutoReconnectAttempts, backoff);

            // Advertise Connecting so the UI shows the reconnect state.
            await SetStateUnderGateAsync(VpnState.Connecting, $"reconnecting ({_autoReconnectAttempt}/{MaxAutoReconnectAttempts})")
                .ConfigureAwait(false);

            try { await Task.Delay(backoff, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }

            // Take the state-machine gate. If the user disconnected (or
            // switched servers) while we were sleeping, the cancel above fires
            // and we exit before reaching here.
            try { await _gate.WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }

            try
            {
                // Make sure any half-dead runtime is reaped, then bring up a new one.
                await SafeStopRuntimeAsync().ConfigureAwait(false);
                // The loop's token is passed through, so a user action during start-up cancels the
                // attempt. That exits via the OperationCanceledException branch.
                await InternalStartRuntimeAsync(uri, ct).ConfigureAwait(false);
                _log.LogInformation("Auto-respawn attempt {N} succeeded.", _autoReconnectAttempt);
                return;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Auto-respawn attempt {N} failed.", _autoReconnectAttempt);
                // Defensive cleanup before the next iteration.
                await SafeStopRuntimeAsync().ConfigureAwait(false);
                // Loop re-checks the attempt budget.
            }
            finally
            {
                _gate.Release();
            }
        }
    }

    /// <summary>
    /// The source is swapped out under the lock and cancelled outside it. This does not wait for
    /// the loop, which notices cancellation at its next await. True when a retry loop was pending.
    /// </summary>
    private bool CancelAutoReconnect()
    {
        CancellationTokenSource? pending;
        lock (_autoReconnectLock)
        {
            pending = _autoReconnectCts;
            _autoReconnectCts = null;
        }
        if (pending is not null)
        {
            try { pending.Cancel(); } catch { }
            try { pending.Dispose(); } catch { }
        }
        return pending is not null;
    }

    private async Task TransitionToErrorAsync(string error)
    {
        // The wait has no token, so this waits as long as the gate is held.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await SafeStopRuntimeAsync().ConfigureAwait(false);
            _connectedSinceUtc = null;
            SetState(VpnState.Error, error: error);
            // Lockdown left on? Re-seal even after an error so we aren't in an
            // "open internet during error state" gap.
            if (_lockdownEnabled) SafeApplyLockdownIdle();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Take the state-machine gate and apply a state transition. Used by the
    /// auto-reconnect loop, which runs on a background task and therefore can't
    /// rely on the caller already holding the gate.
    /// </summary>
    private async Task SetStateUnderGateAsync(VpnState next, string? error)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { SetState(next, error); }
        finally { _gate.Release(); }
    }

    private void SetState(VpnState next, string? error)
    {
        // A repeated identical transition raises no event. The reconnect progress text differs per
        // attempt, so each attempt still reaches subscribers.
        if (_state == next && _lastError == error) return;
        _state = next;
        _lastError = error;

        _log.LogInformation("VpnController state → {State}{Err}", next, error is null ? "" : " (error: " + error + ")");
        // Subscriber exceptions are swallowed so that a faulty listener cannot abort a transition
        // halfway while the gate is held.
        try { StateChanged?.Invoke(Snapshot()); }
        catch (Exception ex) { _log.LogWarning(ex, "StateChanged subscriber threw."); }
    }

    // ----- IAsyncDisposable -----

    public async ValueTask DisposeAsync()
    {
        // Disconnect may re-apply lockdown-idle. The unconditional disengage that follows releases
        // the filters anyway before the kill switch is disposed.
        CancelAutoReconnect();
        try { await DisconnectAsync().ConfigureAwait(false); } catch { }
        SafeDisengageKillSwitch();
        try { _killSwitch.Dispose(); } catch { }
        // The gate is disposed last because DisconnectAsync above still needs it.
        _gate.Dispose();
    }
}
