using BelneVik.Ipc;

namespace BelneVik.Tests.Service;

/// <summary>Kill switch and lockdown as the app drives them, on the filtering platform stand-in.</summary>
[Collection("service")]
public class KillSwitchTests : IAsyncLifetime
{
    private const string Link = "trojan://pw@127.0.0.1:9?security=tls&sni=local#ks";
    private static readonly string Filters = Path.Combine(Path.GetTempPath(), "wfp-filters.txt");

    private ServiceProcess _svc = null!;

    public async Task InitializeAsync() => _svc = await ServiceProcess.StartAsync();

    public async Task DisposeAsync()
    {
        // Lockdown is cleared on dispose so a failed test cannot leave the next one in the
        // collection sealed.
        await _svc.StateAfterAsync(IpcConstants.Methods.SetLockdown, new { enabled = false });
        await _svc.DisposeAsync();
    }

    private static string[] Engaged() => File.Exists(Filters) ? File.ReadAllLines(Filters) : [];

    [Fact]
    public async Task ConnectWithKillSwitch_EngagesFullFilters_DisconnectReleasesThem()
    {
        Assert.Equal("Connected", await _svc.StateAfterAsync(IpcConstants.Methods.Connect, new { uri = Link, kill_switch = true }));
        Assert.Contains(Engaged(), l => l.EndsWith("permit-tun-interface (v4)"));
        Assert.Contains(Engaged(), l => l.EndsWith("block-all (v6)"));
        Assert.Contains("Kill switch engaged (shape=full", ServiceProcess.ServiceLog());
        Assert.Contains("2 proxy permits", ServiceProcess.ServiceLog());

        Assert.Equal("Disconnected", await _svc.StateAfterAsync(IpcConstants.Methods.Disconnect));
        Assert.Empty(Engaged());
    }

    [Fact]
    public async Task Lockdown_SealsWhileIdle_StaysSealedAfterADisconnect_AndReleases()
    {
        await _svc.StateAfterAsync(IpcConstants.Methods.SetLockdown, new { enabled = true });
        Assert.Contains(Engaged(), l => l.EndsWith("block-all (v4)"));
        // While idle there is no tunnel, so only block filters appear.
        Assert.DoesNotContain(Engaged(), l => l.Contains("permit-tun-interface"));

        // Lockdown forces the full kill switch even with the option off.
        await _svc.StateAfterAsync(IpcConstants.Methods.Connect, new { uri = Link });
        Assert.Contains(Engaged(), l => l.Contains("permit-tun-interface"));
        await _svc.StateAfterAsync(IpcConstants.Methods.Disconnect);
        // After a disconnect, lockdown keeps block-all but drops the tunnel permit.
        Assert.Contains(Engaged(), l => l.EndsWith("block-all (v4)"));
        Assert.DoesNotContain(Engaged(), l => l.Contains("permit-tun-interface"));

        await _svc.StateAfterAsync(IpcConstants.Methods.SetLockdown, new { enabled = false });
        // Releasing lockdown while disconnected clears every filter.
        Assert.Empty(Engaged());
    }
}
