/*
 * Handles the subscription side of the main view model. It sorts onboarding input into a token or
 * a URL, imports or refreshes subscriptions through the repository, and turns the active
 * subscription into display properties. Every import path ends in ApplyImportOutcome, which calls
 * ApplyActiveSubscription on success and then re-arms a dispatcher timer for periodic refreshes.
 * InitSubscriptions must run before the other members, because it creates the repository, the
 * commands and the timer they rely on. Sign-out removes only BelneVik subscriptions and keeps the
 * others. The file also manages the split-bypass app list, removing duplicates and persisting
 * after each change, and exposes the bypass lists as arrays that are null when empty.
 */
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelneVik.App.Dialogs;
using BelneVik.Core.Device;
using BelneVik.Core.Diag;
using BelneVik.Core.Subscription;
using Microsoft.Win32;

namespace BelneVik.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>The version shown in the UI. Strips a trailing "-prerelease" so the label reads "v1.0.2"
    /// instead of "v1.0.2-rc.0".</summary>
    public string AppVersionDisplay
    {
        get
        {
            // IndexOf returns -1 when there is no dash, so the version comes back unchanged. For
            // "1.0.2-rc.0" the dash is at index 5 and the result is "1.0.2". A dash at index 0
            // fails the dash > 0 test, so the whole string is kept.
            var dash = AppVersion.IndexOf('-');
            return dash > 0 ? AppVersion[..dash] : AppVersion;
        }
    }

    /// <summary>
    /// The flag alone is not enough: the warning shows only when RecomputeExpiryWarning has also
    /// set non-empty text.
    /// </summary>
    public bool HasExpiryWarning => IsExpirySoon && !string.IsNullOrEmpty(ExpiryWarningText);
    public bool HasAnnouncement => !string.IsNullOrWhiteSpace(ActiveAnnouncement);

    public string AuthStatusText => HasAuthToken ? "Авторизовано" : "Не авторизовано";
    /// <summary>
    /// Nothing raises change notifications for this property directly; the CollectionChanged
    /// handler in InitSubscriptions re-raises it together with the properties derived from it.
    /// </summary>
    public bool HasServers => Servers.Count > 0;

    // A subscription is "the BelneVik one" iff its source host is *.belnevik.online. A third-party
    // subscription (ImportUrlInput / token deeplink pointing elsewhere) is therefore never treated as BelneVik.
    public bool HasBelneVikSubscription => IsBelneVikHost(_activeSubscription?.SourceUrl);

    private static bool IsBelneVikHost(string? sourceUrl)
    {
        // A missing subscription or one without a source URL is never treated as BelneVik.
        if (string.IsNullOrEmpty(sourceUrl))
        {
            return false;
        }

        // Relative or malformed source URLs never count as BelneVik.
        if (!Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri))
        {
            return false;
        }

        var host = uri.Host;
        // A host must match exactly or end in ".belnevik.online". A host such as
        // "xbelnevik.online" fails both checks.
        return host.Equals("belnevik.online", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".belnevik.online", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Начальный вход: пока устройство не привязано и подписка не загружена, показываем единый
    /// поток авторизации вместо закладок.</summary>
    public bool IsOnboardingVisible => !HasAuthToken && !HasServers;

    /// <summary>Обратный предикат <see cref="IsOnboardingVisible"/>: основной UI (закладки + раскрытие
    /// блока «Пользователь») виден, лишь когда устройство привязано или подписка уже загружена.</summary>
    public bool IsAppReady => HasAuthToken || HasServers;

    /// <summary>
    /// This property is also the CanExecute predicate of ConnectSelectedServerCommand. The button
    /// needs a service connection, no import or refresh in flight, and a selected server.
    /// </summary>
    public bool IsConnectSelectedEnabled => IsServiceConnected && !IsBusy && !IsSubscriptionBusy && SelectedServer is not null;

    /// <summary>
    /// These command properties stay null until InitSubscriptions assigns them, so bindings must
    /// not run before it.
    /// </summary>
    public IAsyncRelayCommand SaveTokenCommand { get; private set; } = null!;
    public IAsyncRelayCommand SignOutCommand { get; private set; } = null!;
    public IAsyncRelayCommand RefreshSubscriptionCommand { get; private set; } = null!;
    public IAsyncRelayCommand ImportUrlCommand { get; private set; } = null!;

    // Connect-to-the-selected-server button
    public IAsyncRelayCommand ConnectSelectedServerCommand { get; private set; } = null!;

    public IRelayCommand<ServerItemVm> SelectServerCommand { get; private set; } = null!;

    /// <summary>Единое действие онбординга: либо импорт subscription URL (если поле выглядит как ссылка
    /// на подписку или сервер), либо сохранение токена.</summary>
    public IAsyncRelayCommand ActivateOnboardingCommand { get; private set; } = null!;

    /// <summary>Вид строки ввода автоматически определяет тип действия: URL-подписка или токен.</summary>
    public bool OnboardingLooksLikeUrl
    {
        get
        {
            var input = (TokenInput ?? string.Empty).Trim();
            if (input.Length == 0)
            {
                return false;
            }

            return input.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || input.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || input.StartsWith("vless://", StringComparison.OrdinalIgnoreCase)
                || input.StartsWith("vmess://", StringComparison.OrdinalIgnoreCase)
                || input.StartsWith("trojan://", StringComparison.OrdinalIgnoreCase)
                || input.StartsWith("ss://", StringComparison.OrdinalIgnoreCase)
                || input.StartsWith("hysteria2://", StringComparison.OrdinalIgnoreCase)
                || input.StartsWith("happ://", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Подпись кнопки онбординга меняется вместе с режимом ввода (токен vs URL).</summary>
    public string OnboardingButtonLabel => OnboardingLooksLikeUrl ? "Импортировать" : "Активировать";

    public IRelayCommand OpenBotCommand { get; private set; } = null!;

    /// <summary>
    /// The order of these steps matters. The fingerprint is resolved before the repository that
    /// takes it. The timer is created before LoadStoredSubscriptions, because
    /// ApplyActiveSubscription ends in RescheduleAutoRefresh, which uses _autoRefreshTimer.
    /// </summary>
    private void InitSubscriptions()
    {
        _fingerprint = DeviceFingerprint.Resolve(AppVersion);
        _repo = new SubscriptionRepository(
            _fingerprint, null, null, null,
            log: m => FileLog.Write("subs", "INFO", m));

        SaveTokenCommand = new AsyncRelayCommand(SetAuthTokenFromInputAsync);
        SignOutCommand = new AsyncRelayCommand(SignOut);
        RefreshSubscriptionCommand = new AsyncRelayCommand(RefreshSubscriptionAsync);
        ImportUrlCommand = new AsyncRelayCommand(ImportUrlAsync);
        ActivateOnboardingCommand = new AsyncRelayCommand(ActivateOnboardingAsync);
        ConnectSelectedServerCommand = new AsyncRelayCommand(
            ConnectSelectedServerAsync,
            () => IsConnectSelectedEnabled);
        SelectServerCommand = new RelayCommand<ServerItemVm>(SelectServer);
        OpenBotCommand = new RelayCommand(OpenBot);

        // HasServers, IsOnboardingVisible and IsAppReady are computed from Servers.Count, so any
        // change to the collection must re-raise all three.
        Servers.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasServers));
            OnPropertyChanged(nameof(IsOnboardingVisible));
            OnPropertyChanged(nameof(IsAppReady));
        };

        _autoRefreshTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background);
        // The timer is only created here. RescheduleAutoRefresh sets its interval and starts it,
        // and each tick calls AutoRefreshTickAsync.
        _autoRefreshTimer.Tick += (_, _) => AutoRefreshTickAsync();

        InitSubscriptionsManager();
        LoadStoredSubscriptions();
        InitDevices();
    }

    private void LoadStoredSubscriptions()
    {
        try
        {
            var stored = _repo.LoadStored();
            // Some subscription providers return a minimal metadata response with zero profiles. If that
            // happens to be the newest cached snapshot, leaving it as active makes the app look empty even
            // though a previous usable subscription is still cached locally. Prefer the newest
            // subscription that actually has profiles; otherwise fall back to the newest cached snapshot.
            var sub = stored
                .OrderByDescending(s => s.FetchedAt)
                .FirstOrDefault(s => s.Profiles.Count > 0) ?? stored.OrderByDescending(s => s.FetchedAt).FirstOrDefault();
            // Example: stored snapshots A (newest, 0 profiles) and B (older, 3 profiles) make B
            // active. If every snapshot is empty, the newest one, A, is used.
            if (sub is not null)
            {
                ApplyActiveSubscription(sub);
            }
            else
            {
                // With nothing cached the lists are still rebuilt, so the UI reflects an empty
                // state.
                RebuildSubscriptionsAndServers();
            }
        }
        catch (Exception ex)
        {
            // A corrupt or unreadable store is logged and swallowed, so startup continues with
            // nothing loaded.
            FileLog.Exception("subs", "LoadStoredSubscriptions", ex);
        }
    }

    /// <summary>
    /// Runs only when a token is stored, so a purely third-party setup makes no BelneVik request at
    /// startup.
    /// </summary>
    public async Task RefreshSubscriptionOnStartupAsync()
    {
        if (!HasAuthToken)
        {
            return;
        }

        try
        {
            await RefreshSubscriptionAsync();
        }
        catch (Exception ex)
        {
            FileLog.Exception("subs", "RefreshOnStartup", ex);
        }
    }

    private async Task ActivateOnboardingAsync()
    {
        var input = (TokenInput ?? string.Empty).Trim();
        if (input.Length == 0)
        {
            SubscriptionNote = "Вставьте токен или ссылку подписки.";
            return;
        }

        // OnboardingLooksLikeUrl reads and trims TokenInput the same way as above, so both checks
        // see the same text.
        if (OnboardingLooksLikeUrl)
        {
            // Reuse the exact same import pipeline the «Подписки» tab uses.
            ImportUrlInput = input;
            await ImportUrlAsync();
            // The input is cleared only when the import produced servers, so a failed link stays
            // in the field for correction.
            if (HasServers)
            {
                TokenInput = string.Empty;
            }
            return;
        }

        // Otherwise treat the text as a BelneVik access token.
        await SetAuthTokenFromInputAsync();
    }

    private async Task SignOut()
    {
        // Stop the tunnel first when it is running on a BelneVik server, since that account's subscription
        // is removed below.
        if ((VpnState == "Connected" || VpnState == "Connecting" || VpnState == "Disconnecting") && !string.IsNullOrEmpty(CurrentUri))
        {
            // The tunnel is stopped only when the current URI belongs to a server in a BelneVik
            // group. A tunnel on a third-party server keeps running.
            var isBelneVik = Servers
                .Where(s => s.GroupIsBelneVik)
                .Any(s => string.Equals(s.Uri, CurrentUri, StringComparison.Ordinal));
            if (isBelneVik)
            {
                FileLog.Write("subs", "INFO", "signing out while connected to a BelneVik server — disconnecting first.");
                await DisconnectAsync().ConfigureAwait(true);
            }
        }

        // The timer is stopped before the token is cleared. RescheduleAutoRefresh would not
        // restart it afterwards, because HasAuthToken is now false.
        _autoRefreshTimer.Stop();
        _tokenStore.Clear();
        HasAuthToken = false;
        OnPropertyChanged(nameof(AuthStatusText));

        // Remove the BelneVik subscription + its per-host meta so the sidebar — which keys its BelneVik
        // items off HasBelneVikSubscription, NOT the token — collapses right away.
        try
        {
            // ToList takes a snapshot of the matching subscriptions before the Remove calls change
            // the store. The cached subscription and its meta entry are removed under the same
            // source URL.
            foreach (var sub in _repo.LoadStored().Where(s => s.IsBelneVikSubscription).ToList())
            {
                _repo.Remove(sub.SourceUrl);
                _metaStore.Remove(sub.SourceUrl);
            }
        }
        catch (Exception ex)
        {
            // If removal fails, the error is logged and sign-out still resets the display below.
            FileLog.Exception("subs", "SignOut.removeIxrenix", ex);
        }

        // Clear the active subscription before the rebuild so the removed BelneVik subscription is
        // not shown again.
        _activeSubscription = null;
        Devices.Clear();
        DevicesLimitText = string.Empty;
        DevicesNote = string.Empty;
        ActiveSubscriptionTitle = "Подписка не загружена";
        SubscriptionExpiry = string.Empty;
        SubscriptionTraffic = string.Empty;
        ActiveAnnouncement = string.Empty;
        IsExpirySoon = false;
        ExpiryWarningText = string.Empty;
        RebuildSubscriptionsAndServers();

        // Keep hydrating the display from any REMAINING (non-BelneVik) subscription so signing out of
        // BelneVik doesn't wipe a third-party one's display.
        if (_activeSubscription is null)
        {
            // Only a remaining subscription that has profiles is applied. Unlike startup, there is
            // no fallback to an empty snapshot, so with none the title stays «Подписка не
            // загружена».
            var other = _repo.LoadStored().OrderByDescending(s => s.FetchedAt).FirstOrDefault(s => s.Profiles.Count > 0);
            if (other is not null)
            {
                ApplyActiveSubscription(other);
            }
        }

        // _activeSubscription was set directly to null above, without notification, so these
        // dependent properties are raised here explicitly.
        OnPropertyChanged(nameof(HasBelneVikSubscription));
        OnPropertyChanged(nameof(HasSubscriptions));
        OnPropertyChanged(nameof(IsOnboardingVisible));
        OnPropertyChanged(nameof(IsAppReady));
        SubscriptionNote = string.Empty;
        FileLog.Write("subs", "INFO", "signed out of BelneVik account (third-party subs kept).");
    }

    /// <summary>
    /// The IsSubscriptionBusy guard stops a refresh from overlapping an import or another refresh
    /// that is already in flight.
    /// </summary>
    private async Task RefreshSubscriptionAsync()
    {
        if (IsSubscriptionBusy)
        {
            return;
        }

        // The refresh uses the stored token, not whatever is currently typed in TokenInput.
        var token = _tokenStore.Current;
        if (string.IsNullOrEmpty(token))
        {
            SubscriptionNote = "Нет токена. Войдите через бота или вставьте токен вручную.";
            return;
        }

        IsSubscriptionBusy = true;
        SubscriptionNote = "Обновление подписки…";
        try
        {
            var outcome = await _repo.RefreshFromTokenAsync(token);
            ApplyImportOutcome(outcome);
            // Only Imported shows the success toast; AuthRequired, NotReady and Failed all show
            // the error toast. The specific message goes to SubscriptionNote through
            // ApplyImportOutcome.
            ShowToast(outcome is SubscriptionRepository.ImportOutcome.Imported
                ? "Подписка обновлена"
                : "Не удалось обновить подписку",
                outcome is SubscriptionRepository.ImportOutcome.Imported ? "success" : "error");
        }
        catch (Exception ex)
        {
            SubscriptionNote = "Не удалось обновить подписку. Проверьте интернет и попробуйте снова.";
            ShowToast("Ошибка обновления подписки", "error");
            FileLog.Exception("subs", "RefreshSubscriptionAsync", ex);
        }
        finally
        {
            // The busy flag is reset in finally, so a thrown exception cannot leave the buttons
            // disabled.
            IsSubscriptionBusy = false;
        }
    }

    private async Task ImportUrlAsync()
    {
        if (IsSubscriptionBusy)
        {
            return;
        }

        var input = ImportUrlInput.Trim();
        if (string.IsNullOrEmpty(input))
        {
            SubscriptionNote = "Вставьте ссылку на подписку или сервер.";
            return;
        }

        IsSubscriptionBusy = true;
        SubscriptionNote = "Импорт…";
        try
        {
            var outcome = await _repo.ImportFromDeeplinkAsync(input);
            ApplyImportOutcome(outcome);
            if (outcome is SubscriptionRepository.ImportOutcome.Imported)
            {
                // The input is cleared only on success; any other outcome keeps the text so it can
                // be edited and retried.
                ImportUrlInput = string.Empty;
            }
        }
        catch (Exception ex)
        {
            SubscriptionNote = "Не удалось загрузить подписку. Проверьте ссылку и интернет, затем попробуйте снова.";
            FileLog.Exception("subs", "ImportUrlAsync", ex);
        }
        finally
        {
            IsSubscriptionBusy = false;
        }
    }

    /// <summary>
    /// Unlike ImportUrlAsync, this method does not check IsSubscriptionBusy first and has no catch.
    /// An exception reaches the caller after finally has cleared the flag.
    /// </summary>
    private async Task HandleImportDeeplinkAsync(string url)
    {
        IsSubscriptionBusy = true;
        try
        {
            var outcome = await _repo.ImportFromDeeplinkAsync(url);
            ApplyImportOutcome(outcome);
            // The outcome text goes to DeeplinkNote, while ApplyImportOutcome has already written
            // its own message to SubscriptionNote.
            DeeplinkNote = outcome switch
            {
                SubscriptionRepository.ImportOutcome.Imported => "Подписка импортирована.",
                SubscriptionRepository.ImportOutcome.AuthRequired a => a.Message,
                SubscriptionRepository.ImportOutcome.NotReady r => r.Message,
                SubscriptionRepository.ImportOutcome.Failed f => f.Message,
                _ => "Импорт завершён.",
            };
        }
        finally
        {
            IsSubscriptionBusy = false;
        }
    }

    /// <summary>
    /// Imported applies the subscription and AuthRequired drops the stored token; NotReady and
    /// Failed only set the note. Every outcome then reschedules the timer.
    /// </summary>
    private void ApplyImportOutcome(SubscriptionRepository.ImportOutcome outcome)
    {
        switch (outcome)
        {
            case SubscriptionRepository.ImportOutcome.Imported imported:
                ApplyActiveSubscription(imported.Subscription);
                // The subscription is applied even when the device limit is reached. With
                // HwidLimit 3 the note reads "Достигнут лимит устройств (3). …"; without a limit
                // value the parentheses are omitted.
                SubscriptionNote = imported.HwidLimitReached
                    ? $"Достигнут лимит устройств{(imported.HwidLimit is { } l ? $" ({l})" : "")}. " +
                      "Удалите одно из устройств на вкладке «Подписка» и попробуйте снова."
                    : $"Подписка загружена: серверов — {imported.Subscription.Profiles.Count}.";
                break;
            case SubscriptionRepository.ImportOutcome.AuthRequired auth:
                _tokenStore.Clear();
                HasAuthToken = false;
                OnPropertyChanged(nameof(AuthStatusText));
                SubscriptionNote = auth.Message;
                break;
            case SubscriptionRepository.ImportOutcome.NotReady ready:
                SubscriptionNote = ready.Message;
                break;
            case SubscriptionRepository.ImportOutcome.Failed failed:
                SubscriptionNote = failed.Message;
                break;
        }

        // This uses the interval of whatever subscription is active after the switch. After
        // AuthRequired, HasAuthToken is false, so this call only stops the timer.
        RescheduleAutoRefresh(_activeSubscription?.UpdateIntervalHours);
    }

    private void ApplyActiveSubscription(Subscription sub)
    {
        // The field is set and announced first, because RebuildSubscriptionsAndServers and
        // RecomputeExpiryWarning both read the active subscription, the latter through
        // HasBelneVikSubscription.
        _activeSubscription = sub;
        OnPropertyChanged(nameof(HasBelneVikSubscription));
        ActiveAnnouncement = sub.Announce ?? string.Empty;
        ActiveSubscriptionTitle = !string.IsNullOrWhiteSpace(sub.Title)
            ? sub.Title
            : Uri.TryCreate(sub.SourceUrl, UriKind.Absolute, out var u) ? u.Host : "Подписка";

        // Epoch seconds are converted to local time and formatted with the ru-RU culture, so the
        // month appears as a Russian name.
        SubscriptionExpiry = sub.ExpireAtEpochSeconds is { } ep
            ? DateTimeOffset.FromUnixTimeSeconds(ep).ToLocalTime().ToString("d MMMM yyyy", new CultureInfo("ru-RU"))
            : string.Empty;

        // Traffic shows only when UsedBytes is present. The " из total" part is appended only when
        // TotalBytes is present and greater than zero; otherwise the used amount stands alone.
        SubscriptionTraffic = sub.UsedBytes is { } used
            ? FormatBytes(used) + (sub.TotalBytes is { } total && total > 0 ? " из " + FormatBytes(total) : string.Empty)
            : string.Empty;

        RebuildSubscriptionsAndServers();
        RecomputeExpiryWarning();
        RescheduleAutoRefresh(sub.UpdateIntervalHours);
    }

    /// <summary>Surfaces a «Подписка истекает …» warning when the BelneVik subscription is about to lapse
    /// (re-computed on load and on every refresh).</summary>
    private void RecomputeExpiryWarning()
    {
        if (!HasBelneVikSubscription || _activeSubscription?.ExpireAtEpochSeconds is not { } ep)
        {
            IsExpirySoon = false;
            ExpiryWarningText = string.Empty;
            return;
        }

        // days is fractional and becomes negative once the expiry moment has passed.
        var days = (DateTimeOffset.FromUnixTimeSeconds(ep).ToLocalTime() - DateTimeOffset.Now).TotalDays;
        // A warning appears only when -1 < days <= 5; further out, or a full day past expiry, it
        // is cleared.
        if (days > 5 || days <= -1)
        {
            IsExpirySoon = false;
            ExpiryWarningText = string.Empty;
            return;
        }

        // Ceiling rounds partial days up. For example, 0.3 becomes 1 ("завтра"), 4.2 becomes 5
        // ("через 5 дн."), and -0.5 becomes 0, which gives the "today" text.
        var d = (int)Math.Ceiling(days);
        var rel = d <= 0 ? "сегодня" : d == 1 ? "завтра" : $"через {d} дн.";
        ExpiryWarningText = d <= 0
            ? "Подписка заканчивается сегодня — продление спишется автоматически."
            : $"Подписка истекает {rel} — продление спишется автоматически.";
        IsExpirySoon = true;
    }

    private void RescheduleAutoRefresh(int? intervalHours)
    {
        // Stopping first makes every call a full reset of the schedule. Without a token the timer
        // stays stopped.
        _autoRefreshTimer.Stop();
        if (!HasAuthToken)
        {
            return;
        }

        // Clamp to AutoRefreshFloor so a tiny server-supplied interval can't hammer the host.
        var interval = intervalHours is > 0 ? TimeSpan.FromHours(intervalHours.Value) : AutoRefreshDefault;
        if (interval < AutoRefreshFloor)
        {
            interval = AutoRefreshFloor;
        }

        _autoRefreshTimer.Interval = interval;
        _autoRefreshTimer.Start();
        FileLog.Write("subs", "INFO", $"auto-refresh armed every {interval}.");
    }

    private void AddSplitBypassAppFromFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Выберите .exe приложения",
            Filter = "Исполняемые файлы (*.exe)|*.exe|Все файлы|*.*",
            CheckFileExists = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The chosen path is validated and checked for duplicates in TryAddSplitBypassApp.
        TryAddSplitBypassApp(dialog.FileName);
    }

    private void AddSplitBypassAppFromProcess()
    {
        var owner = System.Windows.Application.Current.MainWindow;
        // Making the main window the owner keeps the picker modal over it.
        var picker = new ProcessPickerWindow { Owner = owner };
        if (picker.ShowDialog() != true)
        {
            return;
        }

        // The picker can be confirmed without a picked path, and that case adds nothing.
        if (!string.IsNullOrEmpty(picker.PickedPath))
        {
            TryAddSplitBypassApp(picker.PickedPath);
        }
    }

    private void TryAddSplitBypassApp(string path)
    {
        var trimmed = path.Trim();
        // A blank path or a file that no longer exists is ignored silently, with no note or log.
        if (string.IsNullOrEmpty(trimmed) || !File.Exists(trimmed))
        {
            return;
        }

        // Duplicates are matched case-insensitively, so "C:\App\a.exe" and "c:\app\A.EXE" count as
        // the same entry.
        if (SplitBypassApps.Any(a => string.Equals(a.Path, trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // The list is persisted after each single addition, and likewise after each removal below.
        SplitBypassApps.Add(SplitBypassAppVm.FromPath(trimmed));
        PersistSplitBypass();
        FileLog.Write("app", "INFO", $"split-bypass app added ({Path.GetFileName(trimmed)}, total={SplitBypassApps.Count}).");
    }

    private void RemoveSplitBypassApp(SplitBypassAppVm? app)
    {
        if (app is null)
        {
            return;
        }

        SplitBypassApps.Remove(app);
        PersistSplitBypass();
        FileLog.Write("app", "INFO", $"split-bypass app removed (total={SplitBypassApps.Count}).");
    }

    /// <summary>Effective direct-route manual domains: the non-IP entries of the list, or null when empty.</summary>
    internal string[]? SplitBypassDomainArray
    {
        // Domains and IPs split the one SplitBypassEntries list by IsIp. An empty result yields
        // null rather than an empty array.
        get { var a = SplitBypassEntries.Where(e => !e.IsIp).Select(e => e.Value).ToArray(); return a.Length == 0 ? null : a; }
    }

    /// <summary>Effective direct-route manual IPs/CIDRs: the IP entries of the one list.</summary>
    internal string[]? SplitBypassIpArray
    {
        get { var a = SplitBypassEntries.Where(e => e.IsIp).Select(e => e.Value).ToArray(); return a.Length == 0 ? null : a; }
    }

    /// <summary>Effective per-app bypass paths (full exe paths), or null when empty.</summary>
    internal string[]? SplitBypassAppArray
    {
        // The stored full paths are returned as they are, or null when no app has been added.
        get { var a = SplitBypassApps.Select(x => x.Path).ToArray(); return a.Length == 0 ? null : a; }
    }
}
