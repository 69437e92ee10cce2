using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BelneVik.Core.Device;

/// <summary>
/// Отпечаток устройства для панели подписок: стабильный HWID и описание системы.
/// HWID выводится из идентификатора машины (MachineGuid в Windows, /etc/machine-id в Linux),
/// поэтому служба (LocalSystem) и приложение (пользователь) получают одно и то же значение.
/// </summary>
public sealed record DeviceFingerprint(
    string Hwid,
    string DeviceOs,
    string VerOs,
    string DeviceModel,
    string UserAgent)
{
    public static DeviceFingerprint Resolve(string appVersion)
    {
        var machineId = OperatingSystem.IsWindows()
            ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
            : ReadFirstLine("/etc/machine-id") ?? ReadFirstLine("/var/lib/dbus/machine-id");
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("BelneVik.Hwid.v1:" + (machineId ?? Environment.MachineName)));
        var hwid = Convert.ToHexString(hash, 0, 16).ToLowerInvariant();

        var model = OperatingSystem.IsWindows()
            ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName", null) as string
            : ReadFirstLine("/sys/class/dmi/id/product_name");

        return new DeviceFingerprint(
            hwid,
            OperatingSystem.IsWindows() ? "Windows" : "Linux",
            Environment.OSVersion.Version.ToString(),
            string.IsNullOrWhiteSpace(model) ? Environment.MachineName : model.Trim(),
            $"BelneVik-VPN-Windows/{appVersion}");
    }

    /// <summary>Заголовки устройства для запроса подписки.</summary>
    public IReadOnlyDictionary<string, string> Headers() => new Dictionary<string, string>
    {
        ["x-hwid"] = Hwid,
        ["x-device-os"] = DeviceOs,
        ["x-ver-os"] = VerOs,
        ["x-device-model"] = DeviceModel,
        ["User-Agent"] = UserAgent,
    };

    private static string? ReadFirstLine(string path)
    {
        try { return File.Exists(path) ? File.ReadLines(path).FirstOrDefault()?.Trim() : null; }
        catch { return null; }
    }
}
