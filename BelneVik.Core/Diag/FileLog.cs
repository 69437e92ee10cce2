using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace BelneVik.Core.Diag;

/// <summary>
/// Общие журналы службы и приложения: одна папка на машину (CommonApplicationData\BelneVik\logs),
/// строка <c>yyyy-MM-dd HH:mm:ss.fff [LEVEL] message</c> по местному времени, продолжения
/// (стек исключения) — без метки. Служба пишет в <c>service</c>, приложение — в <c>app</c>;
/// прочие журналы приложения (<c>subs</c>, <c>devices</c>, <c>ping</c>) идут в файл <c>app</c>
/// с префиксом своего имени, чтобы их видело окно журнала.
/// </summary>
public static class FileLog
{
    private static readonly object Gate = new();

    /// <summary>Папка журналов; создаётся при первой записи.</summary>
    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelneVik", "logs");

    /// <summary>Сюда служба сохраняет конфиги движков для разбора проблем.</summary>
    public static string ConfigDumpDirectory => Path.Combine(LogDirectory, "configs");

    /// <summary>Файл журнала: <c>service.log</c> для службы, <c>app.log</c> для всего остального.</summary>
    public static string PathFor(string log) =>
        Path.Combine(LogDirectory, FileOf(log) + ".log");

    public static void Write(string log, string level, string msg)
    {
        var prefix = FileOf(log) == log ? "" : log + ": ";
        Append(log, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {prefix}{msg}{Environment.NewLine}");
    }

    /// <summary>Строка ERROR с местом и сообщением, затем полный текст исключения без меток.</summary>
    public static void Exception(string log, string where, Exception ex)
    {
        Write(log, "ERROR", $"{where}: {ex.GetType().Name}: {ex.Message}");
        Append(log, ex + Environment.NewLine);
    }

    private static string FileOf(string log) => log == "service" ? "service" : "app";

    private static void Append(string log, string text)
    {
        try
        {
            lock (Gate)
            {
                EnsureDirectory();
                // ReadWrite | Delete: the other process may read, or delete the file, while this
                // one appends.
                using var fs = new FileStream(PathFor(log), FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);
                var bytes = Encoding.UTF8.GetBytes(text);
                fs.Write(bytes, 0, bytes.Length);
            }
        }
        catch
        {
            // Журнал не должен ронять вызывающего.
        }
    }

    private static void EnsureDirectory()
    {
        if (Directory.Exists(LogDirectory)) return;
        var dir = Directory.CreateDirectory(LogDirectory);
        if (!OperatingSystem.IsWindows()) return;
        // The service (LocalSystem) creates the folder; users running the app must write into it
        // and delete what the other process wrote.
        var acl = dir.GetAccessControl();
        acl.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            FileSystemRights.Modify,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow));
        dir.SetAccessControl(acl);
    }
}
