/*
 * Keeps the subscription side of the main view model: a quiet background refresh, manual refresh
 * of all or one subscription, adding a subscription from a link, and connecting to the selected
 * server over IPC. IsSubscriptionBusy is the shared gate: each refresh or import returns at once
 * while it is set, sets it before its first await and clears it in finally, so the background tick
 * and the user commands never run at the same time. After imports, RebuildSubscriptionsAndServers
 * reloads the stored subscriptions and recreates both the card tree and the flat server list.
 * Per-subscription refresh results go to the meta store, keyed by source URL.
 * InitSubscriptionsManager must run before the commands or the meta store are used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using BelneVik.App.Ipc;
using BelneVik.App.Services;
using BelneVik.App.Settings;
using BelneVik.Core.Auth;
using BelneVik.Core.Device;
using BelneVik.Core.Subscription;
using BelneVik.Core.Updater;
using BelneVik.Core.Diag;
using BelneVik.Core.Vpn;
using BelneVik.Core.Xray;
using BelneVik.Ipc.Protocol;
using static BelneVik.Ipc.Protocol.Payloads;

namespace BelneVik.App.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Background counterpart of the refresh-all command: it runs only with a token and an idle
        /// busy gate, shows no toast, and writes no meta record for the account subscription.
        /// Third-party cards still get meta records.
        /// </summary>
        private async Task AutoRefreshTickAsync()
        {
            // Фоновое обновление подписок, без гонок с командами.
            if (!HasAuthToken || IsSubscriptionBusy) return;

            // HasAuthToken alone is not enough; an empty current token also ends the tick before
            // the busy flag is set.
            var token = _tokenStore.Current;
            if (string.IsNullOrEmpty(token)) return;

            // Set before the first await so a command started during the refresh sees the gate and
            // returns.
            IsSubscriptionBusy = true;
            try
            {
                // ConfigureAwait(true) resumes on the captured UI context, which the following
                // code needs because it changes bound properties and collections.
                var outcome = await _repo.RefreshFromTokenAsync(token).ConfigureAwait(true);
                switch (outcome)
                {
                    case SubscriptionRepository.ImportOutcome.Imported imported:
                        // As in the manual refresh-all, it replaces the active subscription only when
                        // none is active or it is that same one, so another active choice is kept.
                        if (_activeSubscription is null || imported.Subscription.SourceUrl == _activeSubscription.SourceUrl)
                            ApplyActiveSubscription(imported.Subscription);
                        // Only the server count is logged on success; the result is not shown to
                        // the user.
                        FileLog.Write("subs", "INFO", $"auto-refresh ok: {imported.Subscription.Profiles.Count} server(s).");
                        break;
                    // AuthRequired is the only non-success outcome passed to the shared handler;
                    // the others are just logged by type name below.
                    case SubscriptionRepository.ImportOutcome.AuthRequired:
                        // Токен слетел (вероятный релогин) — сообщаем через общий обработчик результата.
                        ApplyImportOutcome(outcome);
                        break;
                    default:
                        // NotReady, Failed and any other outcome end up here; the third-party loop
                        // still runs after this.
                        FileLog.Write("subs", "INFO", $"auto-refresh skipped: {outcome.GetType().Name}");
                        break;
                }

                // Сторонние подписки — каждая независимо. Ошибка одной не давит другие.
                // Метаданные (ошибка/время) — в SubscriptionMetaStore.
                foreach (var card in SubscriptionItems.Where(c => !c.IsBelneVik).ToList())
                {
                    // A card whose source is not an http(s) URL cannot be fetched again, so it is
                    // skipped and gets no meta record.
                    if (!IsHttpUrl(card.SourceUrl)) continue;

                    // Each card has its own try, so one card throwing does not stop the refresh of
                    // the cards after it.
                    try
                    {
                        var cardOutcome = await _repo.ImportFromSubscriptionUrlAsync(card.SourceUrl).ConfigureAwait(true);
                        // The outcome is turned into an error text, where null means success; an
                        // unknown outcome is also stored as null.
                        string? err = cardOutcome switch
                        {
                            SubscriptionRepository.ImportOutcome.Imported                               => null,
                            SubscriptionRepository.ImportOutcome.Failed f                               => f.Message,
                            SubscriptionRepository.ImportOutcome.NotReady n                              => n.Message,
                            SubscriptionRepository.ImportOutcome.AuthRequired a                          => a.Message,
                            _                                                                           => null,
                        };
                        // The error is written together with the current UTC time, so a success
                        // also clears an earlier error for that URL.
                        _metaStore.RecordRefresh(card.SourceUrl, err, DateTimeOffset.UtcNow);
                    }
                    catch (Exception ex)
                    {
                        _metaStore.RecordRefresh(card.SourceUrl, ex.Message, DateTimeOffset.UtcNow);
                        FileLog.Exception("subs", "AutoRefreshThirdParty", ex);
                    }
                }

                // A single rebuild after all imports lets the cards show new profiles and the
                // fresh meta records.
                RebuildSubscriptionsAndServers();
            }
            catch (Exception ex)
            {
                // An exception from the account refresh lands here and skips the third-party loop
                // and the rebuild, but the finally block still runs.
                FileLog.Exception("subs", "AutoRefreshTick", ex);
            }
            finally
            {
                IsSubscriptionBusy = false;
                // Runs after every tick, successful or not, because the expiry data may have
                // changed.
                RecomputeExpiryWarning();
            }
        }

        /// <summary>
        /// Selection only: it does not connect. A null argument is ignored, so the previous
        /// selection stays.
        /// </summary>
        private void SelectServer(ServerItemVm? server)
        {
            if (server != null)
            {
                SelectedServer = server; // highlight only
            }
        }

        /// <summary>
        /// When a connection is already up or starting it sends switch_server, and otherwise it
        /// sends connect. Both requests carry the same server and settings fields.
        /// </summary>
        private async Task ConnectSelectedServerAsync()
        {
            // Exceptions are caught below so they surface as an inline VpnError and never
            // leave IsBusy latched true.
            if (SelectedServer == null || IsBusy || !IsServiceConnected) return;

            // The server's values are copied into locals so the request holds the values of one
            // single server.
            var uri = SelectedServer.Uri;
            var xrayTemplate = SelectedServer.XrayTemplate;
            var happRouting = SelectedServer.HappRouting;
            ServerUriInput = uri; // reflect for consistency, though not needed for this call
            // Starts a background geo-data check if one is needed; the connect call below does not
            // wait for it.
            EnsureSubscriptionGeoData();

            // Only Connected and Connecting lead to a switch; Disconnecting or any other state
            // sends a fresh connect.
            var connect = VpnState is "Connected" or "Connecting";

            IsBusy = true;
            // Cleared before the call so an old error message does not stay on screen next to a
            // new attempt.
            VpnError = null;
            try
            {
                FileLog.Write("app", "INFO", (connect ? "switch_server" : "connect") + " requested for selected server.");
                // Turns the chosen DNS mode, plus the custom endpoint for that mode, into the
                // endpoint sent to the service.
                var dnsEndpoint = DnsModes.EndpointFor(SelectedDnsMode, CustomDnsEndpoint);
                var routingKey = RoutingModes.ToKey(SelectedRoutingMode);
                var domains = SplitBypassDomainArray;
                var ips = SplitBypassIpArray;
                var appsArr = SplitBypassAppArray;
                if (connect)
                {
                    // The VpnStateResponse is awaited only to surface errors; its contents are not
                    // read here.
                    await _client.CallAsync<SwitchServerRequest, VpnStateResponse>(
                        "switch_server",
                        new SwitchServerRequest
                        {
                            Uri = uri,
                            LanBypass = IsLanBypassEnabled,
                            DnsEndpoint = dnsEndpoint,
                            RoutingMode = routingKey,
                            SplitBypassDomains = domains,
                            SplitBypassIps = ips,
                            SplitBypassApps = appsArr,
                            KillSwitch = IsKillSwitchEnabled,
                            XrayTemplate = xrayTemplate,
                            HappRouting = happRouting,   // сырые заголовки маршрутизации подписки
                        }).ConfigureAwait(true);
                }
                else
                {
                    // Same payload as switch_server, sent under the connect method name.
                    await _client.CallAsync<ConnectRequest, VpnStateResponse>(
                        "connect",
                        new ConnectRequest
                        {
                            Uri = uri,
                            LanBypass = IsLanBypassEnabled,
                            DnsEndpoint = dnsEndpoint,
                            RoutingMode = routingKey,
                            SplitBypassDomains = domains,
                            SplitBypassIps = ips,
                            SplitBypassApps = appsArr,
                            KillSwitch = IsKillSwitchEnabled,
                            XrayTemplate = xrayTemplate,
                            HappRouting = happRouting,   // сырые заголовки маршрутизации подписки
                        }).ConfigureAwait(true);
                }
            }
            catch (RpcException ex)
            {
                // The user sees one generic message, while the log keeps the RPC code and message.
                VpnError = "Не удалось подключиться к серверу. Проверьте интернет и попробуйте снова.";
                FileLog.Write("app", "ERROR", $"connect-selected RPC error {ex.Code}: {ex.Message}");
            }
            catch (Exception ex)
            {
                VpnError = "Не удалось подключиться к серверу. Проверьте интернет и попробуйте снова.";
                FileLog.Exception("app", "ConnectSelectedServerAsync", ex);
            }
            finally
            {
                // Reset in finally so an exception can never leave the busy state stuck on.
                IsBusy = false;
            }
        }

        /// <summary>
        /// UseShellExecute is needed so the operating system opens the link with its default
        /// handler; a failure is only logged.
        /// </summary>
        private static void OpenBot()
        {
            // Бот открывается по прямой https-ссылке.
            try { Process.Start(new ProcessStartInfo("https://t.me/example_support_bot") { UseShellExecute = true }); }
            catch (Exception ex) { FileLog.Exception("app", "OpenBot", ex); }
        }
        private static bool IsHttpUrl(string url) =>
            url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit is ТБ. For example, 1536 ends
        /// with value 1.5 and index 1, giving "1.5 КБ" with the current culture's decimal
        /// separator. 1023 stays as "1023 Б". Zero or a negative number gives "0 Б".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes <= 0) return "0 Б";
            string[] units = { "Б", "КБ", "МБ", "ГБ", "ТБ" };
            double value = bytes;
            int idx = 0;
            // The limit on idx caps the unit at ТБ, so 2^50 bytes is shown as "1024 ТБ".
            while (value >= 1024 && idx < units.Length - 1)
            {
                value /= 1024.0;
                idx++;
            }

            // Whole bytes are printed without decimals; larger units get at most two decimals.
            return idx == 0 ? $"{bytes} {units[idx]}" : $"{value:0.##} {units[idx]}";
        }

        /// <summary>
        /// Falls back to None when nothing is selected, so the lock flags and site lists below come
        /// out as false or empty.
        /// </summary>
        private SubscriptionRoutingSummary SubscriptionRoutingOfSelection =>
            SelectedServer?.SubscriptionRouting ?? SubscriptionRoutingSummary.None;

        /// <summary>
        /// True, когда подписка выбранного сервера задаёт маршрутизацию сама — пикер
        /// маршрутизации закрывается.
        /// </summary>
        public bool IsRoutingLockedBySubscription => SubscriptionRoutingOfSelection.DecidesRouting;

        /// <summary>
        /// True, когда подписка выбранного сервера задаёт DNS сама
        /// (см. <see cref="IsRoutingLockedBySubscription"/>).
        /// </summary>
        public bool IsDnsLockedBySubscription => SubscriptionRoutingOfSelection.DecidesDns;

        /// <summary>
        /// Tells whether the selected server's subscription lists any direct, proxy or block
        /// entries.
        /// </summary>
        public bool HasSubscriptionSites => SubscriptionRoutingOfSelection.HasEntries;

        /// <summary>
        /// These are comma-joined lists for display; an empty list gives an empty string.
        /// </summary>
        public string SubscriptionDirectSites => string.Join(", ", SubscriptionRoutingOfSelection.Direct);
        public string SubscriptionProxySites => string.Join(", ", SubscriptionRoutingOfSelection.Proxy);
        public string SubscriptionBlockSites => string.Join(", ", SubscriptionRoutingOfSelection.Block);

        /// <summary>
        /// The properties above are computed and raise no change notifications of their own, so
        /// this method raises them for the bindings. It also closes a picker that its subscription
        /// has just locked.
        /// </summary>
        private void OnSubscriptionRoutingChanged()
        {
            OnPropertyChanged(nameof(IsRoutingLockedBySubscription));
            OnPropertyChanged(nameof(IsDnsLockedBySubscription));
            OnPropertyChanged(nameof(SelectedRoutingLabel));
            OnPropertyChanged(nameof(SelectedDnsLabel));
            OnPropertyChanged(nameof(HasSubscriptionSites));
            OnPropertyChanged(nameof(SubscriptionDirectSites));
            OnPropertyChanged(nameof(SubscriptionProxySites));
            OnPropertyChanged(nameof(SubscriptionBlockSites));

            // Closes an open picker so the user cannot change a setting that the subscription
            // controls.
            if (IsRoutingLockedBySubscription)
                IsRoutingPickerOpen = false;
            if (IsDnsLockedBySubscription)
                IsDnsPickerOpen = false;
        }

        // Lookup by URI.
        private ServerItemVm? ServerForUri(string uri) =>
            Servers.FirstOrDefault(s => string.Equals(s.Uri, uri, StringComparison.Ordinal));

        // Фоновое обновление geo-файлов по URL из маршрутизации подписки, если кэш устарел.
        // Вызывается при подключении и при перестройке списка серверов.
        private void EnsureSubscriptionGeoData()
        {
            // Подписка-владелец — выбранный сервер, если его подписка задаёт маршрутизацию,
            // иначе первый такой сервер.
            ServerItemVm? owner = SelectedServer is { SubscriptionRouting.DecidesRouting: true }
                ? SelectedServer
                : Servers.FirstOrDefault(s => s.SubscriptionRouting.DecidesRouting);
            // If no server's subscription decides routing, there are no geo URLs to fetch.
            if (owner is null) return;
            // TryParse may return null, in which case both URLs stay null and are passed on as
            // null.
            var happRouting = HappRoutingProfile.TryParse(owner.HappRouting);
            var siteUrl = happRouting?.GeoSiteUrl;
            var ipUrl = happRouting?.GeoIpUrl;
            // This cheap staleness check runs on the caller's thread, before any background work
            // starts.
            if (!XrayGeoData.NeedsUpdate(siteUrl, ipUrl)) return;

            // Exchange sets the flag to 1 and returns the old value; if it was already 1 a
            // download is running, so no second one starts.
            if (Interlocked.Exchange(ref _geoRefreshRunning, 1) == 1) return;

            // Fire-and-forget: every exception is caught inside, so the discarded task never
            // faults without being observed.
            _ = Task.Run(async () =>
            {
                try
                {
                    // ConfigureAwait(false), because nothing after this await touches the UI.
                    await XrayGeoData.EnsureAsync(siteUrl, ipUrl, m => FileLog.Write("app", "INFO", m)).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    FileLog.Exception("app", "EnsureSubscriptionGeoData", ex);
                }
                finally
                {
                    // The flag is reset in finally, so a failed download does not block later
                    // checks.
                    Interlocked.Exchange(ref _geoRefreshRunning, 0);
                }
            });
        }

        #region Subscriptions management

        /// <summary>Есть ли подписки — для пустого состояния.</summary>
        public bool HasSubscriptions => SubscriptionItems.Count > 0;

        /// <summary>
        /// Used as the CanExecute of AddSubscriptionCommand: the command needs non-blank input and
        /// no subscription operation in progress.
        /// </summary>
        public bool CanAddSubscription => !IsSubscriptionBusy && !string.IsNullOrWhiteSpace(AddSubscriptionInput);

        /// <summary>
        /// The null! command properties are assigned in InitSubscriptionsManager and are null until
        /// it runs.
        /// </summary>
        public IRelayCommand ToggleAddPanelCommand { get; private set; } = null!;

        public IAsyncRelayCommand AddSubscriptionCommand { get; private set; } = null!;

        public IAsyncRelayCommand<string?> RefreshOneSubscriptionCommand { get; private set; } = null!;

        public IAsyncRelayCommand<string?> RemoveSubscriptionCommand { get; private set; } = null!;

        public IRelayCommand<string?> CopySubscriptionLinkCommand { get; private set; } = null!;

        public IAsyncRelayCommand RefreshAllSubscriptionsCommand { get; private set; } = null!;

        /// <summary>
        /// Creates the meta store before any rebuild, because RebuildSubscriptionsAndServers reads
        /// from it for every card.
        /// </summary>
        private void InitSubscriptionsManager()
        {
            _metaStore = new SubscriptionMetaStore();

            ToggleAddPanelCommand = new RelayCommand(() =>
            {
                // The panel toggles, so a second tap on the add button closes it.
                IsAddPanelOpen = !IsAddPanelOpen;
                // Панель закрывается (крестик ИЛИ повторный тап «+») — убираем подсказку о формате.
                if (!IsAddPanelOpen) AddSubscriptionNote = string.Empty;
            });
            // The CanExecute delegate is read again only when the command's can-execute state is
            // re-queried.
            AddSubscriptionCommand = new AsyncRelayCommand(AddSubscriptionAsync, () => CanAddSubscription);
            // The refresh and remove commands take the card's source URL as their parameter.
            RefreshOneSubscriptionCommand = new AsyncRelayCommand<string?>(RefreshOneSubscriptionAsync);
            RemoveSubscriptionCommand = new AsyncRelayCommand<string?>(RemoveSubscriptionAsync);
            CopySubscriptionLinkCommand = new RelayCommand<string?>(CopySubscriptionLink);
            RefreshAllSubscriptionsCommand = new AsyncRelayCommand(RefreshAllSubscriptionsAsync);
        }

        /// <summary>
        /// Manual version of the background tick: it records a meta entry for the account
        /// subscription too, and it reports the result with a toast.
        /// </summary>
        private async Task RefreshAllSubscriptionsAsync()
        {
            if (IsSubscriptionBusy) return;
            IsSubscriptionBusy = true;
            try
            {
                // Подписка аккаунта — по сохранённому токену.
                var token = _tokenStore.Current;
                // Only the account result drives the toast; third-party errors go to the meta
                // store alone.
                string? accountError = null;
                // Without a token the account step is skipped, and the toast reports success
                // unless something throws.
                if (!string.IsNullOrEmpty(token))
                {
                    var outcome = await _repo.RefreshFromTokenAsync(token).ConfigureAwait(true);
                    switch (outcome)
                    {
                        case SubscriptionRepository.ImportOutcome.Imported imported:
                            _metaStore.RecordRefresh(imported.Subscription.SourceUrl, null, DateTimeOffset.UtcNow);
                            // Same rule as the tick: another subscription that is active stays
                            // active.
                            if (_activeSubscription is null || imported.Subscription.SourceUrl == _activeSubscription.SourceUrl)
                                ApplyActiveSubscription(imported.Subscription);
                            break;
                        case SubscriptionRepository.ImportOutcome.AuthRequired:
                            ApplyImportOutcome(outcome);
                            // A fixed text is used here instead of the outcome's message.
                            accountError = "токен недействителен";
                            break;
                        case SubscriptionRepository.ImportOutcome.NotReady r:
                            accountError = r.Message;
                            break;
                        case SubscriptionRepository.ImportOutcome.Failed f:
                            accountError = f.Message;
                            break;
                    }
                }

                // Сторонние подписки обновляем каждую по её source_url, независимо от успеха остальных.
                foreach (var card in SubscriptionItems.Where(c => !c.IsBelneVik).ToList())
                {
                    if (!IsHttpUrl(card.SourceUrl)) continue;
                    try
                    {
                        var cardOutcome = await _repo.ImportFromSubscriptionUrlAsync(card.SourceUrl).ConfigureAwait(true);
                        string? msg = cardOutcome switch
                        {
                            SubscriptionRepository.ImportOutcome.Imported                               => null,
                            SubscriptionRepository.ImportOutcome.Failed f                               => f.Message,
                            SubscriptionRepository.ImportOutcome.NotReady n                              => n.Message,
                            SubscriptionRepository.ImportOutcome.AuthRequired a                          => a.Message,
                            _                                                                           => null,
                        };
                        _metaStore.RecordRefresh(card.SourceUrl, msg, DateTimeOffset.UtcNow);
                    }
                    catch (Exception ex)
                    {
                        _metaStore.RecordRefresh(card.SourceUrl, ex.Message, DateTimeOffset.UtcNow);
                        FileLog.Exception("subs", "RefreshAllThirdParty", ex);
                    }
                }

                // The rebuild runs even when the account refresh failed, so updated third-party
                // cards still appear.
                RebuildSubscriptionsAndServers();
                ShowToast(accountError is null ? "Подписки обновлены" : "Не удалось обновить: " + accountError,
                          accountError is null ? "success" : "error");
            }
            catch (Exception ex)
            {
                FileLog.Exception("subs", "RefreshAllSubscriptions", ex);
                // A thrown exception skips the rebuild and shows a generic error toast.
                ShowToast("Не удалось обновить подписки", "error");
            }
            finally
            {
                IsSubscriptionBusy = false;
            }
        }

        /// <summary>
        /// A null or empty URL gives null at once; otherwise the URL must match the card's source
        /// URL exactly.
        /// </summary>
        private SubscriptionItemVm? FindCard(string? sourceUrl) => string.IsNullOrEmpty(sourceUrl)
            ? null
            : SubscriptionItems.FirstOrDefault(c => c.SourceUrl == sourceUrl);

        /// <summary>Подключён/подключается ли к серверу этой подписки — чтобы запретить удаление.</summary>
        private bool IsConnectedToSubscription(SubscriptionItemVm card)
        {
            // Disconnecting counts too, unlike the connect decision, so a card cannot be removed
            // while its tunnel is still being torn down.
            var connecting = VpnState is "Connected" or "Connecting" or "Disconnecting";
            if (!connecting || string.IsNullOrEmpty(CurrentUri)) return false;
            // The card counts as connected when any of its servers has exactly the current URI.
            return card.Servers.Any(s => string.Equals(s.Uri, CurrentUri, StringComparison.Ordinal));
        }

        /// <summary>
        /// Строит ViewModel-деревья всех карточек подписок + плоский список серверов из хранилища.
        /// Сохраняет развёрнутые карточки и выбранный сервер; при первом заполнении разворачивается
        /// карточка активной подписки.
        /// </summary>
        private void RebuildSubscriptionsAndServers()
        {
            // If loading fails, the error is logged and the current cards and servers are left as
            // they are.
            IReadOnlyList<Subscription> stored;
            try { stored = _repo.LoadStored(); }
            catch (Exception ex) { FileLog.Exception("subs", "RebuildSubscriptionsAndServers", ex); return; }

            // The expanded cards are noted before the collections are cleared, so they can be
            // expanded again afterwards.
            var expanded = SubscriptionItems.Where(c => c.IsExpanded).Select(c => c.SourceUrl).ToHashSet(StringComparer.Ordinal);
            // An empty card list counts as the first fill, which also happens again after every
            // subscription has been removed.
            var firstLoad = SubscriptionItems.Count == 0;
            var activeUrl = _activeSubscription?.SourceUrl;
            // The previous selection comes from the selected server, or else from the key saved in
            // local settings.
            var previousKey = SelectedServer?.StableKey ?? LocalSettings.LoadOrEmpty().SelectedServerKey;

            SubscriptionItems.Clear();
            Servers.Clear();
            foreach (var sub in stored)
            {
                var title = ResolveSubTitle(sub);
                var announce = string.IsNullOrWhiteSpace(sub.Announce) ? string.Empty : sub.Announce.Trim();
                // The expiry is shown in local time with Russian month abbreviations in "d MMM
                // yyyy" form; with no expiry the text is empty.
                var expiry = sub.ExpireAtEpochSeconds is { } exp
                    ? "до " + DateTimeOffset.FromUnixTimeSeconds(exp).ToLocalTime().ToString("d MMM yyyy", new System.Globalization.CultureInfo("ru-RU"))
                    : string.Empty;

                // On the first fill only the active subscription's card is expanded; later the
                // earlier expanded set decides.
                var card = new SubscriptionItemVm(sub, _metaStore.Get(sub.SourceUrl))
                {
                    IsActive = sub.SourceUrl == activeUrl,
                    IsExpanded = firstLoad ? sub.SourceUrl == activeUrl : expanded.Contains(sub.SourceUrl),
                };

                foreach (var profile in sub.Profiles)
                {
                    // Each profile becomes one ServerItemVm, and that same instance is added both
                    // to the flat list and to the card.
                    var item = new ServerItemVm(profile)
                    {
                        // Per-профильный XrayTemplate (JSON-конфиг) для серверов карточки.
                        XrayTemplate = sub.TemplateFor(profile),
                        // Сырые заголовки маршрутизации подписки — уходят в Connect-запрос.
                        HappRouting = sub.HappRoutingJson,
                        SubscriptionKey = sub.SourceUrl,
                        SubscriptionTitle = title,
                        GroupAnnouncement = announce,
                        GroupExpiry = expiry,
                        GroupIsBelneVik = sub.IsBelneVikSubscription,
                    };
                    Servers.Add(item);
                    card.Servers.Add(item);
                }
                SubscriptionItems.Add(card);
            }

            OnPropertyChanged(nameof(HasSubscriptions));

            // Restores the previous selection by stable key, or else selects the first server;
            // with no servers the selection becomes null.
            SelectedServer = Servers.FirstOrDefault(s => s.StableKey == previousKey) ?? Servers.FirstOrDefault();

            // Если выбранный сервер оказался в свёрнутой карточке — разворачиваем её.
            if (SelectedServer is { } sel)
            {
                // The selected server's card is found by its SubscriptionKey, which holds the
                // subscription's source URL.
                var owner = SubscriptionItems.FirstOrDefault(c => c.SourceUrl == sel.SubscriptionKey);
                if (owner is not null) owner.IsExpanded = true;
            }

            // Cached pings are loaded first so the rows show values before the new probes finish.
            HydratePingsFromCache();
            ProbeAllServers();
            // The geo check runs after the selection is restored, because it prefers the selected
            // server's subscription.
            EnsureSubscriptionGeoData();
            UpdateConnectedServer();
        }

        /// <summary>
        /// Uses the trimmed title when there is one, otherwise the host of an absolute source URL,
        /// and "Подписка" for anything else.
        /// </summary>
        private static string ResolveSubTitle(Subscription sub)
        {
            if (!string.IsNullOrWhiteSpace(sub.Title)) return sub.Title!.Trim();
            return Uri.TryCreate(sub.SourceUrl, UriKind.Absolute, out var u) ? u.Host : "Подписка";
        }

        private async Task AddSubscriptionAsync()
        {
            var link = (AddSubscriptionInput ?? string.Empty).Trim();
            // Blank input returns before the busy check, so the note does not change.
            if (link.Length == 0) return;
            if (IsSubscriptionBusy) return;

            IsSubscriptionBusy = true;
            // The note shows progress while the import runs; each outcome below replaces it.
            AddSubscriptionNote = "Импорт…";
            try
            {
                // The trimmed input is passed as is; the repository decides what kinds of link it
                // accepts.
                var outcome = await _repo.ImportFromDeeplinkAsync(link).ConfigureAwait(true);
                switch (outcome)
                {
                    case SubscriptionRepository.ImportOutcome.Imported imported:
                        // A new subscription gets a success record, so its card shows a refresh
                        // time right away.
                        _metaStore.RecordRefresh(imported.Subscription.SourceUrl, null, DateTimeOffset.UtcNow);
                        // Rebuilds before the input is cleared and the panel closed, so the new
                        // card is in place when the panel disappears.
                        RebuildSubscriptionsAndServers();
                        AddSubscriptionInput = string.Empty;
                        IsAddPanelOpen = false;
                        AddSubscriptionNote = $"Добавлено: серверов — {imported.Subscription.Profiles.Count}.";
                        ShowToast("Подписка добавлена", "success");
                        break;
                    // Non-success outcomes only set the note; the panel stays open with the link,
                    // so it can be fixed and tried again.
                    case SubscriptionRepository.ImportOutcome.AuthRequired a:
                        AddSubscriptionNote = a.Message;
                        break;
                    case SubscriptionRepository.ImportOutcome.NotReady n:
                        AddSubscriptionNote = n.Message;
                        break;
                    case SubscriptionRepository.ImportOutcome.Failed f:
                        AddSubscriptionNote = f.Message;
                        break;
                }
            }
            catch (Exception ex)
            {
                // An exception gets a generic note, and the link stays in the input.
                AddSubscriptionNote = "Не удалось добавить подписку. Проверьте ссылку и интернет, затем попробуйте снова.";
                FileLog.Exception("subs", "AddSubscription", ex);
            }
            finally
            {
                IsSubscriptionBusy = false;
            }
        }

        /// <summary>
        /// An unknown URL or a running operation makes it return without a toast.
        /// </summary>
        private async Task RefreshOneSubscriptionAsync(string? sourceUrl)
        {
            var card = FindCard(sourceUrl);
            if (card is null || IsSubscriptionBusy) return;

            IsSubscriptionBusy = true;
            try
            {
                // The account card is refreshed with the token when there is one; with no token,
                // or for any other card, its source URL is fetched.
                SubscriptionRepository.ImportOutcome outcome =
                    card.IsBelneVik && !string.IsNullOrEmpty(_tokenStore.Current)
                        ? await _repo.RefreshFromTokenAsync(_tokenStore.Current!).ConfigureAwait(true)
                        : await _repo.ImportFromSubscriptionUrlAsync(card.SourceUrl).ConfigureAwait(true);

                // Unlike the bulk refresh, an unknown outcome is recorded here as an error text,
                // not as success.
                string? err = outcome switch
                {
                    SubscriptionRepository.ImportOutcome.Imported    => null,
                    SubscriptionRepository.ImportOutcome.AuthRequired a => a.Message,
                    SubscriptionRepository.ImportOutcome.NotReady n    => n.Message,
                    SubscriptionRepository.ImportOutcome.Failed f      => f.Message,
                    _                                                  => "Неизвестный результат.",
                };
                _metaStore.RecordRefresh(card.SourceUrl, err, DateTimeOffset.UtcNow);

                // Either ApplyActiveSubscription or a rebuild runs on this path, never both.
                if (outcome is SubscriptionRepository.ImportOutcome.Imported imported)
                {
                    if (imported.Subscription.SourceUrl == _activeSubscription?.SourceUrl)
                        ApplyActiveSubscription(imported.Subscription);
                    else
                        RebuildSubscriptionsAndServers();
                }
                else
                {
                    RebuildSubscriptionsAndServers();
                }
                // The card object was taken before the rebuild, so its title is the one it had
                // before the refresh.
                AddSubscriptionNote = err is null ? $"Обновлено: {card.Title}." : $"{card.Title}: {err}";
                ShowToast(err is null ? "Подписка обновлена" : "Не удалось обновить: " + err, err is null ? "success" : "error");
            }
            catch (Exception ex)
            {
                // An exception is still recorded for this card and followed by a rebuild, so the
                // card shows the failure.
                _metaStore.RecordRefresh(card.SourceUrl, ex.Message, DateTimeOffset.UtcNow);
                FileLog.Exception("subs", "RefreshOneSubscription", ex);
                AddSubscriptionNote = "Не удалось обновить подписку. Проверьте интернет и попробуйте снова.";
                RebuildSubscriptionsAndServers();
            }
            finally
            {
                IsSubscriptionBusy = false;
            }
        }

        #endregion
    }
}
