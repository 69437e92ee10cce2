using BelneVik.Core.Xray;

namespace BelneVik.Tests.Core;

public class ShareUrlTests
{
    [Theory]
    [InlineData("vless://11111111-2222-3333-4444-555555555555@example.com:443?type=tcp&security=reality&pbk=PUBKEY123&sid=ab12&sni=www.microsoft.com&fp=chrome&flow=xtls-rprx-vision#Reality%20NL")]
    [InlineData("vmess://11111111-2222-3333-4444-555555555555@vm.example.com:8443?type=ws&security=tls&path=%2Fws&host=cdn.example.com&sni=cdn.example.com#VM")]
    [InlineData("trojan://secret%40pass@tj.example.com:443?type=grpc&serviceName=svc&security=tls&sni=tj.example.com#TJ")]
    [InlineData("ss://Y2hhY2hhMjAtaWV0Zi1wb2x5MTMwNTpwYXNzd29yZA@ss.example.com:8388#SS")]
    [InlineData("hysteria2://auth%2Fkey@hy.example.com:443/?sni=hy.example.com&insecure=1&obfs=salamander&obfs-password=ob&up=100%20mbps&ports=1000-2000&hop-interval=30#HY")]
    public void EachKind_ParsesWritesBackAndParsesToTheSameProfile(string link)
    {
        // Two parses are compared rather than the input text, so parameter order or encoding in
        // the written link does not matter.
        var first = ShareUrlParser.Parse(link);
        var again = ShareUrlParser.Parse(ProxyProfileShareUrl.ToShareUrl(first));

        Assert.Equal(first.StableKey, again.StableKey);
        Assert.Equal(first.Tag, again.Tag);
        Assert.Equal(first.TransportRaw, again.TransportRaw);
        // Normal drops OriginalUri, which holds each parse's own source link and so always
        // differs.
        Assert.Equal(Normal(first), Normal(again));
    }

    [Fact]
    public void Hysteria2_ReadsEveryDocumentedParameter()
    {
        // The "hy2" scheme is accepted alongside "hysteria2".
        var p = Assert.IsType<Hysteria2Profile>(ShareUrlParser.Parse(
            "hy2://pw@1.2.3.4:443?sni=s.example&alpn=h3,h2&fp=chrome&insecure=1&obfs=salamander&obfs-password=x&up=10&down=20&ports=1000-2000&hop-interval=15#name"));
        Assert.Equal(("pw", "1.2.3.4", 443, "s.example", "chrome", true), (p.Auth, p.Address, p.Port, p.Sni, p.Fingerprint, p.AllowInsecure));
        Assert.Equal(new[] { "h3", "h2" }, p.Alpn);
        // The hop interval becomes the number 15, while up and down stay as text.
        Assert.Equal(("x", "10", "20", "1000-2000", 15, "name"), (p.ObfsPassword, p.Up, p.Down, p.HopPorts, p.HopIntervalSeconds, p.Tag));
        // A link with no port is rejected, and so is one with empty auth.
        Assert.Throws<ShareUrlParseException>(() => ShareUrlParser.Parse("hysteria2://pw@host.example"));
        Assert.Throws<ShareUrlParseException>(() => ShareUrlParser.Parse("hysteria2://@host.example:443"));
    }

    [Fact]
    public void WsHeadersAndCertPins_SurviveTheLink()
    {
        // A 64-character pin is given in upper case beside an invalid "bad" entry, and only the
        // valid pin is kept, lowercased.
        var pin = new string('a', 64);
        var p = Assert.IsType<VlessProfile>(ShareUrlParser.Parse(
            "vless://u@h.example:443?type=ws&security=tls&headers=%7B%22Host%22%3A%22cdn.example%22%2C%22X-A%22%3A%22b%22%7D&pcs=" + pin.ToUpperInvariant() + ",bad"));
        // The Host entry in the headers JSON moves to Ws.Host, while other headers stay in
        // Headers.
        Assert.Equal("cdn.example", p.StreamSettings.Ws!.Host);
        Assert.Equal("b", p.StreamSettings.Ws.Headers!["X-A"]);
        Assert.Equal(new[] { pin }, p.StreamSettings.Tls!.PinnedCertSha256);

        var again = Assert.IsType<VlessProfile>(ShareUrlParser.Parse(ProxyProfileShareUrl.ToShareUrl(p)));
        Assert.Equal("b", again.StreamSettings.Ws!.Headers!["X-A"]);
        Assert.Equal(new[] { pin }, again.StreamSettings.Tls!.PinnedCertSha256);
    }

    /// <summary>The profile with its source link left out, for comparing two parses.</summary>
    private static string Normal(IProxyProfile p) => System.Text.Json.JsonSerializer.Serialize((object)p)
        .Replace(System.Text.Json.JsonSerializer.Serialize(p.OriginalUri), "null");
}
