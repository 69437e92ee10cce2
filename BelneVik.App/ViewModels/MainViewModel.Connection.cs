using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelneVik.App.Ipc;
using BelneVik.App.Services;
using BelneVik.Core.Devices;
using BelneVik.Core.Diag;
using BelneVik.Core.Ping;
using BelneVik.Core.Subscription;
using BelneVik.Core.Xray;
using BelneVik.Core.Vpn;
using BelneVik.Ipc.Protocol;
using static BelneVik.Ipc.Protocol.Payloads;

namespace BelneVik.App.ViewModels;

/// <summary>
/// View-model for the main window. Owns the IPC client, tracks the VPN state
/// reported by the service and exposes RelayCommands bound from the XAML shell.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    // -----------------------------------------------------------------------
    // Connection / handshake
    // -----------------------------------------------------------------------

    /// <summary>
    /// Brings the service link up from scratch: closes a stale pipe, optionally has Windows restart
    /// the service with administrator rights, connects (starting the service when needed) and
    /// handshakes. Every failure ends here as an unavailable service with a message; nothing is
    /// thrown to the watchdog, recovery or command that called it.
    /// </summary>
    private async Task ConnectToServiceAsync(bool elevate)
    {
        IsBusy = true;
        IsServiceConnected = false;
        try
        {
            await _client.CloseAsync();
            if (elevate)
            {
                StatusLine = "Перезапуск службы…";
                var name = BelneVik.Ipc.IpcConstants.ServiceName;
                // "runas" shows the UAC prompt; a refused prompt throws and lands in the catch below.
                using var restart = Process.Start(new ProcessStartInfo("cmd.exe", $"/c net stop {name} & net start {name}")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                });
                if (restart is not null) await restart.WaitForExitAsync();
            }

            StatusLine = "Подключение к службе…";
            await EnsurePipeConnectedAsync();
            if (!await HandshakeAsync())
            {
                // HandshakeAsync has set StatusLine and LastError for the version mismatch.
                IsServiceUnavailable = true;
                await _client.CloseAsync();
                return;
            }

            IsServiceConnected = true;
            IsServiceUnavailable = false;
            StatusLine = "Служба подключена.";
            LastError = string.Empty;
            _watchdogPingFailures = 0;
            FileLog.Write("app", "INFO", $"service link up (protocol v{ServiceProtocolVersion}).");
        }
        catch (Exception ex)
        {
            IsServiceUnavailable = true;
            StatusLine = "Служба недоступна.";
            LastError = "Не удалось связаться со службой VPN. Нажмите «Повторить» или перезапустите службу.";
            FileLog.Exception("app", "ConnectToService", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Makes sure the pipe is connected, starting the service (or restarting
    /// it when it runs but does not answer) after a failed first attempt.
    /// Returns true only when a start/restart was needed to get the link up.
    /// </summary>
    private async Task<bool> EnsurePipeConnectedAsync()
    {
        if (_client.IsConnected) return false; // established => nothing to do

        try
        {
            // Only timeout, cancellation and IO failures lead to a service start or restart; any
            // other exception propagates from this first attempt unchanged.
            await _client.ConnectAsync(TimeSpan.FromSeconds(3));
            return false;
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException
                                   or System.IO.IOException)
        {
            // A running-but-silent service needs a restart, because starting an already running
            // service would change nothing.
            var running = await ServiceControl.IsRunningAsync();
            FileLog.Write("app", "INFO",
                running
                    ? "Pipe connect failed but service reports RUNNING — forcing a restart…"
                    : "Pipe connect failed; attempting to start the service…");

            StatusLine = running
                ? "Служба не отвечает — перезапуск…"
                : "Запуск службы…";

            // A running but unresponsive service is restarted; a stopped one
            // is started.
            var started = running
                ? await ServiceControl.TryRestartAsync(TimeSpan.FromSeconds(20))
                : await ServiceControl.TryEnsureRunningAsync(TimeSpan.FromSeconds(12));

            // Rethrows the original connect exception, so the caller sees the pipe failure rather
            // than the start/restart failure; the service-control result itself is not reported.
            if (!started) throw;

            // The pipe instance the new service owns appears asynchronously —
            // bound the wait so an even-later failure cannot hang startup.
            await _client.ConnectAsync(TimeSpan.FromSeconds(5));
            // True tells the caller that the link came up only after a service start or restart.
            return true;
        }
    }

    /// <summary>
    /// Pulls the service's version first, bails with an actionable message on a
    /// mismatch, then fetches HWID + VPN state. The whole exchange is time-boxed
    /// so an unresponsive service fails instead of blocking forever.
    /// </summary>
    private async Task<bool> HandshakeAsync()
    {
        // One 8 s budget covers all three calls together, not each call. A slow ping leaves less
        // time for get_hwid and get_vpn_state.
        using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        var ping = await _client.CallAsync<PingRequest, PingResponse>(
            "ping",
            new PingRequest { Nonce = Guid.NewGuid().ToString("N") },
            budget.Token);

        ServiceProtocolVersion = ping.ProtocolVersion;
        // The check runs before any other call, so hwid and state payloads are never parsed from a
        // mismatched service. ServiceProtocolVersion is set first so the service's version stays
        // visible even on a mismatch.
        if (ping.ProtocolVersion != 1)
        {
            LastError = "Версии приложения и службы не совпадают. "
                      + "Переустановите приложение.";
            StatusLine = "Несовместимая версия.";
            FileLog.Write("app", "WARN",
                $"protocol mismatch: client v1, service v{ping.ProtocolVersion}.");
            return false;
        }

        var hwid = await _client.CallAsync<EmptyParams, HwidResponse>(
            "get_hwid", EmptyParams.Instance, budget.Token);
        Hwid = hwid.Hwid;
        UserAgent = hwid.UserAgent;
        VerOs = hwid.VerOs;
        DeviceModel = hwid.DeviceModel;
        // An empty or null version shows as "—".
        SingBoxVersion = string.IsNullOrEmpty(hwid.SingBoxVersion) ? "—" : hwid.SingBoxVersion;
        XrayVersion = string.IsNullOrEmpty(hwid.XrayVersion) ? "—" : hwid.XrayVersion;

        var state = await _client.CallAsync<EmptyParams, VpnStateResponse>(
            "get_vpn_state", EmptyParams.Instance, budget.Token);
        ApplyState(state);
        return true;
    }

    // -----------------------------------------------------------------------
    // VPN control
    // -----------------------------------------------------------------------

    private async Task ConnectAsync()
    {
        // The guard blocks overlapping connect/disconnect calls. IsBusy is always cleared in
        // finally.
        if (IsBusy || !IsServiceConnected) return;
        IsBusy = true;
        VpnError = null;
        try
        {
            // The trimmed URI is the one used for the lookup, the log and the request alike.
            var uri = ServerUriInput.Trim();
            var server = ServerForUri(uri);
            // Only host:port is logged; the rest of the URI is never written to the log.
            FileLog.Write("app", "INFO", "connect requested (" + UriHostPort(uri) + ")");

            // Make sure geosite/geoip exist before asking the service to honor a
            // split-routing mode.
            EnsureSubscriptionGeoData();

            var req = new ConnectRequest
            {
                Uri = uri,
                LanBypass = IsLanBypassEnabled,
                DnsEndpoint = DnsModes.EndpointFor(SelectedDnsMode, CustomDnsEndpoint),
                RoutingMode = RoutingModes.ToKey(SelectedRoutingMode),
                SplitBypassDomains = SplitBypassDomainArray,
                SplitBypassIps = SplitBypassIpArray,
                SplitBypassApps = SplitBypassAppArray,
                KillSwitch = IsKillSwitchEnabled,
                // The matching server's own routing config; none for a URI
                // that matches no listed server.
                XrayTemplate = server?.XrayTemplate,
                HappRouting = server?.HappRouting,
            };
            // The returned state is discarded here; the view changes only through state_changed
            // notifications handled in OnNotification.
            await _client.CallAsync<ConnectRequest, VpnStateResponse>(
                "connect", req);
        }
        catch (RpcException rpc)
        {
            // RPC errors and other failures show the same user message; only the log tells them
            // apart.
            VpnError = "Не удалось подключиться к серверу. Проверьте интернет и попробуйте снова.";
            FileLog.Write("app", "ERROR", $"connect RPC error {rpc.Code}: {rpc.Message}");
        }
        catch (Exception ex)
        {
            VpnError = "Не удалось подключиться к серверу. Проверьте интернет и попробуйте снова.";
            FileLog.Exception("app", "ConnectAsync", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task DisconnectAsync()
    {
        if (IsBusy || !IsServiceConnected) return;
        IsBusy = true;
        try
        {
            await _client.CallAsync<EmptyParams, VpnStateResponse>(
                "disconnect", EmptyParams.Instance);
        }
        catch (Exception ex)
        {
            VpnError = "Не удалось отключиться. Попробуйте ещё раз.";
            FileLog.Exception("app", "DisconnectAsync", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Asks the service to shut itself down. Returns whether the service
    /// acknowledged before `ct` fired or the 3 s limit ran out.
    /// </summary>
    public async Task<bool> RequestServiceShutdownAsync(CancellationToken ct = default)
    {
        if (!IsServiceConnected) return false;

        try
        {
            // Time-box this so a busy/hung service can't stall shutdown forever.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Whichever fires first ends the wait: the caller's token or the 3 s limit.
            cts.CancelAfter(TimeSpan.FromSeconds(3));
            await _client.CallAsync<EmptyParams, VpnStateResponse>(
                "shutdown_service", EmptyParams.Instance, cts.Token).ConfigureAwait(false);
            FileLog.Write("app", "INFO", "service shutdown ack received.");
            return true;
        }
        catch (Exception ex)
        {
            FileLog.Exception("app", "RequestServiceShutdown", ex);
            // Any failure, including the timeout, is logged and reported as false. Callers cannot
            // tell a refusal from a timeout.
            return false;
        }
    }


    private async Task ToggleConnectionAsync()
    {
        // Connecting counts as busy, so toggling during a connect attempt disconnects. Every other
        // state, Error included, connects.
        var busy = VpnState is "Connected" or "Connecting";
        if (busy)
            await DisconnectAsync();
        else
            await ConnectAsync();
    }

    private void OnNotification(RpcMessage msg)
    {
        // Only state_changed is handled and every other method is ignored. The JSON is
        // deserialized on the calling thread and applied on the UI dispatcher.
        if (msg.Method == "state_changed" && msg.Params is { } p)
        {
            var state = JsonSerializer.Deserialize<VpnStateNotification>(
                p, RpcJson.Options);
            // A payload that deserializes to null is dropped and the current state is kept.
            if (state is null) return;
            _ui.BeginInvoke(() => ApplyState(state));
        }
    }

    private void OnServiceDisconnected()
    {
        _ui.BeginInvoke(() =>
        {
            IsServiceConnected = false;
            IsServiceUnavailable = true;
            StatusLine = "Служба остановлена.";
            LastError = "Связь со службой VPN потеряна. Нажмите «Повторить».";
            // The service can no longer report state, so the view is reset locally to Disconnected
            // and the uptime is cleared.
            VpnState = "Disconnected";
            ConnectedSinceUtc = null;
            _uptimeTimer.Stop();
            RefreshUptimeLabel();
            // Pipe lost — bring the service back in the background.
            AutoRecoverServiceAsync();
        });
    }

    private void ApplyState(VpnStateResponse s)
    {
        VpnState = s.State;
        CurrentUri = s.CurrentUri;
        VpnError = s.LastError;
        RoutingNotice = s.RoutingNotice;
        // Must run after VpnState and CurrentUri are assigned, because it reads both.
        UpdateConnectedServer();

        // ConnectedSince is the service's authoritative Connected-entry
        // moment; without it the uptime is cleared.
        if (!string.IsNullOrEmpty(s.ConnectedSince)
            && DateTime.TryParse(s.ConnectedSince, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var cs))
        {
            // RoundtripKind keeps a trailing Z or offset, so ToUniversalTime converts correctly. A
            // stamp without zone info parses as Unspecified and is treated as local time.
            ConnectedSinceUtc = cs.ToUniversalTime();
        }
        else
        {
            ConnectedSinceUtc = null;
        }

        // Both checks use IsEnabled, so a repeated Connected state does not restart the timer and
        // a repeated non-Connected state does not stop it twice.
        if (VpnState == "Connected" && !_uptimeTimer.IsEnabled) _uptimeTimer.Start();
        if (VpnState != "Connected" && _uptimeTimer.IsEnabled) _uptimeTimer.Stop();
        RefreshUptimeLabel();
        ApplySpeedMetricsState();
        RaiseCommandStates();
    }

    /// <summary>
    /// Resolves the server card for the current URI: a listed server when one
    /// matches, otherwise one parsed from the URI itself.
    /// </summary>
    internal void UpdateConnectedServer()
    {
        // Disconnected and Error clear the card even when the service still reports a URI. Every
        // other state, Connecting included, keeps it.
        if (string.IsNullOrEmpty(CurrentUri) || VpnState is "Disconnected" or "Error")
        {
            ConnectedServer = null;
            return;
        }

        // An exact ordinal match, so a URI differing only in case or encoding falls through to
        // parsing.
        var server = Servers.FirstOrDefault(s =>
            string.Equals(s.Uri, CurrentUri, StringComparison.Ordinal));
        if (server is null)
        {
            // An unparseable URI leaves the card empty instead of throwing out of ApplyState.
            try { server = new ServerItemVm(ShareUrlParser.Parse(CurrentUri)); }
            catch { server = null; }
        }
        ConnectedServer = server;
    }

    private void RaiseCommandStates()
    {
        (ConnectCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
        (DisconnectCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
        (ToggleConnectionCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
        (ReconnectServiceCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
        (RestartServiceCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
        ConnectSelectedServerCommand?.NotifyCanExecuteChanged();
        // These computed properties have no generated notifications, so they must be raised by
        // hand whenever state changes.
        OnPropertyChanged("IsConnectButtonEnabled");
        OnPropertyChanged("IsDisconnectButtonEnabled");
        OnPropertyChanged("IsToggleEnabled");
        OnPropertyChanged("ConnectButtonLabel");
        OnPropertyChanged("IsConnectSelectedEnabled");
    }

    /// <summary>
    /// Stops timers, detaches the system hooks and closes the IPC pipe so the
    /// service's listener sees the disconnect cleanly.
    /// </summary>
    public void Cleanup()
    {
        try
        {
            _uptimeTimer.Stop();
            _serviceWatchdogTimer?.Stop();
            DetachSystemHooks();
            // Waited for, since the process ends right after; CloseAsync never resumes on the UI
            // thread, so this cannot deadlock, and its errors land in the catch below.
            _client.CloseAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex) { FileLog.Exception("app", "Cleanup", ex); }
    }

    private void RefreshUptimeLabel()
    {
        if (ConnectedSinceUtc is null || VpnState != "Connected")
        {
            ConnectedUptime = string.Empty;
            return;
        }
        // For example, 1 day 2 h 3 min 4 s renders as "1д 02:03:04", and 90 minutes renders as
        // "01:30:00".
        var elapsed = DateTime.UtcNow - ConnectedSinceUtc.Value;
        // Render as HH:mm:ss, with a day prefix once we cross 24h (rare but
        // possible if user keeps the VPN up for a week straight).
        ConnectedUptime = elapsed.TotalDays >= 1
            ? $"{(int)elapsed.TotalDays}д {elapsed.Hours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}"
            : $"{elapsed.Hours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
    }

    /// <summary>Logs only the host:port of a URI — never the secret-bearing remainder.</summary>
    private static string UriHostPort(string uri)
    {
        try
        {
            var u = new Uri(uri);
            return u.IsAbsoluteUri ? $"{u.Host}:{u.Port}" : "<relative>";
        }
        catch { return "<unparseable>"; }
    }

    public bool HasDevices => Devices.Count > 0;

    public IAsyncRelayCommand RefreshDevicesCommand { get; private set; } = null!;
    public IAsyncRelayCommand<DeviceItemVm> RemoveDeviceCommand { get; private set; } = null!;

    private void InitDevices()
    {
        _devicesRepo = new DevicesRepository(_repo.Api);

        RefreshDevicesCommand = new AsyncRelayCommand(() =>
        {
            // Only the command sets this flag, so the startup load stays silent.
            // RefreshDevicesAsync clears it in finally whatever the outcome.
            _devicesToastRequested = true;
            return RefreshDevicesAsync();
        });
        RemoveDeviceCommand = new AsyncRelayCommand<DeviceItemVm>(RemoveDeviceAsync);

        Devices.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasDevices));
    }

    public async Task LoadDevicesOnStartupAsync()
    {
        // With no token the startup load does nothing and leaves the list untouched; the refresh
        // path instead clears it and shows a sign-in note.
        if (!HasAuthToken) return;
        try { await RefreshDevicesAsync(); }
        catch (Exception ex) { FileLog.Exception("devices", "LoadOnStartup", ex); }
    }

    private async Task RefreshDevicesAsync()
    {
        // This guard also silently drops a manual refresh while another load or a removal is
        // running.
        if (IsDevicesBusy) return;
        if (!HasAuthToken)
        {
            Devices.Clear();
            DevicesLimitText = string.Empty;
            DevicesNote = "Войдите в аккаунт, чтобы увидеть свои устройства.";
            return;
        }

        IsDevicesBusy = true;
        DevicesNote = "Загрузка устройств…";
        try
        {
            var result = await _devicesRepo.LoadAsync(_tokenStore.Current);
            ApplyDevicesState(result);
            if (_devicesToastRequested)
            {
                ShowToast("Список устройств обновлён", "success");
            }
        }
        catch (Exception ex)
        {
            DevicesNote = "Ошибка загрузки устройств: " + ex.Message;
            if (_devicesToastRequested)
            {
                ShowToast("Ошибка загрузки устройств", "error");
            }
            FileLog.Exception("devices", "RefreshDevicesAsync", ex);
        }
        finally
        {
            _devicesToastRequested = false;
            IsDevicesBusy = false;
        }
    }

    private async Task RemoveDeviceAsync(DeviceItemVm? item)
    {
        if (item is null || IsDevicesBusy) return;
        var token = _tokenStore.Current;
        if (string.IsNullOrEmpty(token))
        {
            DevicesNote = "Нет токена авторизации.";
            return;
        }
        IsDevicesBusy = true;
        DevicesNote = "Удаление устройства…";
        try
        {
            var (ok, text) = await _devicesRepo.RemoveAsync(token, item.Hwid);
            // On success this text is soon replaced, because RefreshDevicesAsync overwrites
            // DevicesNote with its loading and result notes.
            DevicesNote = text;
            FileLog.Write("devices", ok ? "INFO" : "WARN",
                "remove device " + item.ShortHwid + ": " + (ok ? "ok" : "failed"));
            // Only refresh on success.
            if (ok)
            {
                // Clear the busy flag first so the refresh's own re-entrancy
                // guard lets it run.
                IsDevicesBusy = false;
                await RefreshDevicesAsync();
            }
        }
        catch (Exception ex)
        {
            DevicesNote = "Ошибка удаления: " + ex.Message;
            FileLog.Exception("devices", "RemoveDeviceAsync", ex);
        }
        finally
        {
            // Cleared again here because the success path's early reset does not cover the failure
            // and exception paths.
            IsDevicesBusy = false;
        }
    }

    private void ApplyDevicesState(DevicesRepository.DevicesState state)
    {
        switch (state)
        {
            case DevicesRepository.DevicesState.NoAuth:
                Devices.Clear();
                DevicesLimitText = string.Empty;
                DevicesNote = "Не авторизовано. Войдите через бота.";
                break;
            case DevicesRepository.DevicesState.Loaded loaded:
                Devices.Clear();
                var selfHwid = _fingerprint.Hwid;
                foreach (var d in loaded.Devices)
                    Devices.Add(new DeviceItemVm(d, selfHwid));
                // For example, 3 devices with limit 5 give "3 из 5"; with no limit the text is
                // just "3".
                DevicesLimitText = loaded.Limit is { } limit
                    ? $"{loaded.Devices.Count} из {limit}"
                    : loaded.Devices.Count.ToString();
                DevicesNote = loaded.Devices.Count == 0
                    ? "Пока ни одного устройства не зарегистрировано."
                    : string.Empty;
                break;
            // Failed only updates the note; the previously shown list stays.
            case DevicesRepository.DevicesState.Failed failed:
                DevicesNote = failed.Message;
                break;
        }
    }


    // --- Log viewer ---------------------------------------------------

    public IRelayCommand RefreshLogCommand { get; private set; } = null!;
    public IRelayCommand ClearLogViewCommand { get; private set; } = null!;

    private void InitLog()
    {
        _logTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        _logTimer.Tick += (_, _) => RefreshLog();

        RefreshLogCommand = new RelayCommand(() =>
        {
            // -1 never equals a real file size, so the next RefreshLog always rereads both files.
            _lastAppSize = -1;
            _lastSvcSize = -1;
            RefreshLog();
        });
        ClearLogViewCommand = new RelayCommand(() => LogLines.Clear());
    }

    private void RefreshLog()
    {
        try
        {
            var appPath = FileLog.PathFor("app");
            var svcPath = FileLog.PathFor("service");
            var appSize = File.Exists(appPath) ? new FileInfo(appPath).Length : 0L;
            var svcSize = File.Exists(svcPath) ? new FileInfo(svcPath).Length : 0L;
            // Both sizes unchanged means nothing new was written, so the reread, merge and sort
            // are skipped.
            if (appSize == _lastAppSize && svcSize == _lastSvcSize) return;
            _lastAppSize = appSize;
            _lastSvcSize = svcSize;

            var all = new List<LogEntry>(capacity: 1000);
            if (appSize > 0) ReadInto(appPath, "app", all);
            if (svcSize > 0) ReadInto(svcPath, "svc", all);
            // Drop lines that predate this app session.
            all.RemoveAll(e => string.CompareOrdinal(e.Timestamp, SessionStartStamp) < 0);
            // Merge both files by their ISO timestamp.
            all.Sort((a, b) => string.CompareOrdinal(a.Timestamp, b.Timestamp));
            // The list is sorted first, so this keeps the newest 500. For example, 730 entries
            // keep indices 230–729.
            var trimmed = all.Count > 500
                ? all.GetRange(all.Count - 500, 500)
                : all;
            LogLines.Clear();
            foreach (var e in trimmed) LogLines.Add(e);
        }
        catch (Exception ex)
        {
            FileLog.Exception("app", "RefreshLog", ex);
        }
    }

    static void ReadInto(string path, string source, List<LogEntry> sink)
    {
        try
        {
            string raw;
            // ReadWrite | Delete sharing lets the logging processes keep appending to or replacing
            // the file while it is read.
            using (var fs = new FileStream(path, FileMode.Open,
                       FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs))
                raw = sr.ReadToEnd();

            // Splitting on '\n' handles both line endings; each line's '\r' is trimmed below.
            var lines = raw.Split('\n');

            // Continuation lines without a timestamp are folded into the
            // preceding entry, so a multi-line event lands as ONE panel entry.
            LogEntry? current = null;
            var extra = new StringBuilder();
            void Flush()
            {
                if (current is null) return;
                var message = extra.Length > 0
                    ? current.Message + "\n" + extra.ToString().TrimEnd('\n')
                    : current.Message;
                // The record is copied with the folded message; the continuation text loses its
                // trailing newline.
                sink.Add(current with { Message = message });
                extra.Clear();
                current = null;
            }

            foreach (var rawLine in lines)
            {
                var line = rawLine.TrimEnd('\r');
                // Blank lines are skipped, so they never become part of a folded message.
                if (line.Length == 0) continue;
                // Lines before the first timestamped line have no entry to attach to and are
                // dropped.
                if (HasTimestamp(line))
                {
                    Flush();
                    current = ParseLine(source, line);
                }
                else if (current is not null)
                {
                    extra.Append(line).Append('\n');
                }
            }
            // The final Flush is required, otherwise the last entry in the file would never reach
            // the sink.
            Flush();
        }
        catch { /* concurrent writer — next tick sees the final bytes */ }
    }

    /// <summary>Real log lines open with a 23-char timestamp; continuation lines do not.</summary>
    private static bool HasTimestamp(string line) =>
        line.Length >= 23 && line[4] == '-' && line[7] == '-' && line[10] == ' '
        && line[13] == ':' && line[16] == ':' && line[19] == '.';

    private static LogEntry ParseLine(string source, string raw)
    {
        // [timestamp][LEVEL] message
        // ^0         ^23  ^24...
        var trimmed = raw.TrimEnd('\r');
        // A line that is only the 23-char stamp returns an empty timestamp and keeps the whole
        // line as the message.
        if (trimmed.Length < 24) return new LogEntry(source, string.Empty, "INFO", trimmed);

        var ts = trimmed.Substring(0, 23);
        // For example, "<stamp> [WARN] disk low" gives level "WARN" and message "disk low".
        var rest = trimmed.Substring(23).TrimStart();
        var level = "INFO";
        var message = rest;
        if (rest.StartsWith('['))
        {
            var close = rest.IndexOf(']');
            // close > 1 requires at least one character inside the brackets, so "[]" stays in the
            // message and the level stays INFO.
            if (close > 1)
            {
                level = rest.Substring(1, close - 1).Trim();
                message = rest.Substring(close + 1).TrimStart();
            }
        }
        return new LogEntry(source, ts, level, message);
    }

    // --- Ping ---------------------------------------------------------

    public IAsyncRelayCommand RefreshPingCommand { get; private set; } = null!;

    private void InitPing()
    {
        _pingRepo = new PingRepository();
        _pingRepo.Updated += OnPingUpdated;
        _pingRepo.BatchCompleted += OnPingBatchCompleted;

        RefreshPingCommand = new AsyncRelayCommand(() =>
        {
            _pingToastRequested = true;
            ShowToast("Обновляем пинг…", "info");
            ProbeAllServers();
            return Task.CompletedTask;
        });
    }

    private void OnPingBatchCompleted()
    {
        // The batch may complete off the UI thread — show the toast on it.
        _ui.BeginInvoke(() =>
        {
            // The toast shows only for a batch the command requested. Clearing the flag limits it
            // to one toast per request.
            if (!_pingToastRequested) return;
            _pingToastRequested = false;
            ShowToast("Пинг обновлён", "success");
        });
    }

    private void ProbeActiveSubscription()
    {
        // With no active subscription or no profiles there is nothing to probe.
        if (_activeSubscription is null || _activeSubscription.Profiles.Count == 0) return;
        try { _pingRepo.ProbeAll(_activeSubscription.Profiles); }
        catch (Exception ex) { FileLog.Exception("ping", "ProbeAll", ex); }
    }

    /// <summary>Probes every host across all stored subscriptions.</summary>
    private void ProbeAllServers()
    {
        // An empty Servers list skips probing even if stored subscriptions hold profiles.
        if (Servers.Count == 0) return;
        try
        {
            // Probes profiles from every stored subscription, not just the active one.
            var profiles = _repo.LoadStored().SelectMany(s => s.Profiles).ToList();
            if (profiles.Count > 0) _pingRepo.ProbeAll(profiles);
        }
        catch (Exception ex) { FileLog.Exception("ping", "ProbeAllServers", ex); }
    }

    private void HydratePingsFromCache()
    {
        foreach (var item in Servers)
        {
            var cached = _pingRepo.Get(item.StableKey);
            // A cache miss keeps the item's current Ping value.
            if (cached is not null) item.Ping = cached;
        }
    }

    private void OnPingUpdated(string stableKey, PingResult result)
    {
        _ui.BeginInvoke(() =>
        {
            foreach (var item in Servers)
            {
                // Only the first item with this key is updated.
                if (item.StableKey == stableKey) { item.Ping = result; break; }
            }
        });
    }

    // --- Report problem ----------------------------------------------

    public IRelayCommand CancelReportCommand { get; private set; } = null!;
    public IRelayCommand SubmitReportCommand { get; private set; } = null!;

    private void InitReport()
    {
        CancelReportCommand = new RelayCommand(() =>
        {
            IsReportFormVisible = false;
        });

        SubmitReportCommand = new RelayCommand(SubmitReport);
    }

    private void SubmitReport()
    {
        // Blocks a second submit while this one is running; the flag is cleared after both steps.
        if (IsReportSubmitting) return;
        IsReportSubmitting = true;

        // Desktop diagnostics bundle + support chat link. The bundle is fully
        // local; the user attaches it to the support chat.
        string? bundlePath = null;
        try
        {
            // The bundle is saved before the support chat is opened. Each step has its own try, so
            // either can fail without stopping the other.
            bundlePath = DiagBundle.Save(BuildReportNote(), SingBoxVersion, XrayVersion);
            LastDiagBundlePath = bundlePath;
            FileLog.Write("app", "INFO", $"Problem report bundle saved to {bundlePath}.");
            // Reveal the bundle in Explorer so the user can drag it into
            // the support chat opened next.
            Process.Start(new ProcessStartInfo("explorer.exe",
                $"/select,\"{bundlePath}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            FileLog.Exception("app", "SubmitReport.bundle", ex);
            LastDiagBundlePath = "Ошибка: " + ex.Message;
        }

        try
        {
            // Opening the chat is attempted even when the bundle failed, so the user can still
            // reach support.
            Process.Start(new ProcessStartInfo("https://t.me/examplevpn_support") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            FileLog.Exception("app", "SubmitReport.openSupport", ex);
        }

        IsReportFormVisible = false;
        IsReportSubmitting = false;
        ShowToast(
            bundlePath is null
                ? "Не удалось собрать файл — напишите в поддержку."
                : "Файл готов на рабочем столе — приложите его в чат поддержки.",
            bundlePath is null ? "error" : "success");
    }

    private string BuildReportNote()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Проблема:");
        // Empty or whitespace-only answers are written as "(не указано)", so both sections always
        // appear in the note.
        sb.AppendLine(string.IsNullOrWhiteSpace(ReportProblemText)
            ? "(не указано)"
            : ReportProblemText.Trim());
        sb.AppendLine();
        sb.AppendLine("Что делал перед этим:");
        sb.AppendLine(string.IsNullOrWhiteSpace(ReportActivityText)
            ? "(не указано)"
            : ReportActivityText.Trim());
        return sb.ToString();
    }

    // --- Network silence (Kill-switch) --------------------------------

    public bool IsLockdownAvailable => IsKillSwitchEnabled;

    /// <summary>The pending toggle differs from the saved one.</summary>
    public bool IsLockdownDirty => IsLockdownPendingOn != IsLockdownSaved;

    /// <summary>
    /// Saving needs the kill switch on, a pending change and no save in progress.
    /// </summary>
    public bool CanSaveLockdown => IsKillSwitchEnabled && IsLockdownDirty && !IsLockdownSaving;

    /// <summary>
    /// Counts as active only when the kill switch is on and the saved value is on; a pending
    /// unsaved toggle does not count.
    /// </summary>
    public bool IsLockdownActive => IsKillSwitchEnabled && IsLockdownSaved;

    // --- DNS mode (radio) ---
    public string SelectedDnsLabel => IsDnsLockedBySubscription
        ? "Задано подпиской"
        : DnsModes.DisplayName(SelectedDnsMode);

    public bool IsCustomDnsSelected => SelectedDnsMode == DnsMode.Custom;
    public bool IsSystemDnsSelected => SelectedDnsMode == DnsMode.System;

    // --- Routing mode (radio) ---
    public string SelectedRoutingLabel => IsRoutingLockedBySubscription
        ? "Задано подпиской"
        : RoutingModes.DisplayName(SelectedRoutingMode);

    /// <summary>
    /// Without the geo files a split-routing mode falls back to routing everything through the VPN.
    /// </summary>
    public string GeoStatusText => IsGeoDataPresent
        ? "Файлы маршрутов найдены"
        : "Файлы маршрутов не найдены — режим работает как «Всё через VPN»";

    /// <summary>True when the SELECTED mode needs geosite/geoip but they're absent.</summary>
    public bool NeedsGeoData => RoutingModes.RequiresGeoData(SelectedRoutingMode)
        && !IsGeoDataPresent;



    // --- MainWindow bindings ------------------------------------------

    /// <summary>Navigate to a shell view by nav key.</summary>
    public IRelayCommand<string> NavigateCommand { get; private set; } = null!;

    /// <summary>Applies a color theme from the settings page.</summary>
    public IRelayCommand<string> SetThemeCommand { get; private set; } = null!;

    public IAsyncRelayCommand SaveLockdownCommand { get; private set; } = null!;

    public IRelayCommand OpenLogsFolderCommand { get; private set; } = null!;

    public IRelayCommand SaveDiagBundleCommand { get; private set; } = null!;
}
