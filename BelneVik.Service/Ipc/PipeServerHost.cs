using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using BelneVik.Core.Diag;
using BelneVik.Ipc;
using BelneVik.Ipc.Protocol;
using BelneVik.Service.Vpn;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BelneVik.Service.Ipc;

/// <summary>
/// Hosts a named-pipe server and dispatches incoming RPC requests through an
/// <see cref="RpcDispatcher"/>. Each accepted client gets its own
/// <see cref="RpcConnection"/>; the accept loop lives on the hosted-service thread,
/// request handling on worker tasks. A cap on pipe instances prevents a local client
/// from pinning unbounded service resources.
/// </summary>
internal sealed class PipeServerHost : BackgroundService
{
    /// <summary>Enough for handoffs that briefly overlap, not a runaway client.</summary>
    private const int MaxConcurrentConnections = 4;

    private readonly ILogger<PipeServerHost> _log;
    private readonly RpcDispatcher _dispatcher;
    private readonly VpnController _vpn;

    /// <summary>Live connections keyed by their Id. Thread-safe by design.</summary>
    private readonly ConcurrentDictionary<Guid, RpcConnection> _connections = new();

    public PipeServerHost(
        ILogger<PipeServerHost> log,
        RpcDispatcher dispatcher,
        VpnController vpn)
    {
        _log = log;
        _dispatcher = dispatcher;
        _vpn = vpn;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.LogInformation("PipeServerHost starting. Pipe name: {Pipe}, protocol v{Ver}.",
            IpcConstants.PipeName, IpcConstants.ProtocolVersion);
        _log.LogInformation("Engine binaries: sing-box v{SingBox}, xray v{Xray}.",
            EngineVersions.SingBox(), EngineVersions.Xray());

        try
        {
            // Failures in either startup step are logged and swallowed so the pipe still comes up
            // and a UI can connect.
            await _vpn.CleanupStaleStateAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Startup stale-state cleanup failed.");
        }

        try
        {
            await _vpn.InitializeLockdownAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Lockdown startup init failed.");
        }

        // Subscribed before the accept loop; the outer finally always unsubscribes, so no
        // broadcast targets this host after ExecuteAsync ends.
        _vpn.StateChanged += OnStateChanged;
        int consecutiveFailures = 0;
        string? lastErrorSignature = null;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                NamedPipeServerStream? server = null;
                try
                {
                    server = CreatePipe();
                    await server.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);

                    var accepted = server;
                    // Cleared so the finally below does not dispose a pipe that the connection
                    // task now owns.
                    server = null; // ownership transferred to the connection task
                    consecutiveFailures = 0;
                    lastErrorSignature = null;
                    // Not awaited, so the loop immediately creates the next pipe instance. With
                    // four clients connected, creating a fifth instance fails and the loop falls
                    // into back-off until one disconnects.
                    _ = HandleConnectionAsync(accepted, stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Log only when the failure *changes* or every 20th repeat — otherwise a
                    // busy-looping fault fills the log file within seconds.
                    string signature = ex.GetType().FullName + "|" + ex.Message;
                    // This counts every consecutive failure, not only repeats of the same
                    // signature; any successful accept resets it.
                    consecutiveFailures++;

                    if (signature != lastErrorSignature)
                    {
                        lastErrorSignature = signature;
                        _log.LogError(ex, "Pipe server accept loop iteration failed.");
                    }
                    else if (consecutiveFailures % 20 == 0)
                    {
                        _log.LogError(
                            "Pipe server accept loop still failing ({Count}× same error: {Error}).",
                            consecutiveFailures, signature);
                    }

                    // Back-off up to 30 s so a misconfigured pipe doesn't spin a core.
                    int delayMs = Math.Min(30_000, 500 * (int)Math.Pow(2, Math.Min(consecutiveFailures - 1, 6)));
                    // Example: failures 1, 2, 3 give 500, 1000, 2000 ms; failure 7 gives 32000,
                    // capped to 30000. The exponent is capped at 6 so the product stays within int
                    // range.
                    try { await Task.Delay(delayMs, stoppingToken).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
                finally
                {
                    server?.Dispose();
                }
            }
        }
        finally
        {
            _vpn.StateChanged -= OnStateChanged;
        }

        _log.LogInformation("PipeServerHost stopping.");
    }

    /// <summary>
    /// Per-connection driver: wires up the connection in the dictionary, sends the
    /// initial state notification, awaits the connection's read loop, and tears it
    /// down cleanly on exit (avoid handle leaks).
    /// </summary>
    private async Task HandleConnectionAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        var conn = new RpcConnection(pipe, _dispatcher, _log);
        // Registered before the snapshot push so a state change between snapshot and registration
        // is still broadcast to this client.
        _connections[conn.Id] = conn;
        _log.LogInformation("Client connected on pipe (id={Id}).", conn.Id);

        // Push the current VPN state as soon as the client connects — saves
        // the UI a GetState() round-trip and removes the "first-state" race
        // where a StateChanged fires while no one is listening.
        try
        {
            var initial = _vpn.Snapshot();
            await conn.PushAsync(RpcDispatcher.BuildStateChangedNotification(initial), ct).ConfigureAwait(false);
        }
        catch
        {
            // Best-effort; the next state change event will reach them anyway.
        }

        try
        {
            await conn.RunAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* shutdown */ }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[conn {Id}] handler threw.", conn.Id);
        }
        finally
        {
            // Removed before disposal so broadcasts stop picking up a connection that is being
            // torn down.
            _connections.TryRemove(conn.Id, out _);
            try { await conn.DisposeAsync(); } catch { /* already disposed */  }
            // The pipe is disposed here because RpcConnection.DisposeAsync does not dispose its
            // stream.
            try { pipe.Dispose(); } catch { /* already disposed */ }
            _log.LogInformation("Client disconnected (id={Id}).", conn.Id);
        }
    }

    /// <summary>
    /// Fan-out a state-change notification to every connected client. Called from
    /// the <see cref="VpnController.StateChanged"/> event. Iteration snapshot taken
    /// before the per-connection write so the dictionary can mutate during a push.
    /// </summary>
    private async Task BroadcastStateChangedAsync(VpnStateSnapshot snapshot)
    {
        var notification = RpcDispatcher.BuildStateChangedNotification(snapshot);
        // ToArray copies the entries, so connections added or removed during the awaited pushes do
        // not disturb the iteration.
        foreach (var (_, conn) in _connections.ToArray())
        {
            try { await conn.PushAsync(notification).ConfigureAwait(false); }
            catch { /* conn will mark itself closed on next push attempt */ }
        }
    }

    /// <summary>
    /// When the service runs as LocalSystem (the usual installed-service case), the pipe
    /// gets an explicit DACL: SYSTEM full control + any INTERACTIVE user (the GUI)
    /// read/write. Without this, a non-admin GUI hits Access Denied on Connect.
    /// Otherwise the pipe is created with the default ACL.
    /// </summary>
    private NamedPipeServerStream CreatePipe()
    {
        var bufferSize = 4096;

        // Detect SYSTEM vs dev-mode by checking the service's own token. BCL's
        // NamedPipeServerStreamAcl.Create(...) is the only way to supply a DACL;
        // if the service runs as a regular user (e.g. from dotnet run), the default
        // pipe ACL is already fine and we avoid the more fragile ACL-creation path.
        bool isSystem = RunningAsLocalSystem();
        if (isSystem)
        {
            var security = new PipeSecurity();
            var sys = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            security.AddAccessRule(new PipeAccessRule(sys,
                PipeAccessRights.FullControl, AccessControlType.Allow));
            var interactive = new SecurityIdentifier(WellKnownSidType.InteractiveSid, null);
            security.AddAccessRule(new PipeAccessRule(interactive,
                // read/write but not FullControl (no pipe deletion by end users)
                PipeAccessRights.ReadData | PipeAccessRights.WriteData
                | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes
                | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes
                | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize,
                AccessControlType.Allow));

            return NamedPipeServerStreamAcl.Create(
                IpcConstants.PipeName,
                PipeDirection.InOut,
                MaxConcurrentConnections,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                bufferSize,
                bufferSize,
                security);
        }

        return new NamedPipeServerStream(
            IpcConstants.PipeName,
            PipeDirection.InOut,
            MaxConcurrentConnections,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            bufferSize,
            bufferSize);
    }

    private bool RunningAsLocalSystem()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var localSystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            // User can be null; the comparison with true treats that as not LocalSystem.
            bool isSystem = identity.User?.Equals(localSystemSid) == true;
            _log.LogDebug("Running as {Identity} (LocalSystem={IsSystem}).", identity.Name, isSystem);
            return isSystem;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not determine process identity; assuming non-SYSTEM.");
            return false;
        }
    }

    // Shared handler form so the += / -= pair in ExecuteAsync uses the same
    // method for subscribing and unsubscribing.
    private void OnStateChanged(VpnStateSnapshot s) => _ = BroadcastStateChangedAsync(s);
}
