/*
 * Fixes the file names, rule-set tags and shared data directory for the geoip and geosite rule
 * sets, and reports which files are present.
 */
namespace BelneVik.Core.Vpn;

/// <summary>
/// Где лежат наборы правил geoip/geosite.
/// </summary>
public static class GeoAssets
{
    public const string GeoIpFile = "geoip-ru.srs";

    public const string GeoSiteFile = "geosite-ru.srs";

    public const string GeoIpRuleSetTag = "geoip-ru";

    public const string GeoSiteRuleSetTag = "geosite-ru";

    public static string DefaultDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "BelneVik", "geodata");

    /// <summary>
    /// Creation failures are swallowed. A missing directory then shows up at the first write into
    /// the returned path.
    /// </summary>
    public static string EnsureDir()
    {
        var dir = DefaultDir;
        try
        {
            Directory.CreateDirectory(dir);
        }
        catch
        {
            // нет прав — путь всё равно возвращается.
        }

        return dir;
    }

    public static bool GeoIpPresent => File.Exists(Path.Combine(DefaultDir, GeoIpFile));

    public static bool GeoSitePresent => File.Exists(Path.Combine(DefaultDir, GeoSiteFile));

    /// <summary>
    /// Only the geoip file is required; geosite is optional.
    /// </summary>
    public static bool HasMinimumAssets => GeoIpPresent;
}
