using BelneVik.Core.Lk;

namespace BelneVik.Core.Updater;

/// <summary>
/// Сверяет версию приложения с манифестом мобильного API (версии Windows): сразу при старте,
/// затем периодически. Состояние приходит через <see cref="StateChanged"/>.
/// </summary>
public sealed class UpdateChecker
{
    private static readonly TimeSpan Period = TimeSpan.FromHours(6);

    private readonly MobileApiClient _api;
    private readonly string _appVersion;
    private readonly Action<string, string, string> _log;
    private Timer? _timer;
    private UpdateState _state = UpdateState.Unknown.Instance;
    /// <summary>Версия, обновление до которой пользователь скрыл.</summary>
    private string? _dismissed;

    public UpdateChecker(MobileApiClient api, string appVersion, Action<string, string, string> log)
    {
        _api = api;
        _appVersion = appVersion;
        _log = log;
    }

    public event Action<UpdateState>? StateChanged;

    /// <summary>Проверка сейчас и затем каждые 6 часов.</summary>
    public void Start() =>
        _timer ??= new Timer(_ => _ = CheckNowAsync(), null, TimeSpan.Zero, Period);

    public async Task CheckNowAsync()
    {
        UpdateState state;
        try
        {
            // A non-Ok API result becomes Unknown without a log line. Only thrown exceptions are
            // logged.
            state = await _api.GetManifestAsync().ConfigureAwait(false) is ApiResult<ManifestDto>.Ok ok
                ? Evaluate(ok.Value)
                : UpdateState.Unknown.Instance;
        }
        catch (Exception ex)
        {
            _log("app", "WARN", "update check failed: " + ex.Message);
            state = UpdateState.Unknown.Instance;
        }

        // A dismissed version is hidden on every later check, but a newer Latest no longer equals
        // _dismissed and shows again. Required states are never hidden.
        if (state is UpdateState.Available a && a.Latest == _dismissed) state = UpdateState.UpToDate.Instance;
        Raise(state);
    }

    /// <summary>Скрывает необязательное обновление до следующей версии.</summary>
    public void DismissAvailable()
    {
        if (_state is not UpdateState.Available a) return;
        _dismissed = a.Latest;
        Raise(UpdateState.UpToDate.Instance);
    }

    private UpdateState Evaluate(ManifestDto m)
    {
        var current = Parse(_appVersion);
        var latest = m.LatestVersions?.Windows;
        var url = m.UpdateUrl ?? "";
        var sha = m.UpdateSha256?.Windows ?? "";

        if (m.ForceUpdate && latest is not null && Parse(latest) > current
            || Parse(m.MinSupportedVersions?.Windows) > current)
        {
            return new UpdateState.Required(latest ?? m.MinSupportedVersions!.Windows!, url, sha);
        }
        return latest is not null && Parse(latest) > current
            ? new UpdateState.Available(latest, url, sha)
            : UpdateState.UpToDate.Instance;
    }

    /// <summary>"1.2.3-beta+abc" → 1.2.3; нет или не разобралось — 0.0.0.0.</summary>
    private static Version Parse(string? v)
    {
        var core = (v ?? "").Split('-', '+')[0].Trim().TrimStart('v');
        return Version.TryParse(core, out var p)
            ? new Version(p.Major, p.Minor, Math.Max(p.Build, 0), Math.Max(p.Revision, 0))
            : new Version(0, 0, 0, 0);
    }

    private void Raise(UpdateState state)
    {
        // _state is set before the event fires, so DismissAvailable acts on the state that
        // handlers just saw.
        _state = state;
        _log("app", "INFO", "update state: " + state.GetType().Name);
        StateChanged?.Invoke(state);
    }
}
