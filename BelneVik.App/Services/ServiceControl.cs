using System.ServiceProcess;
using BelneVik.Core.Diag;
using BelneVik.Ipc;

namespace BelneVik.App.Services;

/// <summary>
/// Управление службой Windows, которую регистрирует BelneVik.Service. Ошибки (нет службы, нет
/// прав) не бросаются: методы отвечают false.
/// </summary>
public static class ServiceControl
{
    public static Task<bool> IsRunningAsync() => Run(sc => sc.Status == ServiceControllerStatus.Running);

    /// <summary>Запускает остановленную службу и ждёт, пока она заработает.</summary>
    public static Task<bool> TryEnsureRunningAsync(TimeSpan timeout) => Run(sc =>
    {
        if (sc.Status != ServiceControllerStatus.Running && sc.Status != ServiceControllerStatus.StartPending)
            sc.Start();
        sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
        return true;
    });

    /// <summary>Останавливает и снова запускает службу; время — на обе половины.</summary>
    public static Task<bool> TryRestartAsync(TimeSpan timeout) => Run(sc =>
    {
        if (sc.Status != ServiceControllerStatus.Stopped)
        {
            sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout / 2);
        }
        sc.Start();
        sc.WaitForStatus(ServiceControllerStatus.Running, timeout / 2);
        return true;
    });

    public static Task<bool> WaitForStoppedAsync(TimeSpan timeout) => Run(sc =>
    {
        sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
        return true;
    });

    private static Task<bool> Run(Func<ServiceController, bool> action) => Task.Run(() =>
    {
        try
        {
            using var sc = new ServiceController(IpcConstants.ServiceName);
            return action(sc);
        }
        catch (Exception ex)
        {
            FileLog.Write("app", "WARN", $"service control: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    });
}
