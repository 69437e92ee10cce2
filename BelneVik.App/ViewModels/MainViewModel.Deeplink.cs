/*
 * Routes an incoming deeplink URI to an action. It resolves the URI, logs a redacted form, then
 * either stores an auth token and reloads the subscription and devices, or passes an import URL to
 * the import handler. A manual token-paste path follows the same save-then-refresh order but
 * reports through SubscriptionNote instead of DeeplinkNote. On both paths, HasAuthToken is set and
 * AuthStatusText is re-announced only after the token store accepts the token.
 */
using System;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelneVik.App.Services;
using BelneVik.Core;
using BelneVik.Core.Deeplink;
using BelneVik.Core.Diag;
using BelneVik.Core.Geo;
using BelneVik.Core.Ping;
using BelneVik.Core.Subscription;
using BelneVik.Core.Vpn;
using BelneVik.Core.Xray;
using WpfApplication = System.Windows.Application;

namespace BelneVik.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    // -----------------------------------------------------------------
    // deeplink

    public async Task HandleDeeplinkAsync(string rawUri)
    {
        // A null result from Resolve falls to the default branch and is logged as "unrecognised".
        var action = DeeplinkResolver.Resolve(rawUri);
        // The URI is passed through DeeplinkResolver.Redact before it is logged, rather than
        // written as given.
        FileLog.Write("app", "INFO",
            $"deeplink resolved: {action?.GetType().Name ?? "unrecognised"} " +
            $"({DeeplinkResolver.Redact(rawUri)})");
        switch (action)
        {
            case DeeplinkAction.Auth auth:
                // The token counts as present only once TrySave succeeds; on failure, err carries
                // the reason that is both shown and logged.
                if (_tokenStore.TrySave(auth.Token, out var err))
                {
                    HasAuthToken = true;
                    OnPropertyChanged(nameof(AuthStatusText));
                    FileLog.Write("app", "INFO", "auth token saved via deeplink.");
                    DeeplinkNote = "Авторизация выполнена — загружаю подписку…";
                    // Subscription refresh is awaited before devices, so the in-progress note
                    // stays visible until both finish and the success note replaces it.
                    await RefreshSubscriptionAsync();
                    await RefreshDevicesAsync();
                    DeeplinkNote = "Вход выполнен, подписка загружена.";
                }
                else
                {
                    DeeplinkNote = $"Не удалось сохранить токен: {err}";
                    FileLog.Write("app", "WARN", $"deeplink auth rejected: {err}");
                }
                break;
            case DeeplinkAction.Import import:
                FileLog.Write("app", "INFO", $"deeplink import received ({DeeplinkResolver.Redact(import.Url)})");
                await HandleImportDeeplinkAsync(import.Url);
                break;
            default:
                DeeplinkNote = "Ссылка не распознана.";
                break;
        }
        await Task.CompletedTask;
    }

    public async Task SetAuthTokenFromInputAsync()
    {
        var raw = TokenInput;
        if (_tokenStore.TrySave(raw, out var error))
        {
            HasAuthToken = true;
            OnPropertyChanged(nameof(AuthStatusText));
            // The input box is cleared only on success, so a rejected paste stays there to be
            // edited.
            TokenInput = string.Empty;
            SubscriptionNote = "Токен сохранён. Загружаю подписку…";
            FileLog.Write("subs", "INFO", "auth token saved (manual paste).");
            await RefreshSubscriptionAsync();
            await RefreshDevicesAsync();
        }
        else
        {
            // When TrySave gives no error text, a generic failure message is shown instead.
            SubscriptionNote = error ?? "Не удалось сохранить токен.";
        }
    }

}
