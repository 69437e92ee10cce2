using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using BelneVik.Ipc;
using BelneVik.Ipc.Protocol;

namespace BelneVik.Tests.Service;

/// <summary>Service tests share the one pipe name and TUN name, so they never run side by side.</summary>
[CollectionDefinition("service", DisableParallelization = true)]
public class ServiceCollection;

/// <summary>
/// The built service started as the README starts it (stubs/ first on PATH), and a pipe client
/// that talks to it as the app does: one request a line, replies matched by id.
/// </summary>
internal sealed class ServiceProcess : IAsyncDisposable
{
    public static readonly string Root = FindRoot();
    public static readonly string RouteTable = Path.Combine(Path.GetTempPath(), "route-table.json");

    private readonly Process _process;
    private readonly NamedPipeClientStream _pipe = new(".", IpcConstants.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
    private readonly ConcurrentDictionary<long, TaskCompletionSource<RpcMessage>> _pending = new();
    private readonly SemaphoreSlim _write = new(1, 1);
    private long _nextId;

    /// <summary>Every state_changed the service pushed, oldest first.</summary>
    public BlockingCollection<string> States { get; } = new();

    private ServiceProcess(Process process) => _process = process;

    public static async Task<ServiceProcess> StartAsync()
    {
        var dll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "BelneVik.Tests"), "BelneVik.Service"), "BelneVik.Service.dll");
        var psi = new ProcessStartInfo("dotnet", $"\"{dll}\"") { UseShellExecute = false, RedirectStandardOutput = true };
        psi.Environment["PATH"] = Path.Combine(Root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        var svc = new ServiceProcess(Process.Start(psi)!);
        await svc._pipe.ConnectAsync(TimeSpan.FromSeconds(30), CancellationToken.None);
        _ = svc.ReadLoopAsync();
        return svc;
    }

    public bool HasExited => _process.HasExited;

    public Task WaitForExitAsync(TimeSpan timeout) => _process.WaitForExitAsync().WaitAsync(timeout);

    public async Task<RpcMessage> CallAsync(string method, object? @params = null)
    {
        var id = Interlocked.Increment(ref _nextId);
        var reply = _pending[id] = new TaskCompletionSource<RpcMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        await _write.WaitAsync();
        try { await RpcCodec.WriteAsync(_pipe, RpcCodec.Request(id, method, @params)); }
        finally { _write.Release(); }
        return await reply.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    /// <summary>The result's state, failing on an error reply.</summary>
    public async Task<string> StateAfterAsync(string method, object? @params = null)
    {
        var reply = await CallAsync(method, @params);
        Assert.Null(reply.Error?.Message);
        return reply.Result!.Value.GetProperty("state").GetString()!;
    }

    /// <summary>Waits for a pushed state, skipping the others.</summary>
    public string WaitForState(string state, int seconds = 30)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        foreach (var s in States.GetConsumingEnumerable(cts.Token))
            if (s.StartsWith(state)) return s;
        throw new TimeoutException(state);
    }

    public static string[] Engines() =>
        Process.GetProcesses().Select(p => p.ProcessName).Where(n => n is "sing-box.exe" or "xray.exe").ToArray();

    public static string ServiceLog() => File.ReadAllText(BelneVik.Core.Diag.FileLog.PathFor("service"));

    private async Task ReadLoopAsync()
    {
        while (await RpcCodec.ReadAsync(_pipe) is { } msg)
        {
            if (msg.IsNotification)
            {
                var p = msg.Params!.Value;
                var error = p.TryGetProperty("last_error", out var e) ? " " + e.GetString() : "";
                States.Add(p.GetProperty("state").GetString() + error);
            }
            else if (msg.Id is { } id && _pending.TryRemove(id, out var tcs)) tcs.TrySetResult(msg);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited)
        {
            try { await CallAsync(IpcConstants.Methods.ShutdownService); await WaitForExitAsync(TimeSpan.FromSeconds(30)); }
            catch { _process.Kill(true); }
        }
        await _pipe.DisposeAsync();
        _process.Dispose();
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "BelneVik.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
