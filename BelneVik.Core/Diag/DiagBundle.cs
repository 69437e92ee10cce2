using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace BelneVik.Core.Diag;

/// <summary>
/// Архив для поддержки на рабочем столе: папка журналов плюс текст с заметкой пользователя,
/// версией приложения, ОС и версиями движков.
/// </summary>
public static class DiagBundle
{
    /// <summary>Собирает архив и возвращает его путь.</summary>
    public static string Save(string? note = null, string? singBoxVersion = null, string? xrayVersion = null)
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.Create);
        Directory.CreateDirectory(desktop);
        var stem = Path.Combine(desktop, $"BelneVik-diag-{DateTime.Now:yyyyMMdd-HHmmss}");
        // A second bundle within the same second gets a number rather than failing on the first.
        var path = stem + ".zip";
        for (var n = 2; File.Exists(path); n++) path = $"{stem}-{n}.zip";

        var app = Assembly.GetEntryAssembly();
        var version = app?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? app?.GetName().Version?.ToString() ?? "?";
        var info = new StringBuilder()
            .AppendLine($"Приложение: {version}")
            .AppendLine($"ОС: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})")
            .AppendLine($"sing-box: {(string.IsNullOrEmpty(singBoxVersion) ? "—" : singBoxVersion)}")
            .AppendLine($"xray: {(string.IsNullOrEmpty(xrayVersion) ? "—" : xrayVersion)}")
            .AppendLine($"Создан: {DateTime.Now:yyyy-MM-dd HH:mm:ss}")
            .AppendLine()
            .AppendLine(note ?? "");

        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var w = new StreamWriter(zip.CreateEntry("info.txt").Open(), Encoding.UTF8))
            w.Write(info.ToString());
        if (Directory.Exists(FileLog.LogDirectory))
        {
            foreach (var file in Directory.EnumerateFiles(FileLog.LogDirectory, "*", SearchOption.AllDirectories))
            {
                // Shared read: the service keeps appending to its log while the bundle is made.
                using var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var dst = zip.CreateEntry("logs/" + Path.GetRelativePath(FileLog.LogDirectory, file).Replace('\\', '/')).Open();
                src.CopyTo(dst);
            }
        }
        return path;
    }
}
