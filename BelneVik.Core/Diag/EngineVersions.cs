using System.Diagnostics;
using System.Text.RegularExpressions;
using BelneVik.Core.SingBox;
using BelneVik.Core.Xray;

namespace BelneVik.Core.Diag;

/// <summary>
/// Версии движков из их собственного вывода <c>version</c>, прочитанные один раз за процесс.
/// Пустая строка — бинарник не найден или не ответил.
/// </summary>
public static partial class EngineVersions
{
    private static readonly Lazy<string> SingBoxVersion =
        new(() => Read(SingBoxBinariesLocator.ResolveSingBoxPath));

    private static readonly Lazy<string> XrayVersion =
        new(() => Read(XrayBinariesLocator.ResolveXrayPath));

    public static string SingBox() => SingBoxVersion.Value;

    public static string Xray() => XrayVersion.Value;

    private static string Read(Func<string> locate)
    {
        try
        {
            var psi = new ProcessStartInfo(locate(), "version")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi)!;
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            // "sing-box version 1.11.0" / "Xray 25.1.1 (Xray, Penetrates Everything.) ..." → "1.11.0" / "25.1.1"
            var m = VersionNumber().Match(output);
            return m.Success ? m.Value : "";
        }
        catch
        {
            return "";
        }
    }

    [GeneratedRegex(@"\d+\.\d+(\.\d+)?([-+][0-9A-Za-z.-]+)?")]
    private static partial Regex VersionNumber();
}
