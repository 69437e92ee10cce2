using System.Diagnostics;
using System.Net.Sockets;
using BelneVik.Core.Vpn;
using BelneVik.Core.Xray;
using Microsoft.Extensions.Logging;

namespace BelneVik.Service.Xray;

/// <summary>
/// Manages one xray child serving a local SOCKS5 inbound: the bridge config for a profile, or a
/// subscription's template config. Returns from start only once the SOCKS port accepts.
/// </summary>
internal sealed class XrayRunner : IAsyncDisposable
{
    private readonly ILogger<XrayRunner> _log;
    private readonly ChildProcessRunner _proc;
    private string? _configPath;

    static XrayRunner()
    {
        // xray looks for geosite.dat / geoip.dat here; children inherit the variable.
        Environment.SetEnvironmentVariable("XRAY_LOCATION_ASSET", GeoAssets.DefaultDir);
    }

    public XrayRunner(ILogger<XrayRunner> log)
    {
        _log = log;
        _proc = new ChildProcessRunner("xray", log);
    }

    public bool HasExited => _proc.HasExited;

    public Task<int> ExitedTask => _proc.ExitedTask;

    /// <summary>Runs xray on <see cref="XrayConfigBuilder"/>'s bridge config for the profile.</summary>
    public Task StartAsync(IProxyProfile profile, SocksInbound inbound, TimeSpan readyTimeout, CancellationToken ct = default) =>
        StartWithConfigAsync(XrayConfigBuilder.ForProfile(profile, inbound), inbound, readyTimeout, ct);

    /// <summary>Runs xray on a ready config whose SOCKS inbound is <paramref name="inbound"/>.</summary>
    public async Task StartWithConfigAsync(string json, SocksInbound inbound, TimeSpan readyTimeout, CancellationToken ct)
    {
        _configPath = RuntimeConfigFile.Write("xray-config", json);
        await _proc.StartAsync(XrayBinariesLocator.ResolveXrayPath(), $"run -c \"{_configPath}\"").ConfigureAwait(false);

        var deadline = DateTime.UtcNow + readyTimeout;
        while (true)
        {
            if (HasExited)
                throw new InvalidOperationException(
                    $"xray exited with code {await ExitedTask.ConfigureAwait(false)} during startup (inspect {_configPath}).");
            try
            {
                using var probe = new TcpClient();
                await probe.ConnectAsync("127.0.0.1", inbound.Port, ct).ConfigureAwait(false);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
            catch (SocketException)
            {
                throw new TimeoutException($"xray SOCKS5 on 127.0.0.1:{inbound.Port} did not accept within {readyTimeout.TotalSeconds:0} s.");
            }
        }
    }

    /// <summary>Null when <c>xray run -test</c> accepts the config; otherwise its error text.</summary>
    public static async Task<string?> TestConfigAsync(string json, CancellationToken ct)
    {
        var path = RuntimeConfigFile.Write("xray-test", json);
        try
        {
            var psi = new ProcessStartInfo(XrayBinariesLocator.ResolveXrayPath(), $"run -test -c \"{path}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var p = Process.Start(psi)!;
            var stdout = p.StandardOutput.ReadToEndAsync(ct);
            var stderr = p.StandardError.ReadToEndAsync(ct);
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
            if (p.ExitCode == 0) return null;
            var text = (await stderr.ConfigureAwait(false) + "\n" + await stdout.ConfigureAwait(false)).Trim();
            var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return lines.Length > 0 ? lines[^1] : $"exit code {p.ExitCode}";
        }
        finally
        {
            RuntimeConfigFile.DeleteSafe(path);
        }
    }

    public Task StopAsync(TimeSpan grace, CancellationToken ct = default) => _proc.StopAsync(grace, ct);

    public async ValueTask DisposeAsync()
    {
        await _proc.DisposeAsync().ConfigureAwait(false);
        RuntimeConfigFile.DeleteSafe(_configPath);
    }
}
