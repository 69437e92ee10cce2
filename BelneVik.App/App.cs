using System.Windows;
using BelneVik.App.Deeplink;
using BelneVik.App.Settings;
using BelneVik.App.Theme;
using BelneVik.App.ViewModels;
using BelneVik.Core.Diag;

namespace BelneVik.App;

/// <summary>
/// Запуск приложения: один экземпляр на пользователя (ссылка из второго запуска передаётся
/// первому), схема ixrenix://, тема, окно с MainViewModel.
/// </summary>
public sealed class App : Application
{
    private readonly string? _startLink;
    private readonly List<string> _earlyLinks = new();
    private MainViewModel? _vm;

    private App(string? startLink)
    {
        _startLink = startLink;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
    }

    /// <summary>Выход настоящий (окно закрыто, обновление ставится): фоновое восстановление службы не нужно.</summary>
    public static bool ExitRequested { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        var link = args.FirstOrDefault();
        using var guard = new SingleInstanceGuard();
        var app = new App(link);
        // Subscribed before TryAcquire: a primary instance drains links left in its inbox at once.
        guard.DeeplinkReceived += forwarded => app.Dispatcher.BeginInvoke(() => app.OnDeeplink(forwarded));
        if (!guard.TryAcquire(link))
        {
            FileLog.Write("app", "INFO", "another instance is running; link handed over, exiting.");
            return;
        }
        app.Run();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        FileLog.Write("app", "INFO", "app starting.");
        if (!IxrenixProtocolRegistration.IsRegisteredForCurrentExe())
            IxrenixProtocolRegistration.RegisterCurrentExe();
        ThemeManager.Apply(LocalSettings.LoadOrEmpty().LightTheme);

        _vm = new MainViewModel();
        var window = new MainWindow { DataContext = _vm };
        MainWindow = window;
        window.Show();

        try
        {
            await _vm.InitializeAsync();
            if (!string.IsNullOrWhiteSpace(_startLink)) await _vm.HandleDeeplinkAsync(_startLink);
            foreach (var link in _earlyLinks.ToList()) await _vm.HandleDeeplinkAsync(link);
            _earlyLinks.Clear();
        }
        catch (Exception ex)
        {
            FileLog.Exception("app", "Startup", ex);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ExitRequested = true;
        _vm?.Cleanup();
        FileLog.Write("app", "INFO", "app exiting.");
        base.OnExit(e);
    }

    private async void OnDeeplink(string link)
    {
        if (_vm is null)
        {
            _earlyLinks.Add(link);
            return;
        }
        try
        {
            MainWindow?.Activate();
            await _vm.HandleDeeplinkAsync(link);
        }
        catch (Exception ex)
        {
            FileLog.Exception("app", "Deeplink", ex);
        }
    }
}
