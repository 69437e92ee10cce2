using System.IO.Compression;
using System.Net;
using System.Text;
using BelneVik.Core.Diag;
using BelneVik.Core.Geo;
using BelneVik.Core.Lk;
using BelneVik.Core.Updater;
using BelneVik.Core.Vpn;

namespace BelneVik.Tests.Core;

public class DiagAndGeoTests
{
    [Fact]
    public void FileLog_LinesAndExceptionsInTheViewsFormat()
    {
        // A fresh marker picks out this run's lines in a log file that outlives the test and is
        // shared with other writes.
        var marker = Guid.NewGuid().ToString("N");
        FileLog.Write("subs", "WARN", "first " + marker);
        FileLog.Exception("app", "Where", new InvalidOperationException("boom " + marker));

        // Lines before the marker come from earlier writes. The "subs" entry is read from the app
        // log, so both sources share one file.
        var lines = File.ReadAllLines(FileLog.PathFor("app")).SkipWhile(l => !l.Contains(marker)).ToList();
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[WARN\] subs: first " + marker + "$", lines[0]);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[ERROR\] Where: InvalidOperationException: boom " + marker + "$", lines[1]);
        // The line after the ERROR entry is the exception's own text, so the stack trace follows
        // the summary line.
        Assert.StartsWith("System.InvalidOperationException: boom", lines[2]);
        // "app" and "ping" share a file, while "service" gets its own.
        Assert.Equal(FileLog.PathFor("app"), FileLog.PathFor("ping"));
        Assert.NotEqual(FileLog.PathFor("app"), FileLog.PathFor("service"));
    }

    [Fact]
    public void DiagBundle_ZipsTheLogsWithANote()
    {
        FileLog.Write("app", "INFO", "for the bundle");
        // A null xray version shows up in the note as "—".
        var path = DiagBundle.Save("заметка", "1.2.3", null);
        var second = DiagBundle.Save();
        try
        {
            // Two saves in quick succession must get distinct paths, or the second would overwrite
            // the first.
            Assert.NotEqual(path, second);
            using var zip = ZipFile.OpenRead(path);
            Assert.Contains(zip.Entries, e => e.FullName == "logs/app.log");
            using var info = new StreamReader(zip.GetEntry("info.txt")!.Open());
            var text = info.ReadToEnd();
            Assert.Contains("заметка", text);
            Assert.Contains("sing-box: 1.2.3", text);
            Assert.Contains("xray: —", text);
        }
        finally { File.Delete(path); File.Delete(second); }
    }

    [Fact]
    public void GeoDatIndex_ReadsListCodesFromADatFile()
    {
        using var dir = new TempDir();
        File.WriteAllBytes(Path.Combine(dir.Path, "geosite.dat"), DatFile("CATEGORY-ADS", "GOOGLE"));
        File.WriteAllBytes(Path.Combine(dir.Path, "geoip.dat"), DatFile("CN", "PRIVATE", "RU"));
        // Codes match case-insensitively: "google" finds "GOOGLE".
        var probe = GeoDatIndex.ProbeFor(dir.Path);

        Assert.True(probe("geosite.dat", "google"));
        Assert.True(probe("geosite.dat", "category-ads"));
        // Codes belong to their own file, so "RU" in geoip.dat does not count for geosite.dat.
        Assert.False(probe("geosite.dat", "ru"));
        Assert.True(probe("geoip.dat", "ru"));
        Assert.False(probe("geoip.dat", "us"));
    }

    [Fact]
    public async Task XrayGeoData_DownloadsAndIsThenCurrent()
    {
        // Each path is served as a .dat whose only code is the path itself, so "/IP" yields a
        // geoip.dat holding code "IP".
        using var server = new TestHttpServer(ctx => ctx.Response.OutputStream.Write(DatFile(ctx.Request.Url!.AbsolutePath.Trim('/'))));
        var site = server.Url("/SITE");
        var ip = server.Url("/IP");
        var path = Path.Combine(GeoAssets.DefaultDir, XrayGeoData.GeoSiteFile);
        // Removing the ".url" file next to geosite.dat keeps a copy left by an earlier run from
        // making the first check report current.
        if (File.Exists(path + ".url")) File.Delete(path + ".url");

        Assert.True(XrayGeoData.NeedsUpdate(site, ip));
        await XrayGeoData.EnsureAsync(site, ip, _ => { });
        Assert.False(XrayGeoData.NeedsUpdate(site, ip));
        Assert.True(GeoDatIndex.ProbeFor(GeoAssets.DefaultDir)("geoip.dat", "ip"));
        // A different site URL makes the data stale again, even though the files exist.
        Assert.True(XrayGeoData.NeedsUpdate(server.Url("/OTHER"), ip));
    }

    [Theory]
    [InlineData("🇩🇪 Frankfurt #1", "DE", "Германия", "Frankfurt #1")]
    [InlineData("NL-Amsterdam", "NL", "Нидерланды", "Amsterdam")]
    [InlineData("My server", null, null, "My server")]
    public void CountryNames_FromFlagCodeOrNeither(string tag, string? iso, string? name, string label)
    {
        // A leading flag or an "NL-" style prefix gives the code. With neither, the code and name
        // are null and the label is left unchanged.
        Assert.Equal(iso, CountryNames.ExtractIsoCode(tag));
        Assert.Equal(name, CountryNames.RussianName(iso));
        Assert.Equal(label, CountryNames.CleanServerLabel(tag));
    }

    [Theory]
    [InlineData("""{"latest_versions":{"windows":"1.3.0"},"update_url":"u","update_sha256":{"windows":"ab"}}""", "Available")]
    [InlineData("""{"latest_versions":{"windows":"1.3.0"},"min_supported_versions":{"windows":"1.2.1"}}""", "Required")]
    [InlineData("""{"latest_versions":{"windows":"1.2"}}""", "UpToDate")]
    [InlineData(null, "Unknown")]
    public async Task UpdateChecker_StateFromTheManifest(string? manifest, string expected)
    {
        // A null manifest makes the stub throw, which stands for an unreachable API and must give
        // Unknown.
        var api = new MobileApiClient(new StubHandler(_ => manifest is null ? throw new HttpRequestException("down") : (HttpStatusCode.OK, manifest)));
        // The current version is 1.2.0. "1.2" counts as no newer, and a minimum of 1.2.1 forces
        // Required.
        var checker = new UpdateChecker(api, "1.2.0", (_, _, _) => { });
        var states = new List<UpdateState>();
        checker.StateChanged += states.Add;

        await checker.CheckNowAsync();
        // Each check raises exactly one state.
        Assert.Equal(expected, states.Single().GetType().Name);
        if (states[0] is UpdateState.Available a) Assert.Equal(("1.3.0", "u", "ab"), (a.Latest, a.UpdateUrl, a.Sha256));

        // Once dismissed, the same Available must not be raised again on the next check.
        checker.DismissAvailable();
        await checker.CheckNowAsync();
        Assert.DoesNotContain(states.Skip(1), s => s is UpdateState.Available);
    }

    /// <summary>An xray .dat file: a list of entries, each with its code in field 1.</summary>
    private static byte[] DatFile(params string[] codes)
    {
        var ms = new MemoryStream();
        foreach (var code in codes)
        {
            var c = Encoding.UTF8.GetBytes(code);
            // Each entry carries a list of CIDRs (10.0.0.0/8, 172.16.0.0/12), as real geo files do.
            byte[] entry = [0x0A, (byte)c.Length, .. c, 0x12, 0x08, 0x0A, 0x04, 10, 0, 0, 0, 0x10, 8, 0x12, 0x08, 0x0A, 0x04, 172, 16, 0, 0, 0x10, 12];
            ms.Write([0x0A, (byte)entry.Length, .. entry]);
        }
        return ms.ToArray();
    }
}
