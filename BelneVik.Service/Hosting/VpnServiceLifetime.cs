using System.Runtime.InteropServices;
using System.ServiceProcess;
using BelneVik.Service.Vpn;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BelneVik.Service.Hosting;

/// <summary>
/// <see cref="WindowsServiceLifetime"/> subclass that also accepts session-change
/// and power events, so the tunnel can be torn down when the last logged-on user
/// signs off, or when the machine resumes with no interactive user (as after a
/// fast-startup boot).
///
/// <para>
/// The base <see cref="WindowsServiceLifetime.OnSessionChange"/> and
/// <see cref="WindowsServiceLifetime.OnPowerEvent"/> still run; the teardown is
/// scheduled on a separate task and calls <see cref="VpnController.DisconnectAsync"/>
/// only if the tunnel is not already down.
/// </para>
/// </summary>
internal sealed class VpnServiceLifetime : WindowsServiceLifetime
{
    private readonly VpnController _vpn;
    private readonly ILogger _log;

    public VpnServiceLifetime(
        IHostEnvironment environment,
        IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory,
        IOptions<HostOptions> optionsAccessor,
        IOptions<WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor,
        VpnController vpn)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor, windowsServiceOptionsAccessor)
    {
        _vpn = vpn;
        _log = loggerFactory.CreateLogger<VpnServiceLifetime>();

        // Subscribe to session-change notifications so OnSessionChange fires.
        CanHandleSessionChangeEvent = true;

        // Subscribe to power notifications so OnPowerEvent sees resume events.
        CanHandlePowerEvent = true;
    }

    protected override void OnSessionChange(SessionChangeDescription changeDescription)
    {
        // The base handler runs first for every reason, not only logoff.
        base.OnSessionChange(changeDescription);

        // Only a logoff can leave the machine without a signed-in user.
        if (changeDescription.Reason != SessionChangeReason.SessionLogoff) return;

        // Run the teardown on a fresh task so the session-change handler
        // returns promptly.
        var leavingSession = changeDescription.SessionId;
        // The session id is copied into a local so the background task does not hold the change
        // description.
        _ = Task.Run(async () =>
        {
            try
            {
                // The leaving session is skipped because it may still be listed, with its user,
                // while it logs off.
                if (WtsSessions.AnyUserLoggedIn(excludeSessionId: leavingSession))
                {
                    // A fast user switch or another account still holds a session —
                    // the tunnel is machine-wide and only a last logoff (or full
                    // shutdown) should drop it.
                    _log.LogInformation(
                        "Session {Id} logged off; other users remain — tunnel untouched.",
                        leavingSession);
                    return;
                }

                await DisconnectIfUpAsync(
                    $"last user (session {leavingSession}) logged off — sign-out or shutdown"
                ).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Logoff-driven teardown failed.");
            }
        });
    }

    /// <summary>
    /// On a resume notification (<see cref="PowerBroadcastStatus.ResumeSuspend"/> or
    /// <see cref="PowerBroadcastStatus.ResumeAutomatic"/>) waits a second and, if no
    /// user session is logged on, tears the tunnel down so it doesn't stay up from
    /// before the shutdown (fast-startup boot). The base handler always runs.
    /// </summary>
    protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
    {
        // If both resume notifications arrive, two checks run. The state test in
        // DisconnectIfUpAsync skips the second once the tunnel is Disconnecting or Disconnected.
        if (powerStatus is PowerBroadcastStatus.ResumeSuspend or PowerBroadcastStatus.ResumeAutomatic)
        {
            // Give sessions a moment to show up after resume, then tear the
            // tunnel down if nobody is logged on.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                    if (WtsSessions.AnyUserLoggedIn()) return;
                    await DisconnectIfUpAsync("resumed with no interactive user — fast-startup boot").ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Resume-driven teardown check failed.");
                }
            });
        }

        // The teardown task does not affect the value reported back for the power event.
        return base.OnPowerEvent(powerStatus);
    }

    private async Task DisconnectIfUpAsync(string reason)
    {
        var s = _vpn.State;
        // Connected, Connecting and Error all lead to a disconnect; only a tunnel that is already
        // down or going down is left alone.
        if (s == VpnState.Disconnected || s == VpnState.Disconnecting) return;
        _log.LogInformation(
            "Tearing the tunnel down ({Reason}) so it can't resurface after a fast-startup resume.",
            reason);
        await _vpn.DisconnectAsync().ConfigureAwait(false);
    }

    private static class WtsSessions
    {
        private const int WtsActive = 0;
        private const int WtsDisconnected = 4;
        private const int WtsUserNameClass = 5;

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WTSEnumerateSessionsW(
            nint hServer, int reserved, int version,
            out nint ppSessionInfo, out int pCount);

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WTSQuerySessionInformationW(
            nint hServer, int sessionId, int wtsInfoClass,
            out nint ppBuffer, out int pBytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(nint pMemory);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WTS_SESSION_INFO
        {
            public int SessionId;
            public nint pWinStationName;
            public int State;
        }

        /// <summary>
        /// True iff at least one Windows session is Active or Disconnected with a
        /// logged-on user (i.e. not a blank Session 0 or empty interactive session).
        /// <paramref name="excludeSessionId"/> lets the logoff path ask "does anyone
        /// ELSE still hold a session?".
        /// </summary>
        public static bool AnyUserLoggedIn(int? excludeSessionId = null)
        {
            // If enumeration fails, this reports no user, so both callers go on to tear the tunnel
            // down.
            if (!WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out nint list, out int count)) return false;
            try
            {
                // With sequential layout the struct is 24 bytes in a 64-bit process (int, 4
                // padding, pointer, int, 4 padding) and 12 bytes in a 32-bit one.
                int stride = Marshal.SizeOf<WTS_SESSION_INFO>();
                for (int i = 0; i < count; i++)
                {
                    var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(list + i * stride);
                    if (excludeSessionId is { } skip && info.SessionId == skip) continue;
                    // A disconnected session still has a signed-in user, so it counts the same as
                    // an active one.
                    if (info.State is WtsActive or WtsDisconnected)
                    {
                        if (HasUser(info.SessionId)) return true;
                    }
                }
                return false;
            }
            finally { WTSFreeMemory(list); }
        }

        private static bool HasUser(int sessionId)
        {
            // A failed query counts as no user for that session.
            if (!WTSQuerySessionInformationW(IntPtr.Zero, sessionId, WtsUserNameClass,
                                             out nint buf, out int bytes)) return false;
            try
            {
                // bytes includes the trailing NUL on Unicode buffers, so >2
                // means at least one non-NUL char was returned.
                return bytes > 2 && !string.IsNullOrEmpty(Marshal.PtrToStringUni(buf));
            }
            finally { WTSFreeMemory(buf); }
        }
    }
}
