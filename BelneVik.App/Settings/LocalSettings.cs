using System.IO;
using System.Text.Json;
using BelneVik.Core.Diag;

namespace BelneVik.App.Settings;

/// <summary>
/// Настройки приложения: JSON-файл в LocalApplicationData\BelneVik (settings.json).
/// Любая ошибка чтения даёт настройки по умолчанию.
/// </summary>
public sealed class LocalSettings
{
    /// <summary>
    /// One static lock covers load, update and save, so within this process a read never runs while
    /// this class is writing the file.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelneVik", "settings.json");

    /// <summary>Ссылка на сервер для ручного подключения (поле ввода).</summary>
    public string? DebugVlessUri { get; set; }
    public string? SelectedServerKey { get; set; }
    public bool OnboardingShown { get; set; }
    public bool Autostart { get; set; }
    public bool LanBypass { get; set; }
    public bool AutoReconnectOnNetChange { get; set; }
    public bool ConnectOnLaunch { get; set; }
    public bool KillSwitch { get; set; }
    public bool Lockdown { get; set; }
    /// <summary>Ключ DnsModes; пусто — ещё не выбран.</summary>
    public string? DnsMode { get; set; }
    public string? CustomDnsEndpoint { get; set; }
    /// <summary>Ключ RoutingModes.</summary>
    public string? RoutingMode { get; set; }
    public bool LightTheme { get; set; }
    public List<string>? SplitBypassDomains { get; set; }
    public List<string>? SplitBypassIps { get; set; }
    public List<string>? SplitBypassApps { get; set; }

    /// <summary>При первом запуске кладёт файл с настройками по умолчанию.</summary>
    public static void WriteTemplateIfMissing()
    {
        if (!File.Exists(FilePath)) new LocalSettings().Save();
    }

    public static LocalSettings LoadOrEmpty()
    {
        lock (Gate)
        {
            try
            {
                // A file that holds only JSON null also deserializes to null and yields defaults,
                // the same as a missing file.
                return File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<LocalSettings>(File.ReadAllText(FilePath), Json) ?? new LocalSettings()
                    : new LocalSettings();
            }
            catch (Exception ex)
            {
                // Any read or parse error is logged only as its message, and the caller gets fresh
                // defaults that a later Save would write over the file.
                FileLog.Write("app", "WARN", "settings unreadable, using defaults: " + ex.Message);
                return new LocalSettings();
            }
        }
    }

    /// <summary>Читает, меняет и сохраняет настройки одним шагом.</summary>
    public static void Update(Action<LocalSettings> change)
    {
        // C# locks are re-entrant, so LoadOrEmpty and Save can take Gate again inside this block
        // without deadlocking. Holding it across all three steps stops another Update from
        // slipping in between the read and the write.
        lock (Gate)
        {
            var settings = LoadOrEmpty();
            change(settings);
            settings.Save();
        }
    }

    public void Save()
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
            }
            catch (Exception ex)
            {
                // A failed save is logged only. The caller is not told, and the in-memory values
                // stay as they were.
                FileLog.Exception("app", "LocalSettings.Save", ex);
            }
        }
    }
}
