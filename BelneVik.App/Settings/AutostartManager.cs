using Microsoft.Win32;
using BelneVik.Core.Diag;

namespace BelneVik.App.Settings;

/// <summary>Автозапуск приложения при входе: значение в ключе Run текущего пользователя.</summary>
public static class AutostartManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "BelneVik";

    public static bool IsEnabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                return key?.GetValue(ValueName) is string;
            }
            catch { return false; }
        }
    }

    public static bool Enable() => Write(key => key.SetValue(ValueName, $"\"{Environment.ProcessPath}\""));

    public static bool Disable() => Write(key => key.DeleteValue(ValueName, throwOnMissingValue: false));

    private static bool Write(Action<RegistryKey> change)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            change(key);
            return true;
        }
        catch (Exception ex)
        {
            FileLog.Exception("app", "Autostart", ex);
            return false;
        }
    }
}
