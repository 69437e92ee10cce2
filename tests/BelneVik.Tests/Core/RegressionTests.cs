using System.Text;
using System.Text.Json.Nodes;
using BelneVik.Core.SingBox;
using BelneVik.Core.Subscription;
using BelneVik.Core.Xray;

namespace BelneVik.Tests.Core;

/// <summary>Writers and parsers on real-shaped input that once gave wrong results.</summary>
public class RegressionTests
{
    [Fact]
    public void Shadowsocks_PasswordWhoseBase64HoldsASlash_RoundTrips()
    {
        // The password is chosen so that its base64 holds a '/'.
        var profile = new ShadowsocksProfile("chacha20-ietf-poly1305", "pa>?ss", "ss.example", 8388);
        var link = ProxyProfileShareUrl.ToShareUrl(profile);

        // A '/' after the scheme would be read as the start of a path and cut the credentials
        // short.
        Assert.DoesNotContain("/", link["ss://".Length..]);
        var again = Assert.IsType<ShadowsocksProfile>(ShareUrlParser.Parse(link));
        Assert.Equal(("pa>?ss", "ss.example", 8388), (again.Password, again.Address, again.Port));
    }

    [Fact]
    public void JsonSubscription_ReadsMixedCaseHeaders()
    {
        var json = """[{"remarks":"J","outbounds":[{"protocol":"trojan","settings":{"servers":[{"address":"j.example","port":443,"password":"pw"}]}}]}]""";
        // These header names are capitalised, unlike the lowercase ones in the other subscription
        // tests, so lookup must ignore case.
        var sub = SubscriptionParser.Parse("https://j.example/sub", Encoding.UTF8.GetBytes(json), new Dictionary<string, string>
        {
            ["Profile-Title"] = "Mixed",
            ["Subscription-Userinfo"] = "upload=1; download=2; total=10; expire=1900000000",
        });

        // Used bytes are upload plus download: 1 + 2 = 3.
        Assert.Equal(("Mixed", 3L, 10L, 1900000000L), (sub.Title, sub.UsedBytes, sub.TotalBytes, sub.ExpireAtEpochSeconds));
    }

    [Theory]
    [InlineData("vless://11111111-2222-3333-4444-555555555555@[2001:db8::1]:443?type=tcp&security=tls&sni=v6.example#v6")]
    [InlineData("trojan://pw@[2001:db8::1]:443#v6")]
    [InlineData("ss://Y2hhY2hhMjAtaWV0Zi1wb2x5MTMwNTpwYXNzd29yZA@[2001:db8::1]:8388#v6")]
    [InlineData("ss://YWVzLTI1Ni1nY206cHdAWzIwMDE6ZGI4OjoxXTo4Mzg4#v6")]
    [InlineData("hysteria2://pw@[2001:db8::1]:443/#v6")]
    public void Ipv6Server_IsBareInTheProfileAndConfigs_BracketedInTheLink(string link)
    {
        var profile = ShareUrlParser.Parse(link);
        // The profile keeps the address bare. Only the written link brackets it, so the port colon
        // stays unambiguous.
        Assert.Equal("2001:db8::1", profile.Address);

        var again = ShareUrlParser.Parse(ProxyProfileShareUrl.ToShareUrl(profile));
        Assert.Equal(("2001:db8::1", profile.Port), (again.Address, again.Port));

        var singBox = JsonNode.Parse(SingBoxConfigBuilder.ForProfile(profile))!;
        var vpn = singBox["outbounds"]!.AsArray().First(o => (string?)o!["tag"] == SingBoxConfigBuilder.OutboundVpn)!;
        Assert.Equal("2001:db8::1", (string?)vpn["server"]);
        // Xray gets the bare address as a JSON string.
        Assert.Contains("\"2001:db8::1\"", XrayConfigBuilder.ForProfile(profile, new SocksInbound(1080, "u", "p")));
    }
}
