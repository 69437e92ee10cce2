using System.Net;
using System.Net.Sockets;
using BelneVik.Core.Device;
using BelneVik.Ipc;

namespace BelneVik.Tests.Service;

/// <summary>
/// Sharing the "service" collection keeps these tests from running in parallel with the kill switch
/// tests, which drive the same service and filter file.
/// </summary>
[Collection("service")]
public class PipeMethodTests : IAsyncLifetime
{
    /// <summary>
    /// "{0}" becomes the listener's port through Link.
    /// </summary>
    private const string Native = "trojan://pw@127.0.0.1:{0}?security=tls&sni=local#native";
    private const string Bridged = "vless://11111111-2222-3333-4444-555555555555@127.0.0.1:{0}?type=tcp&security=reality&pbk=KEY&sid=01&sni=www.example.com#bridged";

    /// <summary>
    /// Port 0 picks a free port, which gives the links a port that accepts TCP.
    /// </summary>
    private readonly TcpListener _server = new(IPAddress.Loopback, 0);
    private ServiceProcess _svc = null!;

    private string Link(string format) => string.Format(format, ((IPEndPoint)_server.LocalEndpoint).Port);

    public async Task InitializeAsync()
    {
        _server.Start();
        _svc = await ServiceProcess.StartAsync();
        // Each test starts from the Disconnected state.
        Assert.StartsWith("Disconnected", _svc.WaitForState("Disconnected"));
    }

    public async Task DisposeAsync()
    {
        await _svc.DisposeAsync();
        _server.Stop();
    }

    [Fact]
    public async Task Ping_EchoesTheNonceWithProtocolVersion1()
    {
        var reply = await _svc.CallAsync(IpcConstants.Methods.Ping, new { nonce = "n-42" });
        Assert.Equal("n-42", reply.Result!.Value.GetProperty("nonce").GetString());
        Assert.Equal(1, reply.Result.Value.GetProperty("protocol_version").GetInt32());
    }

    [Fact]
    public async Task GetHwid_IsTheAppsHwidWithEngineVersions()
    {
        var r = (await _svc.CallAsync(IpcConstants.Methods.GetHwid)).Result!.Value;
        Assert.Equal(DeviceFingerprint.Resolve("1.0.0").Hwid, r.GetProperty("hwid").GetString());
        Assert.Equal("1.11.0", r.GetProperty("singbox_version").GetString());
        Assert.Equal("25.1.30", r.GetProperty("xray_version").GetString());
    }

    [Fact]
    public async Task Connect_NativeAndBridged_ReachConnected_ThenDisconnectRevertsAll()
    {
        Assert.Equal("Disconnected", await _svc.StateAfterAsync(IpcConstants.Methods.GetVpnState));

        Assert.Equal("Connected", await _svc.StateAfterAsync(IpcConstants.Methods.Connect, new { uri = Link(Native), lan_bypass = true }));
        // Connecting was reported on the way to Connected.
        Assert.StartsWith("Connecting", _svc.WaitForState("Connecting"));
        Assert.Contains("\"0.0.0.0\"", File.ReadAllText(ServiceProcess.RouteTable));
        Assert.Contains("\"192.168.0.0\"", File.ReadAllText(ServiceProcess.RouteTable));
        // A native link runs sing-box only. The bridged link below adds xray.
        Assert.Equal(["sing-box.exe"], ServiceProcess.Engines());

        Assert.Equal("Connected", await _svc.StateAfterAsync(IpcConstants.Methods.Connect, new { uri = Link(Bridged) }));
        // Order() is used because process enumeration order is not fixed.
        Assert.Equal(["sing-box.exe", "xray.exe"], ServiceProcess.Engines().Order());

        Assert.Equal("Disconnected", await _svc.StateAfterAsync(IpcConstants.Methods.Disconnect));
        // A disconnect leaves an empty route list and no engines.
        Assert.Equal("[]", File.ReadAllText(ServiceProcess.RouteTable));
        Assert.Empty(ServiceProcess.Engines());

        var blank = await _svc.CallAsync(IpcConstants.Methods.Connect, new { uri = " " });
        // -32602 is JSON-RPC "invalid params". A blank uri is rejected outright.
        Assert.Equal(-32602, blank.Error!.Code);
    }

    [Fact]
    public async Task SwitchServer_ReplacesTheTunnel()
    {
        await _svc.StateAfterAsync(IpcConstants.Methods.Connect, new { uri = Link(Native) });
        // The log length is taken first so only lines written during the switch are checked.
        var logBefore = ServiceProcess.ServiceLog().Length;
        var reply = await _svc.CallAsync(IpcConstants.Methods.SwitchServer, new { uri = Link(Bridged) });

        Assert.Equal("Connected", reply.Result!.Value.GetProperty("state").GetString());
        Assert.Equal(Link(Bridged), reply.Result.Value.GetProperty("current_uri").GetString());
        Assert.Equal(["sing-box.exe", "xray.exe"], ServiceProcess.Engines().Order());
        // The old engine is stopped on purpose and must not be logged as an unexpected exit.
        Assert.DoesNotContain("Unexpected exit", ServiceProcess.ServiceLog()[logBefore..]);
    }

    [Fact]
    public async Task BadLink_EndsInErrorWithItsReason_OnConnectAndOnSwitch()
    {
        var reply = await _svc.CallAsync(IpcConstants.Methods.Connect, new { uri = "vless://nope" });
        Assert.NotNull(reply.Error);
        // The Error state carries the exception type behind it.
        Assert.Contains("ShareUrlParseException", _svc.WaitForState("Error"));
        Assert.Equal("Error", await _svc.StateAfterAsync(IpcConstants.Methods.GetVpnState));

        await _svc.StateAfterAsync(IpcConstants.Methods.Connect, new { uri = Link(Native) });
        Assert.NotNull((await _svc.CallAsync(IpcConstants.Methods.SwitchServer, new { uri = "vless://nope" })).Error);
        Assert.Equal("Error", await _svc.StateAfterAsync(IpcConstants.Methods.GetVpnState));
        // A bad link on switch tears down the running tunnel too, so no engine is left.
        Assert.Empty(ServiceProcess.Engines());
    }

    [Fact]
    public async Task DeadEngine_IsRestarted_AndConnectWhileReconnectingConnects()
    {
        await _svc.StateAfterAsync(IpcConstants.Methods.Connect, new { uri = Link(Native) });
        _svc.WaitForState("Connected");
        KillSingBox();
        // The first crash starts reconnect attempt 1 of 5.
        Assert.Contains("reconnecting (1/5)", _svc.WaitForState("Connecting"));
        _svc.WaitForState("Connected");
        Assert.Equal(["sing-box.exe"], ServiceProcess.Engines());

        KillSingBox();
        _svc.WaitForState("Connecting");
        // Connect during a reconnect must end with one sing-box, not a second one.
        Assert.Equal("Connected", await _svc.StateAfterAsync(IpcConstants.Methods.Connect, new { uri = Link(Native) }));
        Assert.Equal(["sing-box.exe"], ServiceProcess.Engines());
        Assert.Equal("Disconnected", await _svc.StateAfterAsync(IpcConstants.Methods.Disconnect));
    }

    [Fact]
    public async Task Lockdown_KeptAcrossARestart_AndShutdownEndsTheProcess()
    {
        await _svc.StateAfterAsync(IpcConstants.Methods.SetLockdown, new { enabled = true });
        await _svc.CallAsync(IpcConstants.Methods.ShutdownService);
        // ShutdownService ends the process itself, and the wait is capped at 30 s.
        await _svc.WaitForExitAsync(TimeSpan.FromSeconds(30));
        Assert.True(_svc.HasExited);

        await _svc.DisposeAsync();
        _svc = await ServiceProcess.StartAsync();
        await _svc.CallAsync(IpcConstants.Methods.Ping);
        // Only log text after the latest "PipeServerHost starting" belongs to the restarted
        // process.
        Assert.Contains("Lockdown persisted ON", ServiceProcess.ServiceLog().Split("PipeServerHost starting").Last());
        // Lockdown is cleared so later tests start unsealed.
        await _svc.StateAfterAsync(IpcConstants.Methods.SetLockdown, new { enabled = false });
    }

    private static void KillSingBox()
    {
        // Killing by process name simulates an engine crash the service did not ask for.
        foreach (var p in System.Diagnostics.Process.GetProcesses().Where(p => p.ProcessName == "sing-box.exe")) p.Kill();
    }
}
