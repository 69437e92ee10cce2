/*
 * Keeps the latest latency state for each profile key and refreshes it in batches. ProbeAll
 * cancels the previous batch under a shared lock, removes keys no longer in the list, marks every
 * given profile as Probing and raises Updated for each. It then starts one background task that
 * probes all profiles at once. Each probe takes the host's first IPv4 address and either times a
 * reply to a crafted UDP packet for Hysteria2 profiles or takes the best of several TCP connects
 * for the rest. Results are stored and announced only while their batch token is not cancelled,
 * and BatchCompleted fires when an uncancelled batch finishes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using BelneVik.Core.Xray;

namespace BelneVik.Core.Ping;

/// <summary>
/// Измерения задержки до выбранных хостов — только то, что доступно без прав администратора:
///   • Hysteria2 — сырой UDP: QUIC‑пакет с зарезервированной версией; время до ответа сервера,
///     если ответа нет за таймаут — узел считается доступным (<see cref="PingResult.QuicReachable"/>)
///   • остальные профили — время TCP‑connect по первому IPv4, лучший из трёх замеров
/// </summary>
public sealed class PingRepository
{
    /// <summary>
    /// Ordinal comparison matches the key set built in ProbeAll, so removal and lookups agree on
    /// which keys are the same.
    /// </summary>
    private readonly ConcurrentDictionary<string, PingResult> _results =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Guards _batchCts and also keeps RunOneAsync's result writes from interleaving with a new
    /// batch cancelling the old one.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Source of the batch currently allowed to publish results; each ProbeAll call replaces it
    /// with a new one.
    /// </summary>
    private CancellationTokenSource? _batchCts;

    /// <summary>
    /// Raised on the caller's thread for Probing marks and on background threads for finished
    /// probes.
    /// </summary>
    public event Action<string, PingResult>? Updated;
    public event Action? BatchCompleted;

    /// <summary>
    /// Returns null when the key has never been probed or was removed by a later batch.
    /// </summary>
    public PingResult? Get(string stableKey) =>
        _results.TryGetValue(stableKey, out var v) ? v : null;

    /// <summary>
    /// Новая партия: текущая отменяется, все профили помечаются как «Проверка».
    /// Результаты профилей, которых больше нет в наборе, удаляются.
    /// </summary>
    public void ProbeAll(IReadOnlyList<IProxyProfile> profiles)
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            // Cancelling the previous batch makes its probes still in flight drop their results
            // and keeps it from raising BatchCompleted.
            _batchCts?.Cancel();
            cts = new CancellationTokenSource();
            _batchCts = cts;
        }

        // Example: stored keys A, B, C and a new list with B and D remove A and C, then set B and
        // D to Probing.
        HashSet<string> keys = profiles.Select(p => p.StableKey).ToHashSet(StringComparer.Ordinal);
        foreach (string k in _results.Keys.Where(k => !keys.Contains(k)).ToArray())
            _results.TryRemove(k, out _);

        foreach (IProxyProfile p in profiles)
        {
            _results[p.StableKey] = PingResult.Probing.Instance;
            Updated?.Invoke(p.StableKey, PingResult.Probing.Instance);
        }

        // An empty list still clears every stored result and cancels the previous batch, but
        // starts no background work and raises no BatchCompleted.
        if (profiles.Count == 0) return;

        CancellationToken ct = cts.Token;
        // Passing ct to Task.Run means a batch replaced before the task starts never runs its
        // probes.
        _ = Task.Run(async () =>
        {
            Task[] tasks = [.. profiles.Select(p => RunOneAsync(p, ct))];
            // ProbeOneAsync turns probe errors into Failed results, so this catch covers only
            // errors raised outside it, such as in an Updated handler.
            try { await Task.WhenAll(tasks).ConfigureAwait(false); }
            catch { /* individual failures recorded */ }
            // A newer batch cancels this token, so only the latest batch reports completion.
            if (!ct.IsCancellationRequested)
                BatchCompleted?.Invoke();
        }, ct);
    }

    private async Task RunOneAsync(IProxyProfile profile, CancellationToken ct)
    {
        PingResult result = await ProbeOneAsync(profile, ct).ConfigureAwait(false);
        // This is checked after the await, because the batch may have been replaced while the
        // probe ran; the gate keeps ProbeAll from cancelling between the check and the write.
        lock (_gate)
        {
            if (ct.IsCancellationRequested) return;
            _results[profile.StableKey] = result;
            Updated?.Invoke(profile.StableKey, result);
        }
    }

    private static async Task<PingResult> ProbeOneAsync(IProxyProfile profile, CancellationToken ct)
    {
        try
        {
            return profile switch
            {
                Hysteria2Profile h          => await ProbeQuicAsync(h.Address, h.Port, ct).ConfigureAwait(false),
                _                            => await ProbeTcpAsync(profile.Address, profile.Port, ct).ConfigureAwait(false),
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // RunOneAsync discards results from a cancelled batch, so this reason is never stored.
            return new PingResult.Failed("cancelled");
        }
        catch (Exception ex)
        {
            return new PingResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// TCP connect из `TcpSampleCount` попыток по первому IPv4; берётся лучший (минимальный) замер,
    /// не меньше 1 мс. Неразрешимый IPv4 или отсутствие удачных замеров даёт `PingResult.Failed`.
    /// </summary>
    private static async Task<PingResult> ProbeTcpAsync(string host, int port, CancellationToken ct)
    {
        IPAddress addr;
        try
        {
            // Only the first IPv4 entry is used, so a host that resolves only to IPv6 addresses
            // gets Failed.
            IPAddress? resolved = (await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false))
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (resolved is null) return new PingResult.Failed("no IPv4");
            addr = resolved;
        }
        catch (Exception ex)
        {
            // A cancelled lookup also ends here, as a Failed result with the DNS prefix.
            return new PingResult.Failed("DNS: " + ex.Message);
        }

        // int.MaxValue means no connect has succeeded yet.
        int best = int.MaxValue;
        string? lastError = null;
        for (int i = 0; i < TcpSampleCount; i++)
        {
            if (ct.IsCancellationRequested) break;
            (int? ms, string? err) = await TcpHandshakeSampleAsync(addr, port, ct).ConfigureAwait(false);
            // Example: samples of 48 ms, a timeout and 41 ms give best 41, while lastError keeps
            // only the most recent failure text.
            if (ms is { } ok) { if (ok < best) best = ok; }
            else lastError = err;
            // There is no pause after the last sample, so three samples wait through two gaps.
            if (i < TcpSampleCount - 1)
            {
                try { await Task.Delay(TcpSampleGap, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        // A connect measured as 0 ms is reported as 1, so Ok never carries zero.
        if (best != int.MaxValue) return new PingResult.Ok(Math.Max(1, best));
        return new PingResult.Failed(lastError ?? "no samples");
    }

    private static async Task<(int? ms, string? err)> TcpHandshakeSampleAsync(
        IPAddress addr, int port, CancellationToken ct)
    {
        using CancellationTokenSource timeoutCts =
            CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source lets both the sample timeout and the batch cancellation stop the
        // connect, and the filters below tell the two apart.
        timeoutCts.CancelAfter(TcpTimeout);

        using TcpClient tcp = new();
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            await tcp.ConnectAsync(addr, port, timeoutCts.Token).ConfigureAwait(false);
            // The stopwatch starts after the client is created, so the time covers only the
            // connect call.
            return ((int)sw.ElapsedMilliseconds, null);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            return (null, "timeout");
        }
        catch (OperationCanceledException)
        {
            return (null, "cancelled");
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    private static async Task<PingResult> ProbeQuicAsync(string host, int port, CancellationToken ct)
    {
        IPAddress addr;
        try
        {
            IPAddress? resolved = (await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false))
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (resolved is null) return new PingResult.Failed("no IPv4");
            addr = resolved;
        }
        catch (Exception ex)
        {
            return new PingResult.Failed("DNS: " + ex.Message);
        }

        using UdpClient udp = new();
        IPEndPoint remote = new(addr, port);
        // Each probe builds a fresh packet, with new random connection IDs and low bits in the
        // first byte.
        byte[] trigger = BuildVersionNegotiationTrigger();
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            // Timing starts before the send, so the result covers the send plus the wait for the
            // first datagram, whose content is never checked.
            await udp.SendAsync(trigger, trigger.Length, remote).ConfigureAwait(false);
            using CancellationTokenSource timeoutCts =
                CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(QuicTimeout);
            _ = await udp.ReceiveAsync(timeoutCts.Token).ConfigureAwait(false);
            return new PingResult.Ok(Math.Max(1, (int)sw.ElapsedMilliseconds));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A timeout with no reply counts as reachable, not failed; other send or receive
            // errors become Failed.
            return PingResult.QuicReachable.Instance;
        }
        catch (Exception ex)
        {
            return new PingResult.Failed(ex.Message);
        }
    }

    /// <summary>Long‑header QUIC‑пакет размером 1200 байт с зарезервированной версией 0x1A2A3A4A.</summary>
    private static byte[] BuildVersionNegotiationTrigger()
    {
        // Bytes after the two connection IDs stay zero, which pads the datagram to the full 1200
        // bytes.
        byte[] packet = new byte[QuicInitialMinBytes];
        byte[] firstByte = new byte[1];
        RandomNumberGenerator.Fill(firstByte);

        // OR with 0xC0 sets the two top bits, and masking with 0x3F fills the other six with
        // random bits.
        packet[0] = (byte)(0xC0 | (firstByte[0] & 0x3F)); // long header + fixed bit
        packet[1] = 0x1A; packet[2] = 0x2A; packet[3] = 0x3A; packet[4] = 0x4A;
        packet[5] = 0x08; // DCID длиной 8
        byte[] connectionId = new byte[8];
        RandomNumberGenerator.Fill(connectionId);
        // The destination ID occupies bytes 6 to 13, right after its length byte.
        connectionId.CopyTo(packet, 6);
        packet[14] = 0x08; // SCID длиной 8
        // The same buffer is refilled with new random bytes for the source ID at bytes 15 to 22,
        // since the destination ID was already copied out.
        RandomNumberGenerator.Fill(connectionId);
        connectionId.CopyTo(packet, 15);

        return packet;
    }

    /// <summary>Минимальный размер QUIC Initial‑датаграммы.</summary>
    private const int QuicInitialMinBytes = 1200;
    /// <summary>Таймаут одного сэмпла TCP‑connect.</summary>
    private static readonly TimeSpan TcpTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// How long to wait for any reply datagram before reporting QuicReachable.
    /// </summary>
    private static readonly TimeSpan QuicTimeout = TimeSpan.FromSeconds(3);
    /// <summary>Количество сэмплов, из которых берётся лучший.</summary>
    private const int TcpSampleCount = 3;
    /// <summary>Пауза между последовательными TCP‑connect сэмплами одного и того же профиля.</summary>
    private static readonly TimeSpan TcpSampleGap = TimeSpan.FromMilliseconds(120);
}
