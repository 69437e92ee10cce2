/*
 * Restores saved preferences into the main view model's observable state and wires the shell
 * commands: theme, logs, diagnostics, DNS and routing pickers, geo rule files, the connection
 * self-test, lockdown and split tunneling. InitShell reads LocalSettings with _restoringSettings
 * raised so the restored values are not written back. It then calls ApplyNetworkWatcher and
 * InitSplitTunnel. Network-address and resume events pass through a 4-second debounce and are
 * marshalled to the UI dispatcher before a reconnect is attempted. While the VPN is connected, a
 * one-second dispatcher timer turns cumulative adapter byte counters into proxy and direct speed
 * texts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelneVik.App.Settings;
using BelneVik.App.Theme;
using BelneVik.Core.Diag;
using BelneVik.Core.Net;
using BelneVik.Core.Vpn;
using static BelneVik.Ipc.Protocol.Payloads;
using Microsoft.Win32;

namespace BelneVik.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The commands in this block are assigned in InitShell, so they stay null until it has run.
    /// </summary>
    public IRelayCommand ReportProblemCommand { get; private set; }
    public IRelayCommand ToggleDnsPickerCommand { get; private set; }
    public IRelayCommand<string> SelectDnsModeCommand { get; private set; }
    public IRelayCommand ToggleRoutingPickerCommand { get; private set; }
    public IRelayCommand<string> SelectRoutingModeCommand { get; private set; }
    public IRelayCommand OpenGeoFolderCommand { get; private set; }
    public IRelayCommand RefreshGeoStatusCommand { get; private set; }
    public IAsyncRelayCommand DownloadGeoFilesCommand { get; private set; }

    /// <summary>
    /// Reads the same flag that DownloadGeoFilesAsync raises and clears, under a second name.
    /// </summary>
    public bool IsGeoDownloading => IsGeoDownloadInFlight;

    public IAsyncRelayCommand RunConnectionCheckCommand { get; private set; }

    /// <summary>
    /// Also true while a check is running, because RunConnectionCheckAsync first sets a placeholder
    /// text.
    /// </summary>
    public bool HasConnectionCheckReport => !string.IsNullOrWhiteSpace(ConnectionCheckReport);

    /// <summary>
    /// Restores state first and builds commands afterwards, so the picker options created at the
    /// end can mark the restored DNS and routing modes as selected.
    /// </summary>
    private void InitShell()
    {
        IsLightTheme = ThemeManager.IsLight;

        // Boot settings from LocalSettings (single source of truth) before the first
        // settings sync so restored values aren't pushed back redundantly.
        var boot = LocalSettings.LoadOrEmpty();
        // The finally block clears the flag even if a restore step throws, so later user changes
        // are not suppressed.
        _restoringSettings = true;
        try
        {
            IsAutostartEnabled = AutostartManager.IsEnabled;
            IsLanBypassEnabled = boot.LanBypass;
            // A null or empty DnsMode marks a first run. That case gets Cloudflare and saves it;
            // any other key goes through DnsModes.FromKey.
            var dnsUnset = string.IsNullOrEmpty(boot.DnsMode);
            SelectedDnsMode = dnsUnset
                ? DnsMode.Cloudflare
                : DnsModes.FromKey(boot.DnsMode);
            CustomDnsEndpoint = boot.CustomDnsEndpoint ?? string.Empty;
            if (dnsUnset)
            {
                // Persist the implicit default so the seeded setting survives restarts
                // (LocalSettings is the source of truth the sync reads).
                boot.DnsMode = DnsModes.ToKey(DnsMode.Cloudflare);
                boot.Save();
                FileLog.Write("app", "INFO", "DNS default applied → cloudflare (first run).");
            }
            IsAutoReconnectOnNetChange = boot.AutoReconnectOnNetChange;
            IsConnectOnLaunchEnabled = boot.ConnectOnLaunch;
            SelectedRoutingMode = RoutingModes.FromKey(boot.RoutingMode);
            IsKillSwitchEnabled = boot.KillSwitch;
        }
        finally
        {
            _restoringSettings = false;
        }
        // Lockdown is a persisted, service-enforced setting (not a transient VPN run
        // state). Mirror the saved value into both the pending toggle and the saved
        // snapshot.
        var restoredLockdown = boot.KillSwitch && boot.Lockdown;
        // Saved and pending start out equal, so there is nothing pending to save right after
        // launch.
        IsLockdownSaved = restoredLockdown;
        IsLockdownPendingOn = restoredLockdown;

        // Geo assets: ensure the folder exists and reflect presence of the geo data.
        GeoAssets.EnsureDir();
        IsGeoDataPresent = GeoAssets.GeoIpPresent;

        // Connection-stability: subscribe to network/resume events per persisted setting.
        ApplyNetworkWatcher();

        NavigateCommand = new RelayCommand<string>(target =>
        {
            // Targets that do not parse as an integer are ignored.
            if (int.TryParse(target, out var index)) SelectedTabIndex = index;
        });

        SetThemeCommand = new RelayCommand<string>(mode =>
        {
            // Any mode other than "light", including null, means dark. If the requested theme is
            // already active, the command returns before applying, saving or logging.
            var light = mode == "light";
            if (light == ThemeManager.IsLight) return;
            ThemeManager.Apply(light);
            IsLightTheme = light;
            LocalSettings.Update(s => s.LightTheme = light);
            FileLog.Write("app", "INFO", $"theme switched → {(light ? "light" : "dark")}.");
        });

        OpenLogsFolderCommand = new RelayCommand(() =>
        {
            try
            {
                var dir = FileLog.LogDirectory;
                // Creating the folder first means explorer always gets an existing path. Any
                // failure is only logged.
                Directory.CreateDirectory(dir);
                Process.Start(new ProcessStartInfo("explorer.exe", dir) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                FileLog.Exception("app", "OpenLogsFolder", ex);
            }
        });

        SaveDiagBundleCommand = new RelayCommand(() =>
        {
            try
            {
                // LastDiagBundlePath shows the bundle path on success and an error message on
                // failure.
                var path = DiagBundle.Save(singBoxVersion: SingBoxVersion, xrayVersion: XrayVersion);
                LastDiagBundlePath = path;
                FileLog.Write("app", "INFO", $"Diagnostic bundle saved to {path}.");
                // Reveal the file so it's easy to attach to a bug report.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                FileLog.Exception("app", "SaveDiagBundle", ex);
                LastDiagBundlePath = $"Ошибка: {ex.Message}";
            }
        });

        // Clears both text fields every time, so the report form always opens empty.
        ReportProblemCommand = new RelayCommand(() =>
        {
            ReportProblemText = string.Empty;
            ReportActivityText = string.Empty;
            IsReportFormVisible = true;
        });

        // Advanced / Stability
        SaveLockdownCommand = new AsyncRelayCommand(SaveLockdownAsync, () => CanSaveLockdown);

        // DNS picker
        ToggleDnsPickerCommand = new RelayCommand(() => IsDnsPickerOpen = !IsDnsLockedBySubscription && !IsDnsPickerOpen);
        SelectDnsModeCommand = new RelayCommand<string>(key =>
        {
            // Null or empty keys are ignored, and so is any selection while DNS is locked.
            if (string.IsNullOrEmpty(key) || IsDnsLockedBySubscription) return;
            SelectedDnsMode = DnsModes.FromKey(key);
        });

        // Routing picker
        ToggleRoutingPickerCommand = new RelayCommand(() =>
        {
            // A locked routing setting forces the picker closed instead of toggling it.
            if (IsRoutingLockedBySubscription) { IsRoutingPickerOpen = false; return; }
            // Geo file presence is re-read only when the picker is about to open, so it shows up
            // to date availability.
            if (!IsRoutingPickerOpen) RefreshGeoStatus();
            IsRoutingPickerOpen = !IsRoutingPickerOpen;
        });
        SelectRoutingModeCommand = new RelayCommand<string>(key =>
        {
            if (string.IsNullOrEmpty(key) || IsRoutingLockedBySubscription) return;
            SelectedRoutingMode = RoutingModes.FromKey(key);
        });

        OpenGeoFolderCommand = new RelayCommand(() =>
        {
            try
            {
                // EnsureDir both creates the geo folder and returns its path.
                var dir = GeoAssets.EnsureDir();
                Process.Start(new ProcessStartInfo("explorer.exe", dir) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                FileLog.Exception("app", "OpenGeoFolder", ex);
            }
        });

        RefreshGeoStatusCommand = new RelayCommand(RefreshGeoStatus);
        // The can-execute delegate reads IsGeoDownloadInFlight. DownloadGeoFilesAsync calls
        // NotifyCanExecuteChanged whenever that flag flips.
        DownloadGeoFilesCommand = new AsyncRelayCommand(DownloadGeoFilesAsync, () => !IsGeoDownloadInFlight);

        // Connection self-test
        RunConnectionCheckCommand = new AsyncRelayCommand(RunConnectionCheckAsync, () => !IsConnectionCheckRunning);

        // Six DNS choices and three routing choices, each built once. IsSelected is taken from the
        // values restored above.
        foreach (var mode in new[] { DnsMode.System, DnsMode.Cloudflare, DnsMode.Google,
                                      DnsMode.AdGuard, DnsMode.Quad9, DnsMode.Custom })
        {
            DnsOptions.Add(new DnsOptionVm(mode) { IsSelected = mode == SelectedDnsMode });
        }
        foreach (var mode in new[] { RoutingMode.AllVpn, RoutingMode.BypassRu, RoutingMode.WhitelistVpn })
        {
            RoutingOptions.Add(new RoutingOptionVm(mode) { IsSelected = mode == SelectedRoutingMode });
        }

        // App-level split tunneling: per-site/IP + per-app bypass lists.
        InitSplitTunnel();
    }

    /// <summary>Re-reads geo file presence into view state.</summary>
    private void RefreshGeoStatus()
    {
        _ = GeoAssets.EnsureDir();
        IsGeoDataPresent = GeoAssets.GeoIpPresent;
    }

    /// <summary>
    /// Returns at once if a check is already running. The running flag and the can-execute refresh
    /// keep the command disabled until the finally block resets them. The check is told whether
    /// VpnState is currently "Connected".
    /// </summary>
    private async Task RunConnectionCheckAsync()
    {
        if (IsConnectionCheckRunning) return;
        IsConnectionCheckRunning = true;
        RunConnectionCheckCommand.NotifyCanExecuteChanged();
        ConnectionCheckReport = "Проверка соединения…";
        try
        {
            var result = await ConnectionCheck.RunAsync(VpnState == "Connected");
            ConnectionCheckReport = result.Summary;
            FileLog.Write("app", "INFO", "connection self-test completed.");
        }
        catch (Exception ex)
        {
            // Exceptions become report text instead of propagating, so the command always ends
            // with a readable result.
            ConnectionCheckReport = "Ошибка проверки: " + ex.Message;
            FileLog.Exception("app", "RunConnectionCheck", ex);
        }
        finally
        {
            IsConnectionCheckRunning = false;
            RunConnectionCheckCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Downloads the geo files. Single-flight.</summary>
    private async Task DownloadGeoFilesAsync()
    {
        // The in-flight check and the finally reset keep only one download running at a time.
        if (IsGeoDownloadInFlight) return;
        IsGeoDownloadInFlight = true;
        DownloadGeoFilesCommand.NotifyCanExecuteChanged();
        GeoDownloadStatus = "Скачивание правил…";
        try
        {
            // Progress<T> created on the UI thread posts its callbacks back to that thread.
            // Without a percentage, bytes are shown in whole KB: 3,500,000 bytes appear as 3417
            // КБ.
            var progress = new Progress<DownloadProgress>(p =>
            {
                GeoDownloadStatus = p.PercentOrNull is int pct
                    ? $"Скачивание {p.FileLabel}: {pct}%"
                    : $"Скачивание {p.FileLabel}: {p.BytesDownloaded / 1024} КБ";
            });

            var result = await _geoDownloader.DownloadAsync(progress);
            switch (result)
            {
                case DownloadResult.Ok ok:
                    // Sizes use integer division. For example, 5,000,000 + 2,000,000 bytes is 6835
                    // KB and then 6 МБ, truncated.
                    GeoDownloadStatus = $"Обновлено {ok.CompletedUtc.ToLocalTime():dd.MM HH:mm} · {(ok.GeoIpBytes + ok.GeoSiteBytes) / 1024 / 1024} МБ";
                    RefreshGeoStatus();
                    FileLog.Write("app", "INFO", $"geo files downloaded: ip={ok.GeoIpBytes}B, site={ok.GeoSiteBytes}B.");
                    break;
                case DownloadResult.Failed failed:
                    GeoDownloadStatus = "Ошибка: " + failed.Message;
                    FileLog.Write("app", "WARN", "geo download failed: " + failed.Message);
                    break;
                // A cancellation only updates the status text and writes no log line.
                case DownloadResult.Cancelled:
                    GeoDownloadStatus = "Отменено.";
                    break;
            }
        }
        finally
        {
            IsGeoDownloadInFlight = false;
            DownloadGeoFilesCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Applies the pending lockdown toggle: persists to <see cref="LocalSettings.Lockdown"/>
    /// and pushes it to the service. On success the saved snapshot advances; when the
    /// service is unreachable the persisted value reverts and a toast explains why.
    /// </summary>
    private async Task SaveLockdownAsync()
    {
        // The pending value is captured before any await, so toggling the switch during the save
        // cannot change what gets stored.
        if (!CanSaveLockdown) return;
        IsLockdownSaving = true;
        SaveLockdownCommand.NotifyCanExecuteChanged();
        var target = IsLockdownPendingOn;
        try
        {
            // The value is written to disk before the service is asked. The else branch restores
            // IsLockdownSaved if the push fails, so disk and snapshot stay in step.
            LocalSettings.Update(s => s.Lockdown = target);
            if (await PushLockdownAsync(target))
            {
                // The saved snapshot advances only after the service has accepted the change.
                IsLockdownSaved = target;
                FileLog.Write("app", "INFO", $"lockdown saved → {(target ? "on" : "off")}.");
                ShowToast(target
                    ? "Локдаун включён. Без VPN интернет будет заблокирован."
                    : "Локдаун выключен.", "success");
            }
            else
            {
                // Service unreachable — roll the persisted value back to the saved snapshot.
                LocalSettings.Update(s => s.Lockdown = IsLockdownSaved);
                ShowToast("Не удалось сохранить — служба VPN недоступна. Попробуйте позже.", "error");
            }
        }
        catch (Exception ex)
        {
            FileLog.Exception("app", "SaveLockdown", ex);
            ShowToast("Не удалось сохранить локдаун.", "error");
        }
        finally
        {
            // Clearing IsLockdownSaving and refreshing can-execute lets the command become
            // available again after either outcome.
            IsLockdownSaving = false;
            SaveLockdownCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Asks the service to clear lockdown firewall rules. Best-effort.</summary>
    private async Task ReleaseLockdownBestEffortAsync()
    {
        // Succeeds silently. The toast appears only when the service is disconnected or the call
        // fails.
        if (await PushLockdownAsync(false)) return;
        ShowToast("Служба недоступна — блокировка интернета снимется после восстановления связи со службой.", "error");
    }

    /// <summary>
    /// Pushes a <c>set_lockdown</c> request straight to the service over its command
    /// pipe. Only attempted when the service is connected; returns false when the
    /// service is unreachable or rejects the call.
    /// </summary>
    private async Task<bool> PushLockdownAsync(bool enabled)
    {
        // Returns false without any call when the service is not connected.
        if (!IsServiceConnected) return false;
        try
        {
            // The response value is discarded. Success means only that the call completed without
            // throwing, and CancellationToken.None gives it no cancellation from this side.
            await _client.CallAsync<LockdownRequest, VpnStateResponse>(
                "set_lockdown",
                new LockdownRequest { Enabled = enabled },
                CancellationToken.None);
            return true;
        }
        catch (Exception ex)
        {
            FileLog.Exception("app", "PushLockdown", ex);
            return false;
        }
    }

    /// <summary>Subscribes to or detaches the network/resume events per the auto-reconnect setting.</summary>
    private void ApplyNetworkWatcher()
    {
        // Keeping the handlers in fields makes repeated calls idempotent: there is no double
        // subscription, and removal uses the same delegate instance that was added.
        if (IsAutoReconnectOnNetChange)
        {
            if (_netChangeHandler == null)
            {
                _netChangeHandler = new NetworkAddressChangedEventHandler(OnNetworkAddressChanged);
                NetworkChange.NetworkAddressChanged += _netChangeHandler;
            }
            if (_powerHandler == null)
            {
                _powerHandler = new PowerModeChangedEventHandler(OnPowerModeChanged);
                SystemEvents.PowerModeChanged += _powerHandler;
            }
        }
        else
        {
            if (_netChangeHandler != null)
            {
                NetworkChange.NetworkAddressChanged -= _netChangeHandler;
                _netChangeHandler = null;
            }
            if (_powerHandler != null)
            {
                SystemEvents.PowerModeChanged -= _powerHandler;
                _powerHandler = null;
            }
        }
    }

    /// <summary>
    /// Removes both handlers whatever the auto-reconnect setting is. The events are static, so a
    /// handler left attached would keep this view model reachable.
    /// </summary>
    private void DetachSystemHooks()
    {
        if (_netChangeHandler != null)
        {
            NetworkChange.NetworkAddressChanged -= _netChangeHandler;
            _netChangeHandler = null;
        }
        if (_powerHandler != null)
        {
            SystemEvents.PowerModeChanged -= _powerHandler;
            _powerHandler = null;
        }
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        // Only resume from sleep counts. It reuses the network-change path, so it shares the same
        // debounce window.
        if (e.Mode != PowerModes.Resume) return;
        FileLog.Write("app", "INFO", "system resumed from sleep — evaluating reconnect.");
        OnNetworkAddressChanged(sender, EventArgs.Empty);
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        // Debounce bursts of address-change events.
        var now = DateTime.UtcNow;
        // The debounce timestamp moves only when an event is accepted. With events at 0 s, 2 s and
        // 5 s, the first and third act and the second is dropped.
        if (now - _lastNetChangeUtc < TimeSpan.FromSeconds(4)) return;
        _lastNetChangeUtc = now;

        // Network events can arrive off the UI thread, so VPN state and commands are read on the
        // dispatcher.
        _ui.BeginInvoke(new Action(() =>
        {
            // Nothing happens when the user is disconnected or disconnecting, or when no server
            // URI has been entered.
            if (VpnState is "Disconnected" or "Disconnecting") return;
            if (string.IsNullOrWhiteSpace(ServerUriInput)) return;
            FileLog.Write("app", "INFO", "network change detected — kicking a reconnect.");
            // Started without awaiting. ReconnectAfterNetworkChangeAsync catches and logs its own
            // exceptions.
            _ = ReconnectAfterNetworkChangeAsync();
        }));
    }

    private async Task ReconnectAfterNetworkChangeAsync()
    {
        try
        {
            // Waits 800 ms, then prefers redialing the selected server. It falls back to
            // ConnectCommand only when that path cannot execute.
            await Task.Delay(800);
            if (SelectedServer != null && ConnectSelectedServerCommand.CanExecute(null))
            {
                FileLog.Write("app", "INFO", "network change — re-dialing selected server (switch/connect).");
                await ConnectSelectedServerCommand.ExecuteAsync(null);
                return;
            }
            if (ConnectCommand.CanExecute(null))
            {
                FileLog.Write("app", "INFO", "network change — reconnecting via server URI.");
                ConnectCommand.Execute(null);
            }
        }
        catch (Exception ex)
        {
            FileLog.Exception("app", "ReconnectAfterNetworkChange", ex);
        }
    }

    private void InitSpeed()
    {
        // InitSpeed must run before ApplySpeedMetricsState can start anything, because the start
        // and stop calls use ?. on a possibly null timer.
        _speedTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _speedTimer.Tick += (_, _) => SampleSpeeds();
    }

    /// <summary>Shows and starts the speed sampling while connected; stops it otherwise.</summary>
    private void ApplySpeedMetricsState()
    {
        var connected = VpnState == "Connected";
        // Acts only on a change between connected and not connected, so repeated state updates do
        // not reset the baselines.
        if (connected == IsSpeedMetricsVisible) return;
        IsSpeedMetricsVisible = connected;
        if (connected)
        {
            _lastTunBytesIn = _lastTunBytesOut = 0;
            _lastDirectBytesIn = _lastDirectBytesOut = 0;
            // MinValue marks the first tick after connecting as baseline-only. Speeds first appear
            // on the second tick and show "—" until then.
            _lastSpeedSampleUtc = DateTime.MinValue;
            ProxySpeedText = "—";
            DirectSpeedText = "—";
            _speedTimer?.Start();
            return;
        }
        _speedTimer?.Stop();
    }

    private void SampleSpeeds()
    {
        try
        {
            long tunIn = 0, tunOut = 0, directIn = 0, directOut = 0;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                IPv4InterfaceStatistics stats;
                // Adapters whose statistics throw are skipped, and the rest are still counted.
                try { stats = nic.GetIPv4Statistics(); }
                catch { continue; }

                // Any up, non-loopback adapter whose name contains "BelneVik" counts as tunnel
                // traffic, and every other adapter counts as direct. The counters are cumulative,
                // so only deltas between ticks matter.
                if (nic.Name.Contains("BelneVik", StringComparison.OrdinalIgnoreCase))
                {
                    tunIn += stats.BytesReceived;
                    tunOut += stats.BytesSent;
                }
                else
                {
                    directIn += stats.BytesReceived;
                    directOut += stats.BytesSent;
                }
            }

            var now = DateTime.UtcNow;
            if (_lastSpeedSampleUtc != DateTime.MinValue)
            {
                var seconds = (now - _lastSpeedSampleUtc).TotalSeconds;
                // Intervals of 0.1 s or less are skipped so that a very small divisor does not
                // produce a spike.
                if (seconds > 0.1)
                {
                    // Max clamps to zero when totals drop, for example when an adapter disappears.
                    // If the tunnel total rises from 10,000 to 30,480 in 1 s, the speed is 20,480
                    // B/s, shown as "20.0 КБ/с".
                    var tunDelta = Math.Max(0L, tunIn + tunOut - (_lastTunBytesIn + _lastTunBytesOut));
                    var directDelta = Math.Max(0L, directIn + directOut - (_lastDirectBytesIn + _lastDirectBytesOut));
                    ProxySpeedText = FormatBytesPerSec(tunDelta / seconds);
                    DirectSpeedText = FormatBytesPerSec(directDelta / seconds);
                }
            }

            _lastTunBytesIn = tunIn;
            _lastTunBytesOut = tunOut;
            _lastDirectBytesIn = directIn;
            _lastDirectBytesOut = directOut;
            _lastSpeedSampleUtc = now;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Divides by 1024 up to ГБ/с and picks decimals by size. For example, 512 becomes "512 Б/с",
    /// 1536 becomes "1.50 КБ/с", and 150,000 becomes "146 КБ/с".
    /// </summary>
    private static string FormatBytesPerSec(double bytesPerSec)
    {
        if (bytesPerSec < 1) return "0 Б/с";
        string[] units = { "Б/с", "КБ/с", "МБ/с", "ГБ/с" };
        var unit = 0;
        var value = bytesPerSec;
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        // Plain bytes are truncated to an integer, so 1023.9 shows as "1023 Б/с".
        if (unit == 0) return $"{(int)value} {units[unit]}";
        if (value >= 100) return $"{value:0} {units[unit]}";
        if (value >= 10) return $"{value:0.0} {units[unit]}";
        return $"{value:0.00} {units[unit]}";
    }

    /// <summary>
    /// After trimming, the input needs at least two characters. This is also the can-execute rule
    /// of AddSplitBypassCommand.
    /// </summary>
    public bool IsSplitBypassInputValid =>
        !string.IsNullOrWhiteSpace(SplitBypassInput) && SplitBypassInput.Trim().Length >= 2;

    public string SplitBypassSummary
    {
        get
        {
            // Site/IP entries and app entries are counted together. The texts cover 0, 1, and
            // everything else as a generic plural.
            var count = SplitBypassEntries.Count + SplitBypassApps.Count;
            return count switch
            {
                0 => "Все сайты и приложения через VPN",
                1 => "1 исключение",
                _ => $"{count} исключений",
            };
        }
    }

    public IRelayCommand AddSplitBypassCommand { get; private set; }
    public IRelayCommand<SplitBypassEntryVm> RemoveSplitBypassCommand { get; private set; }
    public IRelayCommand ToggleSplitTunnelPickerCommand { get; private set; }
    public IRelayCommand AddSplitBypassAppFromFileCommand { get; private set; }
    public IRelayCommand AddSplitBypassAppFromProcessCommand { get; private set; }
    public IRelayCommand<SplitBypassAppVm> RemoveSplitBypassAppCommand { get; private set; }

    /// <summary>
    /// Reloads settings and fills the lists with _restoringSettings raised, so PersistSplitBypass
    /// does not write back during the restore. Domains are added before IPs, and a null app list is
    /// treated as empty.
    /// </summary>
    private void InitSplitTunnel()
    {
        var settings = LocalSettings.LoadOrEmpty();
        _restoringSettings = true;
        try
        {
            var (domains, ips) = BypassEntry.Split(settings.SplitBypassDomains, settings.SplitBypassIps);
            foreach (var domain in domains)
                SplitBypassEntries.Add(SplitBypassEntryVm.ForDomain(domain));
            foreach (var ip in ips)
                SplitBypassEntries.Add(SplitBypassEntryVm.ForIp(ip));
            foreach (var path in settings.SplitBypassApps ?? new List<string>())
                SplitBypassApps.Add(SplitBypassAppVm.FromPath(path));
        }
        finally
        {
            _restoringSettings = false;
        }

        // Attached after the restore, these keep the summary text updated on every later add or
        // remove.
        SplitBypassEntries.CollectionChanged += (_, _) => OnPropertyChanged(nameof(SplitBypassSummary));
        SplitBypassApps.CollectionChanged += (_, _) => OnPropertyChanged(nameof(SplitBypassSummary));

        AddSplitBypassCommand = new RelayCommand(AddSplitBypass, () => IsSplitBypassInputValid);
        RemoveSplitBypassCommand = new RelayCommand<SplitBypassEntryVm>(RemoveSplitBypass);
        ToggleSplitTunnelPickerCommand = new RelayCommand(() => IsSplitTunnelPickerOpen = !IsSplitTunnelPickerOpen);
        AddSplitBypassAppFromFileCommand = new RelayCommand(AddSplitBypassAppFromFile);
        AddSplitBypassAppFromProcessCommand = new RelayCommand(AddSplitBypassAppFromProcess);
        RemoveSplitBypassAppCommand = new RelayCommand<SplitBypassAppVm>(RemoveSplitBypassApp);
    }

    private void AddSplitBypass()
    {
        // The length check repeats after normalization, so input that normalizes below two
        // characters is dropped.
        var raw = BypassEntry.Normalize(SplitBypassInput);
        if (raw.Length < 2) return;

        var entry = BypassEntry.IsAddress(raw) ? SplitBypassEntryVm.ForIp(raw) : SplitBypassEntryVm.ForDomain(raw);
        // Duplicates are matched case-insensitively against every entry, IP or domain. A duplicate
        // just clears the input and is neither added nor persisted.
        if (SplitBypassEntries.Any(e => e.Value.Equals(raw, StringComparison.OrdinalIgnoreCase)))
        {
            SplitBypassInput = string.Empty;
            return;
        }

        SplitBypassEntries.Add(entry);
        SplitBypassInput = string.Empty;
        PersistSplitBypass();
        FileLog.Write("app", "INFO", $"split-bypass added ({(entry.IsIp ? "ip" : "domain")}, total={SplitBypassEntries.Count}).");
    }

    /// <summary>
    /// A null entry is ignored. Otherwise the lists are persisted after removal even if the entry
    /// was not in the collection.
    /// </summary>
    private void RemoveSplitBypass(SplitBypassEntryVm? entry)
    {
        if (entry == null) return;
        SplitBypassEntries.Remove(entry);
        PersistSplitBypass();
        FileLog.Write("app", "INFO", $"split-bypass removed (total={SplitBypassEntries.Count}).");
    }

    /// <summary>
    /// Each call rewrites all three lists from the current collections, splitting entries by IsIp.
    /// It does nothing while a restore is in progress.
    /// </summary>
    private void PersistSplitBypass()
    {
        if (_restoringSettings) return;
        LocalSettings.Update(s =>
        {
            s.SplitBypassDomains = SplitBypassEntries.Where(e => !e.IsIp).Select(e => e.Value).ToList();
            s.SplitBypassIps = SplitBypassEntries.Where(e => e.IsIp).Select(e => e.Value).ToList();
            s.SplitBypassApps = SplitBypassApps.Select(a => a.Path).ToList();
        });
    }
}
