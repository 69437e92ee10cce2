/*
 * Main window view model for a client that drives a background VPN service over a pipe: it keeps
 * the observable state the window binds to, raises the commands that start and stop the tunnel,
 * and turns raw engine errors into friendly Russian text. The constructor subscribes to the pipe
 * client's notification and disconnect events, builds the commands with predicates that read the
 * computed button properties, loads local settings and the token flag, runs the Init* steps one
 * after another, and starts a watchdog timer. InitializeAsync must then be awaited to open the
 * service link, refresh subscriptions, load devices and try auto-connect, in that order. The
 * watchdog pings the service only while it is connected and not busy, and reconnects after two
 * failures in a row.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelneVik.App.Ipc;
using BelneVik.App.Settings;
using BelneVik.Core.Auth;
using BelneVik.Core.Diag;
using BelneVik.Core.Device;
using BelneVik.Core.Devices;
using BelneVik.Core.Ping;
using BelneVik.Core.Subscription;
using BelneVik.Core.Updater;
using BelneVik.Core.Vpn;
using static BelneVik.Ipc.Protocol.Payloads;

namespace BelneVik.App.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// One pipe client is shared by the commands, the watchdog and recovery, and all service
        /// calls go through it. Its events are subscribed once in the constructor.
        /// </summary>
        private readonly PipeClient _client = new();
        private readonly SecretTokenStore _tokenStore = new();
        /// <summary>
        /// Captured from Dispatcher.CurrentDispatcher in the constructor, so it is the UI
        /// dispatcher only if the view model is built on the UI thread.
        /// </summary>
        private readonly Dispatcher _ui;

        /// <summary>
        /// Holds the ServiceState enum name as a string. The computed properties compare it with
        /// nameof(ServiceState.X), so a stored value must match an enum member name exactly or no
        /// state-based branch will match. It starts as "Disconnected".
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsConnectButtonEnabled))]
        [NotifyPropertyChangedFor(nameof(IsDisconnectButtonEnabled))]
        [NotifyPropertyChangedFor(nameof(ConnectButtonLabel))]
        private string _vpnState = ServiceState.Disconnected.ToString();

        [ObservableProperty]
        private string? _currentUri;

        [ObservableProperty]
        private DateTime? _connectedSinceUtc;

        [ObservableProperty]
        private string _connectedUptime = string.Empty;

        [ObservableProperty]
        private ServerItemVm? _connectedServer;

        /// <summary>
        /// Raw technical error text. HasVpnError and VpnErrorFriendly are recomputed from it
        /// whenever it changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(VpnErrorFriendly))]
        [NotifyPropertyChangedFor(nameof(HasVpnError))]
        private string? _vpnError;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasRoutingNotice))]
        private string? _routingNotice;

        public bool HasRoutingNotice => !string.IsNullOrWhiteSpace(RoutingNotice);

        /// <summary>
        /// True while an operation is running. It disables both connect buttons, and the watchdog
        /// and auto-recovery stand down while it is set.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsConnectButtonEnabled))]
        [NotifyPropertyChangedFor(nameof(IsDisconnectButtonEnabled))]
        [NotifyPropertyChangedFor(nameof(ConnectButtonLabel))]
        private bool _isBusy;

        /// <summary>
        /// Seeded in the constructor from DebugVlessUri in local settings. A non-blank value is one
        /// of the conditions for enabling Connect and Toggle.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsConnectButtonEnabled))]
        private string _serverUriInput = string.Empty;

        [ObservableProperty]
        private string _statusLine = "Подключение к службе…";

        [ObservableProperty]
        private string _lastError = string.Empty;

        [ObservableProperty]
        private string _deeplinkNote = string.Empty;

        [ObservableProperty]
        private string _hwid = "—";

        [ObservableProperty]
        private string _userAgent = "—";

        [ObservableProperty]
        private string _verOs = "—";

        [ObservableProperty]
        private string _deviceModel = "—";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EnginesDisplay))]
        private string _singBoxVersion = "—";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EnginesDisplay))]
        private string _xrayVersion = "—";

        public bool HasVpnError => !string.IsNullOrWhiteSpace(VpnError);

        /// <summary>
        /// User-facing explanation of <see cref="VpnError"/>: jargon-free, with a concrete next step.
        /// The raw technical value stays on <see cref="VpnError"/> (copy-to-clipboard, diagnostics).
        /// </summary>
        public string? VpnErrorFriendly => FriendlyVpnError(VpnError);

        /// <summary>Maps engine/connect errors to clear Russian end-user text.</summary>
        private static string? FriendlyVpnError(string? raw)
        {
            // Null or whitespace yields null, so HasVpnError is false and no friendly text is
            // shown.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Lowercased once with the invariant culture, so the checks down to the timeout group
            // match regardless of case. The final group checks raw instead and is case-sensitive.
            var lower = raw.ToLowerInvariant();

            // The checks run in order and the first match wins. For example, "sing-box exited:
            // timeout" passes the adapter, kill-switch, not-found and parse checks without a
            // match, then hits "timeout", so the user sees the timeout text, not the "exited" one.
            if (lower.Contains("reconnecting")) return "Переподключение к серверу…";
            if (lower.Contains("wintun") || lower.Contains("tun adapter") || lower.Contains("did not come up"))
                return "Не удалось поднять сетевой адаптер. Запустите от имени администратора или переустановите приложение.";
            if (lower.Contains("kill switch") || lower.Contains("wfp"))
                return "Не удалось включить блокировку трафика без VPN. Отключите её в настройках или запустите приложение от имени администратора.";
            // Needs both "not found" and an engine or .exe mention. A plain "not found" falls
            // through to the later checks.
            if (lower.Contains("not found") && (lower.Contains("sing-box") || lower.Contains("xray") || lower.Contains(".exe")))
                return "Не найден один из файлов программы. Переустановите приложение.";
            // These are plain substring tests, so any message containing "uri", "parse", "invalid"
            // or "argument" anywhere ends up with the subscription-link text.
            if (lower.Contains("parse") || lower.Contains("invalid") || lower.Contains("argument") || lower.Contains("uri"))
                return "Не удалось разобрать ссылку сервера. Обновите подписку и попробуйте снова.";
            if (lower.Contains("timeout") || lower.Contains("timed out"))
                return "Превышено время ожидания. Проверьте интернет и доступность сервера.";
            if (lower.Contains("kept exiting") || lower.Contains("gave up"))
                return "Сервер недоступен. Возможно, истекла подписка — проверьте её, затем попробуйте другой сервер.";
            if (lower.Contains("exited") || lower.Contains("exit code") || lower.Contains("unexpected"))
                return "Соединение прервалось. Проверьте интернет и попробуйте снова.";
            // Generic catch-all for exception text, messages starting with "RPC " and hex codes.
            // It uses ordinal, case-sensitive matching on the original string.
            if (raw.Contains("Exception") || raw.StartsWith("RPC ", StringComparison.Ordinal) ||
                raw.Contains("0x", StringComparison.Ordinal))
                return "Не удалось выполнить операцию. Проверьте интернет и попробуйте переподключиться.";

            // Anything unrecognised is shown unchanged, so the friendly property falls back to the
            // technical message rather than to null.
            return raw;
        }

        /// <summary>Можно кликнуть «Подключить» прямо сейчас?</summary>
        public bool IsConnectButtonEnabled =>
            IsServiceConnected && !IsBusy &&
            !string.IsNullOrWhiteSpace(ServerUriInput) &&
            VpnState is nameof(ServiceState.Disconnected) or nameof(ServiceState.Error);

        /// <summary>Можно кликнуть «Отключить» прямо сейчас?</summary>
        public bool IsDisconnectButtonEnabled =>
            IsServiceConnected && !IsBusy &&
            VpnState is nameof(ServiceState.Connected) or nameof(ServiceState.Connecting);

        /// <summary>
        /// Only the transitional states get their own label. Every other value, including Connected
        /// and Error, shows the default "Подключить".
        /// </summary>
        public string ConnectButtonLabel => VpnState switch
        {
            nameof(ServiceState.Connecting) => "Подключение…",
            nameof(ServiceState.Disconnecting) => "Отключение…",
            _ => "Подключить",
        };

        /// <summary>
        /// Set when the pipe link to the service is up. Both connect buttons depend on it, and the
        /// watchdog only pings while it is true.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsConnectButtonEnabled))]
        [NotifyPropertyChangedFor(nameof(IsDisconnectButtonEnabled))]
        private bool _isServiceConnected;

        [ObservableProperty]
        private bool _isServiceUnavailable;

        /// <summary>
        /// Initialised from the token store in the constructor. Changes re-notify
        /// IsOnboardingVisible and IsAppReady.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsOnboardingVisible))]
        [NotifyPropertyChangedFor(nameof(IsAppReady))]
        private bool _hasAuthToken;

        [ObservableProperty]
        private int _serviceProtocolVersion;

        /// <summary>
        /// Enabled either to stop an active or starting connection, regardless of input, or to
        /// start one when a server URI has been entered, as long as the service link is up and
        /// nothing is busy.
        /// </summary>
        public bool IsToggleEnabled =>
            IsServiceConnected && !IsBusy
            && (VpnState is nameof(ServiceState.Connected) or nameof(ServiceState.Connecting)
                || !string.IsNullOrWhiteSpace(ServerUriInput));

        /// <summary>
        /// With the default values this reads "sing-box — · xray —" until the engine versions are
        /// filled in.
        /// </summary>
        public string EnginesDisplay => $"sing-box {SingBoxVersion} · xray {XrayVersion}";

        /// <summary>
        /// Always false, so anything bound to it stays hidden.
        /// </summary>
        public bool IsDiagnosticsVisible => false;

        /// <summary>
        /// Ticks every second at Background priority and calls RefreshUptimeLabel. It is created in
        /// the constructor but not started there.
        /// </summary>
        private readonly DispatcherTimer _uptimeTimer;

        // Watches the service pipe link while the app runs. When the service dies (crash, killed in
        // Task Manager) the UI used to stay "connected" until the user noticed and pressed Reconnect.
        // A light ping every few seconds detects the loss and reconnects on its own.
        private DispatcherTimer? _serviceWatchdogTimer;
        /// <summary>
        /// Counts consecutive failed watchdog pings. It is reset to zero by any successful ping and
        /// again when the threshold triggers a reconnect.
        /// </summary>
        private int _watchdogPingFailures;
        private const int WatchdogFailureThreshold = 2;

        // Devices
        public ObservableCollection<DeviceItemVm> Devices { get; } = new();
        private DevicesRepository? _devicesRepo;
        private bool _devicesToastRequested;

        [ObservableProperty]
        private bool _isDevicesBusy;

        [ObservableProperty]
        private string _devicesNote = string.Empty;

        [ObservableProperty]
        private string _devicesLimitText = string.Empty;

        // Log
        public ObservableCollection<LogEntry> LogLines { get; } = new();
        private DispatcherTimer? _logTimer;
        /// <summary>
        /// Starts at -1, a value no real file length can have, so the first size read never equals
        /// the stored one.
        /// </summary>
        private long _lastAppSize = -1L;
        private long _lastSvcSize = -1L;

        // Ping
        private PingRepository? _pingRepo;
        private bool _pingToastRequested;

        // Problem report
        [ObservableProperty]
        private bool _isReportFormVisible;

        [ObservableProperty]
        private bool _isReportSubmitting;

        [ObservableProperty]
        private string _reportProblemText = string.Empty;

        [ObservableProperty]
        private string _reportActivityText = string.Empty;

        // Shell and settings
        [ObservableProperty]
        private int _selectedTabIndex;

        [ObservableProperty]
        private bool _isLightTheme;

        [ObservableProperty]
        private bool _isAutostartEnabled;

        [ObservableProperty]
        private bool _isLanBypassEnabled;

        [ObservableProperty]
        private bool _isAutoReconnectOnNetChange;

        [ObservableProperty]
        private bool _isConnectOnLaunchEnabled;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSaveLockdown))]
        [NotifyPropertyChangedFor(nameof(IsLockdownActive))]
        [NotifyPropertyChangedFor(nameof(IsLockdownAvailable))]
        private bool _isKillSwitchEnabled;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsLockdownDirty))]
        [NotifyPropertyChangedFor(nameof(CanSaveLockdown))]
        private bool _isLockdownPendingOn;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsLockdownDirty))]
        [NotifyPropertyChangedFor(nameof(CanSaveLockdown))]
        [NotifyPropertyChangedFor(nameof(IsLockdownActive))]
        private bool _isLockdownSaved;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSaveLockdown))]
        private bool _isLockdownSaving;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SelectedDnsLabel))]
        [NotifyPropertyChangedFor(nameof(IsCustomDnsSelected))]
        [NotifyPropertyChangedFor(nameof(IsSystemDnsSelected))]
        private DnsMode _selectedDnsMode;

        [ObservableProperty]
        private bool _isDnsPickerOpen;

        [ObservableProperty]
        private string _customDnsEndpoint = string.Empty;

        public ObservableCollection<DnsOptionVm> DnsOptions { get; } = new();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SelectedRoutingLabel))]
        [NotifyPropertyChangedFor(nameof(NeedsGeoData))]
        private RoutingMode _selectedRoutingMode;

        [ObservableProperty]
        private bool _isRoutingPickerOpen;

        public ObservableCollection<RoutingOptionVm> RoutingOptions { get; } = new();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(GeoStatusText))]
        [NotifyPropertyChangedFor(nameof(NeedsGeoData))]
        private bool _isGeoDataPresent;

        private bool _restoringSettings;
        private System.Net.NetworkInformation.NetworkAddressChangedEventHandler? _netChangeHandler;
        private Microsoft.Win32.PowerModeChangedEventHandler? _powerHandler;
        /// <summary>
        /// Starts at DateTime.MinValue, earlier than any real timestamp.
        /// </summary>
        private DateTime _lastNetChangeUtc = DateTime.MinValue;

        [ObservableProperty]
        private string? _lastDiagBundlePath;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsGeoDownloading))]
        private bool _isGeoDownloadInFlight;

        [ObservableProperty]
        private string _geoDownloadStatus = string.Empty;

        private readonly GeoAssetsDownloader _geoDownloader = new GeoAssetsDownloader(null);

        [ObservableProperty]
        private bool _isConnectionCheckRunning;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasConnectionCheckReport))]
        private string _connectionCheckReport = string.Empty;

        // Speed
        private DispatcherTimer? _speedTimer;
        private long _lastTunBytesIn;
        private long _lastTunBytesOut;
        private long _lastDirectBytesIn;
        private long _lastDirectBytesOut;
        private DateTime _lastSpeedSampleUtc = DateTime.MinValue;

        [ObservableProperty]
        private bool _isSpeedMetricsVisible;

        [ObservableProperty]
        private string _proxySpeedText = "—";

        [ObservableProperty]
        private string _directSpeedText = "—";

        // Split tunnel
        [ObservableProperty]
        private bool _isSplitTunnelPickerOpen;

        public ObservableCollection<SplitBypassEntryVm> SplitBypassEntries { get; } = new();
        public ObservableCollection<SplitBypassAppVm> SplitBypassApps { get; } = new();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSplitBypassInputValid))]
        private string _splitBypassInput = string.Empty;

        // Subscriptions and servers
        private SubscriptionRepository? _repo;
        private DeviceFingerprint? _fingerprint;
        private Subscription? _activeSubscription;
        private DispatcherTimer? _autoRefreshTimer;

        public ObservableCollection<ServerItemVm> Servers { get; } = new();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsConnectSelectedEnabled))]
        private ServerItemVm? _selectedServer;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasExpiryWarning))]
        private bool _isExpirySoon;

        private const int ExpirySoonDays = 5;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsConnectSelectedEnabled))]
        private bool _isSubscriptionBusy;

        private int _geoRefreshRunning;
        private SubscriptionMetaStore? _metaStore;

        [ObservableProperty]
        private string _activeSubscriptionTitle = "Подписка не загружена";

        [ObservableProperty]
        private string _subscriptionExpiry = string.Empty;

        [ObservableProperty]
        private string _subscriptionTraffic = string.Empty;

        [ObservableProperty]
        private string _expiryWarningText = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasAnnouncement))]
        private string _activeAnnouncement = string.Empty;

        [ObservableProperty]
        private string _subscriptionNote = string.Empty;

        [ObservableProperty]
        private string _tokenInput = string.Empty;

        [ObservableProperty]
        private string _importUrlInput = string.Empty;

        public ObservableCollection<SubscriptionItemVm> SubscriptionItems { get; } = new();

        [ObservableProperty]
        private bool _isAddPanelOpen;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanAddSubscription))]
        private string _addSubscriptionInput = string.Empty;

        [ObservableProperty]
        private string _addSubscriptionNote = string.Empty;

        // Toast
        private DispatcherTimer? _toastTimer;

        [ObservableProperty]
        private bool _toastVisible;

        [ObservableProperty]
        private string _toastText = string.Empty;

        [ObservableProperty]
        private string _toastKind = "info";

        // Updates
        private UpdateChecker? _updateChecker;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsUpdateBannerVisible))]
        private bool _isUpdateAvailable;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsUpdateBannerVisible))]
        private bool _isUpdateRequired;

        [ObservableProperty]
        private string? _updateUrl;

        [ObservableProperty]
        private string? _updateSha256;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(UpdateProgressText))]
        private bool _isUpdateDownloading;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(UpdateProgressText))]
        private bool _isUpdateInstalling;

        [ObservableProperty]
        private string _updateLatestVersion = string.Empty;

        // Welcome
        public const int WelcomeStepCount = 3;

        [ObservableProperty]
        private bool _isWelcomeVisible;

        /// <summary>
        /// Welcome steps are numbered from 1, with WelcomeStepCount as the number of steps.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(WelcomeIsFirstStep))]
        [NotifyPropertyChangedFor(nameof(WelcomeIsLastStep))]
        [NotifyPropertyChangedFor(nameof(WelcomePrimaryLabel))]
        private int _welcomeStep = 1;

        public ICommand ConnectCommand { get; }
        public ICommand DisconnectCommand { get; }
        public ICommand ToggleConnectionCommand { get; }
        public ICommand ReconnectServiceCommand { get; }
        public ICommand RestartServiceCommand { get; }

        public MainViewModel()
        {
            _ui = Dispatcher.CurrentDispatcher;
            // Handlers are attached here, before InitializeAsync opens the link, so notifications
            // and disconnects from the first connection are already handled.
            _client.NotificationReceived += OnNotification;
            _client.Disconnected += OnServiceDisconnected;

            // The CanExecute predicates read the computed properties at the moment they are
            // queried. The toolkit raises CanExecuteChanged only when NotifyCanExecuteChanged is
            // called, and with default options an AsyncRelayCommand also reports false while its
            // own run is still in progress.
            ConnectCommand = new AsyncRelayCommand(ConnectAsync, () => IsConnectButtonEnabled);
            DisconnectCommand = new AsyncRelayCommand(DisconnectAsync, () => IsDisconnectButtonEnabled);
            ToggleConnectionCommand = new AsyncRelayCommand(ToggleConnectionAsync, () => IsToggleEnabled);
            // Reconnect and Restart need only !IsBusy and differ only in the elevate flag they
            // pass to ConnectToServiceAsync.
            ReconnectServiceCommand = new AsyncRelayCommand(ReconnectServiceAsync, () => !IsBusy);
            RestartServiceCommand = new AsyncRelayCommand(RestartServiceAsync, () => !IsBusy);

            _uptimeTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(1),
            };
            _uptimeTimer.Tick += (_, _) => RefreshUptimeLabel();

            // Writes the settings template first if it is missing, then loads the settings. A null
            // DebugVlessUri leaves the input empty.
            LocalSettings.WriteTemplateIfMissing();
            ServerUriInput = LocalSettings.LoadOrEmpty().DebugVlessUri ?? string.Empty;
            HasAuthToken = _tokenStore.HasToken;
            // The Init* steps run synchronously on the constructing thread in this order. The
            // watchdog starts last, after everything it may touch has been set up.
            InitToast();
            InitShell();
            InitPing();
            InitSubscriptions();
            InitLog();
            InitUpdates();
            InitSpeed();
            InitWelcome();
            InitReport();

            InitServiceWatchdog();
        }

        private void InitServiceWatchdog()
        {
            _serviceWatchdogTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = WatchdogInterval,
            };
            // The tick does not await the ping, so if a reply is slow a new ping can start while
            // an earlier one is still waiting. Each ping is capped by its own five-second budget.
            _serviceWatchdogTimer.Tick += (_, _) => _ = WatchdogPingAsync();
            _serviceWatchdogTimer.Start();
        }

        /// <summary>
        /// Pings the service while idle. Two consecutive misses mean the link is really gone — reconnect.
        /// Stays silent while busy so deliberate operations don't race it.
        /// </summary>
        private async Task WatchdogPingAsync()
        {
            // An idle check, so pings never overlap deliberate operations or run when there is no
            // link to test.
            if (!IsServiceConnected || IsBusy) return;
            try
            {
                // Bounded: a pipe call with no deadline can hang on a crashed service, which would
                // swallow every subsequent tick forever (the watchdog would never notice the loss).
                using var budget = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
                // Each ping sends a fresh GUID in "N" form, 32 hex digits with no dashes. The
                // response content is not inspected; completing without an exception is all that
                // counts as success.
                await _client.CallAsync<PingRequest, PingResponse>(
                    "ping",
                    new PingRequest { Nonce = Guid.NewGuid().ToString("N") },
                    budget.Token);
                _watchdogPingFailures = 0;
            }
            catch (Exception ex)
            {
                // The state is checked again after the await. If the link was dropped or an
                // operation began meanwhile, the failure is expected and is not counted.
                if (!IsServiceConnected || IsBusy) return;
                _watchdogPingFailures++;
                FileLog.Write("app", "WARN",
                    $"watchdog ping missed ({_watchdogPingFailures}/{WatchdogFailureThreshold}): {ex.GetType().Name}: {ex.Message}");
                // Trace: the first miss sets the counter to 1, below 2, so it is only logged. A
                // second consecutive miss reaches 2, resets the counter, shows an error toast and
                // reconnects. A successful ping between the two misses sets the counter back to 0.
                if (_watchdogPingFailures >= WatchdogFailureThreshold)
                {
                    // Reset before the reconnect is awaited, so pings after recovery start
                    // counting from zero.
                    _watchdogPingFailures = 0;
                    ShowToast("Служба VPN не отвечает — перезапускаю…", "error");
                    // Uses the same non-elevated path as ReconnectServiceCommand.
                    await ConnectToServiceAsync(elevate: false);
                }
            }
        }

        /// <summary>
        /// Reacts to the pipe link dying after the service has come up at least once.
        /// </summary>
        private async Task AutoRecoverServiceAsync()
        {
            // Give the service a moment — it may be mid self-update.
            await Task.Delay(TimeSpan.FromSeconds(3));
            // Recovery is skipped while the app is exiting or an update is being installed, since
            // the link is expected to drop then.
            if (App.ExitRequested || IsUpdateInstalling) return;
            // After the delay, recovery is skipped if the link came back on its own or another
            // operation is already running.
            if (IsServiceConnected || IsBusy) return;
            FileLog.Write("app", "INFO", "service link lost — attempting automatic recovery.");
            await ConnectToServiceAsync(elevate: false);
        }

        private Task ReconnectServiceAsync() => ConnectToServiceAsync(elevate: false);
        private Task RestartServiceAsync() => ConnectToServiceAsync(elevate: true);

        /// <summary>
        /// The steps are awaited one after another: the service link comes first because the later
        /// steps rely on it, and auto-connect comes last because it needs the link, settings and a
        /// selected server. An exception from an earlier step would skip the later ones.
        /// </summary>
        public async Task InitializeAsync()
        {
            await ReconnectServiceAsync();
            await RefreshSubscriptionOnStartupAsync();
            await LoadDevicesOnStartupAsync();
            await TryAutoConnectOnLaunchAsync();
        }

        private async Task TryAutoConnectOnLaunchAsync()
        {
            // Every failure here is logged and swallowed, so auto-connect never fails
            // InitializeAsync.
            try
            {
                // Gated by the connect-on-launch setting, a live service link, and a tunnel that
                // is not already up or coming up.
                if (!IsConnectOnLaunchEnabled)
                    return;
                if (!IsServiceConnected)
                    return;
                if (VpnState is nameof(ServiceState.Connected) or nameof(ServiceState.Connecting))
                    return;

                // A selected server takes priority over the raw URI input. Each branch first
                // checks its command's CanExecute so it never starts a command the UI would show
                // as disabled.
                if (SelectedServer is not null && ConnectSelectedServerCommand.CanExecute(null))
                {
                    FileLog.Write("app", "INFO", "auto-connect on launch → selected server.");
                    await ConnectSelectedServerCommand.ExecuteAsync(null);
                    return;
                }

                if (!string.IsNullOrWhiteSpace(ServerUriInput) && ConnectCommand.CanExecute(null))
                {
                    FileLog.Write("app", "INFO", "auto-connect on launch → server URI.");
                    // ICommand.Execute returns void, so the cast gives an awaitable ExecuteAsync.
                    // The cast holds because the constructor assigns an AsyncRelayCommand.
                    await ((AsyncRelayCommand)ConnectCommand).ExecuteAsync(null);
                    return;
                }

                // Reached when neither branch's conditions hold. Only a log entry is written and
                // no error is shown.
                FileLog.Write("app", "INFO", "auto-connect on launch skipped — no server selected.");
            }
            catch (Exception ex)
            {
                FileLog.Exception("app", "TryAutoConnectOnLaunch", ex);
            }
        }
    }
}
