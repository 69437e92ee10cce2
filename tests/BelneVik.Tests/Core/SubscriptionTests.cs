using System.Text;
using BelneVik.Core.Device;
using BelneVik.Core.Subscription;
using BelneVik.Core.Xray;

namespace BelneVik.Tests.Core;

public class SubscriptionTests
{
    private const string Vless = "vless://11111111-2222-3333-4444-555555555555@a.example:443?type=tcp&security=tls&sni=a.example#A";
    private const string Trojan = "trojan://pw@b.example:443#B";

    /// <summary>
    /// The "base64:" prefix marks an encoded title. The userinfo key is lowercase here.
    /// </summary>
    private static readonly Dictionary<string, string> Headers = new()
    {
        ["Profile-Title"] = "base64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Моя подписка")),
        ["subscription-userinfo"] = "upload=100; download=200; total=1000; expire=1900000000",
    };

    [Fact]
    public void Base64List_WithHeaders()
    {
        // The body is base64 of newline-separated links.
        var body = Encoding.UTF8.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(Vless + "\n" + Trojan + "\n")));
        var sub = SubscriptionParser.Parse("https://sub.belnevik.online/x", body, Headers);

        Assert.Equal(2, sub.Profiles.Count);
        // Used bytes are 100 + 200 = 300.
        Assert.Equal(("Моя подписка", 300L, 1000L, 1900000000L), (sub.Title, sub.UsedBytes, sub.TotalBytes, sub.ExpireAtEpochSeconds));
        // The sub.belnevik.online host marks this as a BelneVik subscription, while other.example
        // does not.
        Assert.True(sub.IsBelneVikSubscription);
    }

    [Fact]
    public void PlainList_InlineMetaAndSkippedLines()
    {
        var skipped = new List<string>();
        var text = "# profile-title: Inline\n# profile-update-interval: 12\n" + Vless + "\nnot a link\nvless://broken\n";
        var sub = SubscriptionParser.Parse("https://other.example/sub", Encoding.UTF8.GetBytes(text), null, skipped.Add);

        Assert.Single(sub.Profiles);
        Assert.Equal(("Inline", 12), (sub.Title, sub.UpdateIntervalHours));
        Assert.Equal(2, skipped.Count);
        Assert.False(sub.IsBelneVikSubscription);
    }

    [Fact]
    public void XrayJson_KeepsEachProfilesTemplate()
    {
        var json = """
        [{"remarks":"J1","outbounds":[{"tag":"proxy","protocol":"vless","settings":{"vnext":[{"address":"j.example","port":443,"users":[{"id":"11111111-2222-3333-4444-555555555555","encryption":"none"}]}]},"streamSettings":{"network":"tcp","security":"tls","tlsSettings":{"serverName":"j.example"}}},{"tag":"direct","protocol":"freedom"}]},
         {"remarks":"J2","outbounds":[{"protocol":"freedom"}]}]
        """;
        // J2 has only a freedom outbound, so it yields no profile.
        var sub = SubscriptionParser.Parse("https://j.example/sub", Encoding.UTF8.GetBytes(json),
            new Dictionary<string, string> { ["profile-title"] = "JSON" });

        var profile = Assert.Single(sub.Profiles);
        Assert.Equal("JSON", sub.Title);
        Assert.Contains("\"remarks\":\"J1\"", sub.TemplateFor(profile));
        // A profile from outside this subscription has no template.
        Assert.Null(sub.TemplateFor(ShareUrlParser.Parse(Trojan)));
    }

    [Fact]
    public async Task Import_FetchesWithDeviceHeaders_StoresAndLoadsAgain()
    {
        using var dir = new TempDir();
        // This is set on the server's thread and read only after the awaited import.
        string? hwidSeen = null;
        using var server = new TestHttpServer(ctx =>
        {
            hwidSeen = ctx.Request.Headers["x-hwid"];
            switch (ctx.Request.Url!.AbsolutePath)
            {
                case "/ok":
                    ctx.Response.AddHeader("profile-title", "Served");
                    TestHttpServer.Write(ctx, Vless + "\n" + Trojan);
                    break;
                // A 200 response with no links must still fail the import.
                case "/empty": TestHttpServer.Write(ctx, "nothing here"); break;
                // Every other path, including "/gone", gets a 500.
                default: TestHttpServer.Write(ctx, "no", 500); break;
            }
        });
        var fingerprint = DeviceFingerprint.Resolve("1.0.0");

        // The first repository is disposed before a second one reads the same directory, so the
        // assertions after it see only persisted data.
        using (var repo = new SubscriptionRepository(fingerprint, store: new SubscriptionStore(dir.Path), fetcher: new SubscriptionFetcher()))
        {
            var ok = Assert.IsType<SubscriptionRepository.ImportOutcome.Imported>(await repo.ImportFromSubscriptionUrlAsync(server.Url("/ok")));
            Assert.Equal(("Served", 2), (ok.Subscription.Title, ok.Subscription.Profiles.Count));
            Assert.Equal(fingerprint.Hwid, hwidSeen);

            var empty = Assert.IsType<SubscriptionRepository.ImportOutcome.Failed>(await repo.ImportFromSubscriptionUrlAsync(server.Url("/empty")));
            Assert.Contains("ни одного сервера", empty.Message);
            var http = Assert.IsType<SubscriptionRepository.ImportOutcome.Failed>(await repo.ImportFromSubscriptionUrlAsync(server.Url("/gone")));
            Assert.Contains("HTTP 500", http.Message);
        }

        using var reopened = new SubscriptionRepository(fingerprint, store: new SubscriptionStore(dir.Path), fetcher: new SubscriptionFetcher());
        // Only the "/ok" import is stored, and failed imports leave no entry.
        var stored = Assert.Single(reopened.LoadStored());
        Assert.Equal(("Served", 2), (stored.Title, stored.Profiles.Count));
    }

    [Fact]
    public async Task Reload_KeepsEachSubscriptionsFetchTime()
    {
        using var dir = new TempDir();
        using var server = new TestHttpServer(ctx => TestHttpServer.Write(ctx, Vless));
        var fingerprint = DeviceFingerprint.Resolve("1.0.0");
        SubscriptionRepository.ImportOutcome.Imported refreshed;
        using (var repo = new SubscriptionRepository(fingerprint, store: new SubscriptionStore(dir.Path), fetcher: new SubscriptionFetcher()))
        {
            await repo.ImportFromSubscriptionUrlAsync(server.Url("/a"));
            await repo.ImportFromSubscriptionUrlAsync(server.Url("/b"));
            // Re-importing "/a" refreshes its entry rather than adding one. The count of 2 at the
            // end confirms it.
            refreshed = Assert.IsType<SubscriptionRepository.ImportOutcome.Imported>(await repo.ImportFromSubscriptionUrlAsync(server.Url("/a")));
        }

        using var reopened = new SubscriptionRepository(fingerprint, store: new SubscriptionStore(dir.Path), fetcher: new SubscriptionFetcher());
        // The newest entry must be the refreshed "/a", so "/b" keeps its own earlier fetch time
        // after a reload.
        var newest = reopened.LoadStored().MaxBy(s => s.FetchedAt)!;
        Assert.Equal((server.Url("/a"), refreshed.Subscription.FetchedAt), (newest.SourceUrl, newest.FetchedAt));

        // A store file locked by another handle fails the import and keeps every entry.
        using (new FileStream(Path.Combine(dir.Path, "subscriptions-v1.bin"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.IsType<SubscriptionRepository.ImportOutcome.Failed>(reopened.ImportFromShareUrl(Trojan));
        // The two entries are "/a" and "/b". The trojan import was not added.
        Assert.Equal(2, reopened.LoadStored().Count);
    }
}
