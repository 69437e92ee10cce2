using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using BelneVik.Core.Ping;
using BelneVik.Core.SingBox;
using BelneVik.Core.Xray;

namespace BelneVik.Tests.Core;

public class EngineConfigTests
{
    [Fact]
    public void SingBoxAndXrayBridgeConfigs()
    {
        var plain = ShareUrlParser.Parse("trojan://pw@t.example:443?security=tls&sni=t.example#T");
        var reality = ShareUrlParser.Parse("vless://11111111-2222-3333-4444-555555555555@r.example:443?type=tcp&security=reality&pbk=KEY&sid=01&sni=www.example.com&fp=chrome");
        // Reality security needs the xray bridge, while plain TLS trojan runs in sing-box alone.
        Assert.False(SingBoxConfigBuilder.RequiresXrayBridge(plain));
        Assert.True(SingBoxConfigBuilder.RequiresXrayBridge(reality));

        var direct = JsonNode.Parse(SingBoxConfigBuilder.ForProfile(plain))!;
        var vpn = direct["outbounds"]!.AsArray().First(o => (string?)o!["tag"] == SingBoxConfigBuilder.OutboundVpn)!;
        Assert.Equal(("trojan", "t.example", 443), ((string?)vpn["type"], (string?)vpn["server"], (int)vpn["server_port"]!));
        Assert.Equal(SingBoxConfigBuilder.TunInterfaceName, (string?)direct["inbounds"]![0]!["interface_name"]);
        var dns = JsonNode.Parse(SingBoxConfigBuilder.ForProfile(plain, dnsEndpoint: "udp://1.1.1.1"))!["dns"]!["servers"]![0]!;
        Assert.Equal(("udp", "1.1.1.1"), ((string?)dns["type"], (string?)dns["server"]));

        // One SOCKS inbound ties the two engines together. Xray listens on 10808 and sing-box's
        // vpn outbound points there.
        var inbound = new SocksInbound(10808, "user", "pass");
        var bridged = JsonNode.Parse(SingBoxConfigBuilder.ForProfile(reality, inbound))!;
        var socks = bridged["outbounds"]!.AsArray().First(o => (string?)o!["tag"] == SingBoxConfigBuilder.OutboundVpn)!;
        Assert.Equal(("socks", "127.0.0.1", 10808), ((string?)socks["type"], (string?)socks["server"], (int)socks["server_port"]!));

        var xray = JsonNode.Parse(XrayConfigBuilder.ForProfile(reality, inbound))!;
        Assert.Equal(10808, (int)xray["inbounds"]![0]!["port"]!);
        var proxy = xray["outbounds"]![0]!;
        Assert.Equal(("vless", "reality", "KEY"), ((string?)proxy["protocol"], (string?)proxy["streamSettings"]!["security"],
            (string?)proxy["streamSettings"]!["realitySettings"]!["publicKey"]));

        // Whitelist routing resolves a named host before its geoip rules, else the catch-all takes it direct.
        var whitelist = JsonNode.Parse(XrayConfigBuilder.ForProfile(reality, inbound, routingMode: BelneVik.Core.Vpn.RoutingMode.WhitelistVpn, geoIpAvailable: true))!;
        Assert.Equal("IPOnDemand", (string?)whitelist["routing"]!["domainStrategy"]);
        // The subscription template follows the same strategy through the fallback mode. The probe
        // claims every geo list exists.
        var template = SubscriptionXrayConfigBuilder.Build(reality, "{}", null, inbound, (_, _) => true, fallbackRoutingMode: BelneVik.Core.Vpn.RoutingMode.WhitelistVpn);
        Assert.Equal("IPOnDemand", (string?)JsonNode.Parse(template.Json)!["routing"]!["domainStrategy"]);
    }

    [Fact]
    public async Task Ping_OpenAndClosedPort()
    {
        // Port 0 lets the OS choose, and "closed" is a second free port with nothing listening on
        // it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var open = ((IPEndPoint)listener.LocalEndpoint).Port;
        var closed = TestHttpServer.FreePort();
        var up = ShareUrlParser.Parse($"trojan://pw@127.0.0.1:{open}#up");
        var down = ShareUrlParser.Parse($"trojan://pw@127.0.0.1:{closed}#down");

        var repo = new PingRepository();
        var done = new TaskCompletionSource();
        // TrySetResult makes a repeated event harmless.
        repo.BatchCompleted += () => done.TrySetResult();
        repo.ProbeAll([up, down]);
        // The cap turns a hung probe into a test failure instead of a hang.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // The listener stays open until the batch ends, or "up" would fail too.
        listener.Stop();

        Assert.IsType<PingResult.Ok>(repo.Get(up.StableKey));
        Assert.IsType<PingResult.Failed>(repo.Get(down.StableKey));
    }
}
