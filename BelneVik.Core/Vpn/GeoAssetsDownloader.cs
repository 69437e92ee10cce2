/*
 * Downloads the geoip and geosite rule sets into the shared data directory, reporting progress.
 * Failures come back as a DownloadResult value rather than as exceptions. DownloadAsync has
 * DownloadOneAsync fetch the two files one after another into .tmp files. The real files are
 * replaced only once both downloads finish, so a failure during either download leaves the
 * existing files in place. The files are saved under the names from GeoAssets.
 */
namespace BelneVik.Core.Vpn;

/// <summary>
/// Скачивает наборы правил <c>.srs</c> runetfreedom в каталог
/// <see cref="GeoAssets.DefaultDir"/>.
/// </summary>
public sealed class GeoAssetsDownloader
{
    public const string GeoIpUrl =
        "https://raw.githubusercontent.com/runetfreedom/russia-v2ray-rules-dat/release/sing-box/rule-set-geoip/geoip-ru.srs";

    public const string GeoSiteUrl =
        "https://raw.githubusercontent.com/runetfreedom/russia-v2ray-rules-dat/release/sing-box/rule-set-geosite/geosite-category-ru.srs";

    private readonly HttpClient _http;

    public GeoAssetsDownloader(HttpClient? http = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
    }

    public async Task<DownloadResult> DownloadAsync(
        IProgress<DownloadProgress>? progress = null,
        CancellationToken ct = default)
    {
        var dir = GeoAssets.EnsureDir();
        var geoIpPath = Path.Combine(dir, GeoAssets.GeoIpFile);
        var geoSitePath = Path.Combine(dir, GeoAssets.GeoSiteFile);

        try
        {
            var tmpIp = geoIpPath + ".tmp";
            var tmpSite = geoSitePath + ".tmp";

            await DownloadOneAsync(GeoIpUrl, tmpIp, label: "geoip", progress, ct).ConfigureAwait(false);
            await DownloadOneAsync(GeoSiteUrl, tmpSite, label: "geosite", progress, ct).ConfigureAwait(false);

            // Файлы заменяются только после того, как скачаны оба.
            File.Move(tmpIp, geoIpPath, overwrite: true);
            File.Move(tmpSite, geoSitePath, overwrite: true);

            var size = new FileInfo(geoIpPath).Length;
            var sizeSite = new FileInfo(geoSitePath).Length;
            return new DownloadResult.Ok(size, sizeSite, DateTime.UtcNow);
        }
        catch (OperationCanceledException)
        {
            return new DownloadResult.Cancelled();
        }
        catch (Exception ex)
        {
            // Any other failure becomes Failed, carrying the exception type name and message.
            // Examples are a non-success status from EnsureSuccessStatusCode, or a directory that
            // EnsureDir could not create.
            return new DownloadResult.Failed(ex.GetType().Name + ": " + ex.Message);
        }
    }

    private async Task DownloadOneAsync(
        string url,
        string destPath,
        string label,
        IProgress<DownloadProgress>? progress,
        CancellationToken ct)
    {
        // Completing at the headers lets the body be streamed to disk in 81920-byte chunks instead
        // of being buffered in memory.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // Null when the server sends no Content-Length; PercentOrNull then stays null.
        var total = response.Content.Headers.ContentLength;

        await using var src = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // FileMode.Create truncates any .tmp file left over from an earlier attempt.
        await using var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[81920];
        long received = 0;
        // Starting at MinValue makes the first chunk report at once. After that, reports come at
        // most once every 100 ms.
        var lastReport = DateTime.MinValue;
        int read;
        while ((read = await src.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            received += read;
            var now = DateTime.UtcNow;
            if ((now - lastReport).TotalMilliseconds >= 100)
            {
                progress?.Report(new DownloadProgress(label, received, total));
                lastReport = now;
            }
        }

        // The last report always carries the final byte count, even if the loop's own last report
        // was throttled.
        progress?.Report(new DownloadProgress(label, received, total));
    }
}

public sealed record DownloadProgress(
    string FileLabel,
    long BytesDownloaded,
    long? TotalBytes)
{
    public int? PercentOrNull
    {
        get
        {
            // For example, 40960 of 81920 bytes gives 50. The result is capped at 100 in case more
            // bytes arrive than were announced.
            if (TotalBytes is not { } total || total <= 0)
            {
                return null;
            }

            return (int)Math.Min(100, BytesDownloaded * 100 / total);
        }
    }
}

/// <summary>Итог скачивания наборов правил.</summary>
public abstract record DownloadResult
{
    public sealed record Ok(long GeoIpBytes, long GeoSiteBytes, DateTime CompletedUtc) : DownloadResult;
    public sealed record Cancelled : DownloadResult;
    public sealed record Failed(string Message) : DownloadResult;
}
