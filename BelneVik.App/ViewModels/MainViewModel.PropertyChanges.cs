/*
 * Reacts to property changes on the main view model through the generated OnXChanged hooks.
 * Properties that affect commands re-evaluate which commands can run. Settings toggles are saved
 * to LocalSettings and logged to FileLog, except while _restoringSettings is set, so loading saved
 * values does not write them back. Selection properties copy the chosen value onto each option's
 * or server's IsSelected flag. Turning the kill switch off also clears and releases lockdown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using BelneVik.App.Settings;
using BelneVik.Core.Diag;
using BelneVik.Core.Vpn;

namespace BelneVik.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    public sealed record LogEntry(string Source, string Timestamp, string Level, string Message);

    private sealed class EmptyParams
    {
        public static readonly EmptyParams Instance = new();
    }

    private static readonly TimeSpan WatchdogInterval = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Read once per process from its start time, with millisecond precision.
    /// </summary>
    private static readonly string SessionStartStamp = Process.GetCurrentProcess().StartTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
    /// <summary>
    /// Splitting at '+' drops build metadata, so "1.4.2+abc" becomes "1.4.2"; if the attribute is
    /// absent the result is "0.0.0".
    /// </summary>
    private static readonly string AppVersion = typeof(MainViewModel).Assembly
            .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), inherit: false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion?.Split('+')[0] ?? "0.0.0";

    private static readonly TimeSpan AutoRefreshFloor = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan AutoRefreshDefault = TimeSpan.FromHours(2);

    partial void OnVpnStateChanged(string value) => RaiseCommandStates();

    partial void OnIsBusyChanged(bool value) => RaiseCommandStates();

    partial void OnServerUriInputChanged(string value) => RaiseCommandStates();

    partial void OnIsServiceConnectedChanged(bool value) => RaiseCommandStates();

    partial void OnSelectedTabIndexChanged(int value)
    {
        // Selecting tab 4 refreshes the log at once and starts the timer; any other tab stops it,
        // so the timer runs only while tab 4 is selected.
        if (value == 4)
        {
            RefreshLog();
            _logTimer.Start();
            return;
        }
        _logTimer.Stop();
    }

    partial void OnIsAutostartEnabledChanged(bool value)
    {
        if (_restoringSettings) return;
        // The registry change is tried first, and a failure only logs a warning: the requested
        // value is still saved and logged as applied.
        if (!(value ? AutostartManager.Enable() : AutostartManager.Disable()))
            FileLog.Write("app", "WARN", "autostart " + (value ? "enable" : "disable") + " failed (registry write).");
        LocalSettings.Update(s => s.Autostart = value);
        FileLog.Write("app", "INFO", "autostart → " + (value ? "on" : "off") + ".");
    }

    partial void OnIsLanBypassEnabledChanged(bool value)
    {
        if (_restoringSettings) return;
        LocalSettings.Update(s => s.LanBypass = value);
        FileLog.Write("app", "INFO", "LAN bypass → " + (value ? "on" : "off") + ".");
    }

    partial void OnIsAutoReconnectOnNetChangeChanged(bool value)
    {
        if (_restoringSettings) return;
        LocalSettings.Update(s => s.AutoReconnectOnNetChange = value);
        FileLog.Write("app", "INFO", "auto-reconnect on net change → " + (value ? "on" : "off") + ".");
        // Re-applied after saving, so the network watcher follows the new value.
        ApplyNetworkWatcher();
    }

    partial void OnIsConnectOnLaunchEnabledChanged(bool value)
    {
        if (_restoringSettings) return;
        LocalSettings.Update(s => s.ConnectOnLaunch = value);
        FileLog.Write("app", "INFO", "connect on launch → " + (value ? "on" : "off") + ".");
    }

    partial void OnIsKillSwitchEnabledChanged(bool value)
    {
        if (_restoringSettings) return;
        // Captured before the flags are cleared below; reading IsLockdownSaved afterwards would
        // always give false.
        var releaseLockdown = !value && IsLockdownSaved;
        if (!value)
        {
            IsLockdownPendingOn = false;
            IsLockdownSaved = false;
        }
        LocalSettings.Update(s =>
        {
            s.KillSwitch = value;
            // Cleared in the same update, so the saved settings never keep lockdown on while the
            // kill switch is off.
            if (!value) s.Lockdown = false;
        });
        if (releaseLockdown)
        {
            // Not awaited, so the log lines below are written without waiting for the release to
            // finish.
            ReleaseLockdownBestEffortAsync();
            FileLog.Write("app", "INFO", "kill switch off → lockdown disabled + released.");
        }
        FileLog.Write("app", "INFO", "kill switch → " + (value ? "on" : "off") + ".");
        SaveLockdownCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The ?. skips the notification while the command is still null.
    /// </summary>
    partial void OnIsLockdownPendingOnChanged(bool value) => SaveLockdownCommand?.NotifyCanExecuteChanged();

    partial void OnIsLockdownSavedChanged(bool value) => SaveLockdownCommand?.NotifyCanExecuteChanged();

    partial void OnSelectedDnsModeChanged(DnsMode value)
    {
        // The flags are synced before the restore check, so restored values show as selected too.
        foreach (var o in DnsOptions) o.IsSelected = o.Mode == value;
        if (_restoringSettings) return;
        LocalSettings.Update(s => s.DnsMode = DnsModes.ToKey(value));
        FileLog.Write("app", "INFO", "DNS → " + DnsModes.ToKey(value) + ".");
    }

    partial void OnCustomDnsEndpointChanged(string value)
    {
        if (_restoringSettings) return;
        LocalSettings.Update(s => s.CustomDnsEndpoint = value ?? string.Empty);
    }

    partial void OnSelectedRoutingModeChanged(RoutingMode value)
    {
        // Same pattern as the DNS options: flags first, then saving only outside a restore.
        foreach (var o in RoutingOptions) o.IsSelected = o.Mode == value;
        if (_restoringSettings) return;
        LocalSettings.Update(s => s.RoutingMode = RoutingModes.ToKey(value));
        FileLog.Write("app", "INFO", "routing mode → " + RoutingModes.ToKey(value) + ".");
    }

    partial void OnSplitBypassInputChanged(string value) => AddSplitBypassCommand?.NotifyCanExecuteChanged();

    partial void OnSelectedServerChanged(ServerItemVm? value)
    {
        ConnectSelectedServerCommand?.NotifyCanExecuteChanged();
        OnSubscriptionRoutingChanged();
        // ReferenceEquals marks only the same instance; a null value clears every flag.
        foreach (var d in Servers) d.IsSelected = ReferenceEquals(d, value);
        // A null selection returns here, so the saved key and ServerUriInput keep their previous
        // values.
        if (value is null) return;
        LocalSettings.Update(s => s.SelectedServerKey = value.StableKey);
        // Copies the server's URI into the input field, which in turn re-evaluates command states
        // through OnServerUriInputChanged.
        ServerUriInput = value.Uri;
    }

    partial void OnIsSubscriptionBusyChanged(bool value) => ConnectSelectedServerCommand?.NotifyCanExecuteChanged();

    partial void OnTokenInputChanged(string value)
    {
        // Both derived properties depend on the token text, so each edit raises change
        // notifications for them.
        OnPropertyChanged(nameof(OnboardingLooksLikeUrl));
        OnPropertyChanged(nameof(OnboardingButtonLabel));
    }

    partial void OnAddSubscriptionInputChanged(string value) => AddSubscriptionCommand?.NotifyCanExecuteChanged();
}
