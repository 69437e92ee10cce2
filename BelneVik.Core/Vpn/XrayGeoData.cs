namespace BelneVik.Core.Vpn;

/// <summary>
/// xray-файлы гео-данных подписки (<c>geosite.dat</c>, <c>geoip.dat</c> по ссылкам из её
/// routing-профиля) в <see cref="GeoAssets.DefaultDir"/>. Рядом с каждым файлом лежит
/// <c>.url</c> с адресом, откуда он скачан.
/// </summary>
public static class XrayGeoData
{
    public const string GeoSiteFile = "geosite.dat";
    public const string GeoIpFile = "geoip.dat";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    /// <summary>True, пока названного файла нет или он скачан с другого адреса.</summary>
    public static bool NeedsUpdate(string? siteUrl, string? ipUrl) =>
        Stale(GeoSiteFile, siteUrl) || Stale(GeoIpFile, ipUrl);

    /// <summary>Скачивает устаревшие файлы; файл заменяется только после полной загрузки.</summary>
    public static async Task EnsureAsync(string? siteUrl, string? ipUrl, Action<string> log)
    {
        foreach (var (file, url) in new[] { (GeoSiteFile, siteUrl), (GeoIpFile, ipUrl) })
        {
            if (!Stale(file, url)) continue;
            var path = Path.Combine(GeoAssets.EnsureDir(), file);
            log($"geo: downloading {file} from {url}");
            var bytes = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
            await File.WriteAllBytesAsync(path + ".tmp", bytes).ConfigureAwait(false);
            File.Move(path + ".tmp", path, overwrite: true);
            await File.WriteAllTextAsync(path + ".url", url).ConfigureAwait(false);
            log($"geo: {file} updated ({bytes.Length} B)");
        }
    }

    private static bool Stale(string file, string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        var path = Path.Combine(GeoAssets.DefaultDir, file);
        try
        {
            return !File.Exists(path) || !File.Exists(path + ".url") || File.ReadAllText(path + ".url") != url;
        }
        catch
        {
            return true;
        }
    }
}
