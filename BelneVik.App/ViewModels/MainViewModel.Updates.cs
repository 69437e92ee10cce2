using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelneVik.App.Settings;
using BelneVik.Core.Diag;
using BelneVik.Core.Subscription;
using BelneVik.Core.Updater;
using BelneVik.Ipc;

using System.Windows.Threading;

namespace BelneVik.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Removes a subscription by its source URL and, when it was the active one, switches to
    /// another stored subscription. An unknown URL does nothing, and any failure is only logged.
    /// </summary>
    private async Task RemoveSubscriptionAsync(string? sourceUrl)
    {
        var card = FindCard(sourceUrl);
        if (card is null) return;
        try
        {
            if (IsConnectedToSubscription(card))
            {
                // The active connection uses this subscription — disconnect first.
                FileLog.Write("subs", "INFO", "removing the subscription of the active connection — disconnecting first.");
                // Disconnect runs before the stores are touched, so the live tunnel never keeps
                // running on a subscription that no longer exists. ConfigureAwait(true) keeps the
                // rest on the UI thread, which the bound properties below need.
                await DisconnectAsync().ConfigureAwait(true);
            }
            _repo.Remove(card.SourceUrl);
            _metaStore.Remove(card.SourceUrl);
            if (_activeSubscription?.SourceUrl == card.SourceUrl)
            {
                // The replacement is the most recently fetched stored subscription that has at
                // least one profile. Stored ones with zero profiles are never picked.
                var next = _repo.LoadStored()
                    .OrderByDescending(s => s.FetchedAt)
                    .FirstOrDefault(s => s.Profiles.Count > 0);
                if (next is not null) ApplyActiveSubscription(next);
                else
                {
                    _activeSubscription = null;
                    ActiveSubscriptionTitle = "Подписка не загружена";
                    SubscriptionExpiry = string.Empty;
                    SubscriptionTraffic = string.Empty;
                    ActiveAnnouncement = string.Empty;
                    // HasBelneVikSubscription is computed, so its change has to be raised by hand
                    // once the active subscription is cleared.
                    OnPropertyChanged(nameof(HasBelneVikSubscription));
                }
            }
            // The rebuild runs after both stores are updated, so the cards and servers no longer
            // show the removed entry.
            RebuildSubscriptionsAndServers();
            AddSubscriptionNote = "Удалено: " + card.Title + ".";
            ShowToast("Подписка удалена", "info");
            FileLog.Write("subs", "INFO", "subscription removed by user.");
        }
        catch (Exception ex)
        {
            FileLog.Exception("subs", "RemoveSubscription", ex);
        }
    }

    /// <summary>
    /// Copies the card's own SourceUrl, not the argument. Clipboard errors, such as the clipboard
    /// being held by another process, are logged and no toast is shown.
    /// </summary>
    private void CopySubscriptionLink(string? sourceUrl)
    {
        var card = FindCard(sourceUrl);
        if (card is null) return;
        try
        {
            System.Windows.Clipboard.SetText(card.SourceUrl);
            AddSubscriptionNote = "Ссылка скопирована в буфер обмена.";
            ShowToast("Ссылка скопирована", "success");
        }
        catch (Exception ex)
        {
            FileLog.Exception("subs", "CopySubscriptionLink", ex);
        }
    }

    // ── Toast ─────────────────────────────────────────────────────────────────────
    private void InitToast()
    {
        _toastTimer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = TimeSpan.FromMilliseconds(2600)
        };
        // The timer stops itself on its first tick, so each toast hides exactly once.
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); ToastVisible = false; };
    }

    /// <summary>
    /// Shows a toast that hides itself after a few seconds.
    /// `kind` is one of: "info" | "success" | "error" (drives only the accent colour).
    /// </summary>
    public void ShowToast(string text, string kind = "info")
    {
        // Blank text is ignored, and any toast already showing keeps its text and timer.
        if (string.IsNullOrWhiteSpace(text)) return;
        ToastText = text;
        ToastKind = kind;
        ToastVisible = true;
        // Stop then Start restarts the full 2600 ms countdown, so a new toast never inherits the
        // time left from the previous one.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    // ── Soft app updates ──────────────────────────────────────────────────────────
    // An optional update shows a dismissable banner; a required one cannot be
    // dismissed. Installing downloads the installer, verifies its SHA-256 and runs it.

    public bool IsUpdateBannerVisible
        => IsUpdateAvailable || IsUpdateRequired;

    public string UpdateProgressText
        => IsUpdateInstalling ? "Установка…"
         : IsUpdateDownloading ? "Скачивание…"
         : "Обновить приложение";

    public IAsyncRelayCommand OpenUpdateUrlCommand { get; private set; } = null!;
    public IRelayCommand DismissUpdateCommand      { get; private set; } = null!;
    public IAsyncRelayCommand CheckUpdatesNowCommand { get; private set; } = null!;

    private void InitUpdates()
    {
        _updateChecker = new UpdateChecker(
            _repo.Api, AppVersion, FileLog.Write);
        // The handler is attached before Start, so a state raised by the first check is not
        // missed.
        _updateChecker.StateChanged += OnUpdateStateChanged;

        // CanExecute is false while downloading, which blocks a second concurrent download. The
        // flag changes must be followed by NotifyCanExecuteChanged.
        OpenUpdateUrlCommand = new AsyncRelayCommand(
            DownloadAndRunUpdateAsync,
            () => !IsUpdateDownloading);

        DismissUpdateCommand = new RelayCommand(() =>
        {
            _updateChecker?.DismissAvailable();  // optional updates are dismissable
        });

        CheckUpdatesNowCommand = new AsyncRelayCommand(async () =>
        {
            if (_updateChecker is null) return;
            await _updateChecker.CheckNowAsync();
        });

        _updateChecker.Start();
    }

    private void OnUpdateStateChanged(UpdateState s)
    {
        // Marshal onto the UI thread.
        _ui.BeginInvoke(() =>
        {
            switch (s)
            {
                case UpdateState.Available a:
                    UpdateLatestVersion = a.Latest;
                    UpdateUrl = a.UpdateUrl;
                    UpdateSha256 = a.Sha256;
                    IsUpdateRequired = false;          // fail-open by default: dismissable
                    IsUpdateAvailable = true;
                    break;
                case UpdateState.Required r:
                    UpdateLatestVersion = r.Latest;
                    UpdateUrl = r.UpdateUrl;
                    UpdateSha256 = r.Sha256;
                    IsUpdateAvailable = false;
                    IsUpdateRequired = true;           // banner cannot be dismissed
                    break;
                // Any other state hides the banner and drops the hash, but keeps the last version
                // and URL.
                default:
                    IsUpdateAvailable = false;
                    IsUpdateRequired = false;
                    UpdateSha256 = null;
                    break;
            }
        });
    }

    /// <summary>
    /// Downloads the new installer from update.json and runs it silently, then
    /// exits the app so the installer can replace the binaries. Because we are
    /// replacing our own exe, we must stop both the WPF app and the service: the
    /// service holds App.exe-adjacent files and the running process keeps App.exe
    /// locked.
    /// Any error here falls back to opening the URL in the browser, so a flaky
    /// network or unsigned portal never leaves the user stuck with no update path.
    /// </summary>
    private async Task DownloadAndRunUpdateAsync()
    {
        if (string.IsNullOrWhiteSpace(UpdateUrl))
        {
            // Soft update with no artifact yet → fall back to the public mirror/bot.
            OpenInBrowser("https://t.me/belnevikvpn_bot");
            return;
        }

        // Без SHA-256 нельзя проверить целостность артефакта → не запускаем молча:
        // fallback на открытие ссылки в браузере (по решению).
        var expectedSha = UpdateSha256?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(expectedSha))
        {
            FileLog.Write("app", "INFO", "update has no SHA-256 in manifest — opening URL in browser without integrity check.");
            OpenInBrowser(UpdateUrl);
            return;
        }

        // The URL is captured once, so the fallbacks and the catch open the same URL that was
        // downloaded, even if a state change replaces UpdateUrl during an await.
        var url = UpdateUrl;
        IsUpdateDownloading = true;
        OpenUpdateUrlCommand.NotifyCanExecuteChanged();
        // tempPath stays null until a file name exists. Each fallback resets it after deleting, so
        // the catch never deletes twice.
        string? tempPath = null;
        try
        {
            // Download to a unique temp file in the user's local-app-data so we
            // don't need write access to the install dir or the package root.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BelneVik", "update");
            Directory.CreateDirectory(dir);

            // Clean up older update files that may be locking from previous runs.
            CleanupOldUpdateFiles(dir);

            // The "N" GUID format gives 32 hex digits with no dashes, which still matches the
            // "BelneVik-update-*.exe" cleanup pattern. Cleanup runs before this name is made, so
            // it cannot remove the current download.
            tempPath = Path.Combine(dir, $"BelneVik-update-{Guid.NewGuid():N}.exe");
            FileLog.Write("app", "INFO", $"downloading update from {url} → {tempPath}");

            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            // ResponseHeadersRead lets the content type be checked before the body is downloaded.
            // The body is then streamed to disk, not buffered in memory.
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            // Reject captive-portal / stray HTML answers before trusting the bytes.
            var mediaType = resp.Content.Headers.ContentType?.MediaType ?? string.Empty;
            // For example, "text/html" and "application/xhtml+xml" are rejected. A missing content
            // type becomes empty and passes.
            if (mediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase) ||
                mediaType.Contains("html", StringComparison.OrdinalIgnoreCase))
            {
                FileLog.Write("app", "ERROR",
                    $"update download returned non-binary content-type '{mediaType}' — likely a captive portal or error page. Falling back to browser.");
                TryDelete(tempPath);
                tempPath = null;
                OpenInBrowser(url);
                return;
            }
            // The using block closes the file before the size check and the hash reopen it.
            using (var src = await resp.Content.ReadAsStreamAsync())
            using (var dst = File.Create(tempPath))
            {
                await src.CopyToAsync(dst);
            }

            // Size sanity check — anything under 256 KB is not a real installer.
            var info = new FileInfo(tempPath);
            // 256 * 1024 = 262,144 bytes.
            if (info.Length < 256 * 1024)
            {
                FileLog.Write("app", "ERROR", $"update download too small ({info.Length} bytes) — treating as failed. Falling back to browser.");
                TryDelete(tempPath);
                tempPath = null;
                OpenInBrowser(url);
                return;
            }

            // Целостность: SHA-256 скачанного файла ОБЯЗАН совпасть с хешем из манифеста.
            string actualHex;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var fs = File.OpenRead(tempPath))
            {
                // Convert.ToHexString returns uppercase, so it is lowered to match the manifest
                // value in the logs.
                actualHex = Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
            }

            if (!actualHex.Equals(expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                // Хеш не совпал — файл мог быть подменён; обновление небезопасно.
                FileLog.Write("app", "ERROR",
                    $"update SHA-256 mismatch — expected {expectedSha}, got {actualHex}. " +
                    "Aborting; falling back to browser-open.");
                TryDelete(tempPath);
                tempPath = null;
                OpenInBrowser(url);
                return;
            }

            // The slice is safe here because expectedSha equalled the 64-character hex digest
            // above.
            FileLog.Write("app", "INFO", $"update SHA-256 verified ({expectedSha[..12]}…); preparing silent install.");

            // --- Prepare for the upgrade: stop the service & clear status ---
            IsUpdateInstalling = true;
            StatusLine = "Обновление… приложение перезапустится автоматически";
            ShowToast("Устанавливаем обновление…", "info");

            FileLog.Write("app", "INFO", "stopping service before update…");
            await RequestServiceShutdownAsync();

            // Wait until the service is confirmed stopped (max 10 s).
            var stopped = await BelneVik.App.Services.ServiceControl.WaitForStoppedAsync(
                TimeSpan.FromSeconds(10));
            // Installation continues whether or not the stop was confirmed.
            FileLog.Write("app", "INFO", stopped
                ? "service confirmed stopped — proceeding to install."
                : "service stop not confirmed within 10s — proceeding anyway (installer force-closes).");

            // Launch the installer, then exit so App.exe unlocks.
            FileLog.Write("app", "INFO", "launching silent installer and exiting so App.exe unlocks.");
            // tempPath is non-null here because every path that reset it has already returned.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPath!)
            {
                // /VERYSILENT — no UI at all;
                // /SUPPRESSMSGBOXES — no "still running / in use" dialogs.
                UseShellExecute = true,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART",
            });
            // Close after a short delay so the installer picks up the temp file cleanly.
            _ = Task.Run(async () =>
            {
                // The 600 ms delay lets the installer start first. Shutdown is posted through _ui
                // because this runs on a pool thread, and Current can be null if the app is
                // already closing.
                await Task.Delay(600).ConfigureAwait(false);
                _ui.BeginInvoke(() => System.Windows.Application.Current?.Shutdown());
            });
        }
        catch (Exception ex)
        {
            FileLog.Exception("app", "DownloadAndRunUpdate", ex);
            TryDelete(tempPath);
            IsUpdateInstalling = false;
            StatusLine = string.Empty;
            OpenInBrowser(url);
        }
        finally
        {
            // This also runs on the success path, so the command re-enables while the shutdown is
            // still pending.
            IsUpdateDownloading = false;
            OpenUpdateUrlCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Null or empty paths are skipped, and delete errors are swallowed.
    /// </summary>
    private static void TryDelete(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try { File.Delete(path); } catch { /* best-effort */ }
    }

    private static void CleanupOldUpdateFiles(string dir)
    {
        try
        {
            // A locked file only skips itself. The outer catch covers enumeration failures.
            foreach (var oldFile in Directory.EnumerateFiles(dir, "BelneVik-update-*.exe"))
            {
                try { File.Delete(oldFile); }
                catch { /* best-effort */ }
            }
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// A failure to open the URL is only logged, so the caller never sees an exception.
    /// </summary>
    private static void OpenInBrowser(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            FileLog.Exception("app", "OpenInBrowser", ex);
        }
    }

    // ── Welcome / onboarding (first run) ──────────────────────────────────────────

    public bool WelcomeIsFirstStep => WelcomeStep <= 1;
    /// <summary>
    /// Steps run from 1 to 3. Back only decrements above 1, and Next only increments below 3, so
    /// the step stays within 1..3.
    /// </summary>
    public bool WelcomeIsLastStep  => WelcomeStep >= 3;
    public string WelcomePrimaryLabel => WelcomeIsLastStep ? "Начать" : "Далее";

    public IRelayCommand WelcomeNextCommand { get; private set; } = null!;
    public IRelayCommand WelcomeBackCommand { get; private set; } = null!;
    public IRelayCommand WelcomeSkipCommand { get; private set; } = null!;
    public IRelayCommand ShowWelcomeAgainCommand { get; private set; } = null!;
    public IRelayCommand WelcomeOpenBotCommand => OpenBotCommand;

    private void InitWelcome()
    {
        WelcomeNextCommand        = new RelayCommand(WelcomeNext);
        WelcomeBackCommand        = new RelayCommand(() => { if (!WelcomeIsFirstStep) WelcomeStep--; });
        WelcomeSkipCommand        = new RelayCommand(DismissWelcome);
        ShowWelcomeAgainCommand   = new RelayCommand(() =>
        {
            // Reopening the guide starts again at step 1 and leaves OnboardingShown set.
            WelcomeStep = 1;
            IsWelcomeVisible = true;
            FileLog.Write("app", "INFO", "welcome guide re-opened from settings.");
        });

        // Show on first run only: no onboarding flag stored, and the user has neither
        // an auth token nor imported servers.
        var settings = LocalSettings.LoadOrEmpty();
        // The stored flag makes the guide appear automatically at most once per settings file.
        if (settings.OnboardingShown) return;
        if (HasAuthToken || HasServers)
        {
            // If a previous version already had working state, don't pop it back up.
            LocalSettings.Update(s => s.OnboardingShown = true);
            return;
        }
        IsWelcomeVisible = true;
        FileLog.Write("app", "INFO", "first-run welcome guide shown.");
    }

    private void WelcomeNext()
    {
        if (WelcomeIsLastStep) { DismissWelcome(); return; }
        WelcomeStep++;
    }

    private void DismissWelcome()
    {
        IsWelcomeVisible = false;
        // The flag is persisted both on Skip and on finishing the last step.
        LocalSettings.Update(s => s.OnboardingShown = true);
        FileLog.Write("app", "INFO", "welcome guide dismissed.");
    }
}
