using System;
using System.Text.Json;
using BelneVik.Ipc.Protocol;
using Microsoft.Extensions.Logging;

namespace BelneVik.Service.Ipc;

/// <summary>
/// Owns a single named-pipe client connection: reads framed RPC requests in a loop,
/// dispatches each to a handler, and writes framed responses back.
///
/// ## Write serialisation
/// Writes are serialised via a <see cref="SemaphoreSlim"/> because async handlers may
/// write from different continuation threads, and interleaving frame headers with
/// payload bytes would corrupt the protocol. Read is single-threaded (one loop).
/// </summary>
internal sealed class RpcConnection : IAsyncDisposable
{
    private readonly Guid _id = Guid.NewGuid();
    private readonly Stream _stream;
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly RpcDispatcher _dispatcher;
    private readonly ILogger _log;
    /// <summary>
    /// Volatile because handler and push tasks set it while the read loop reads it.
    /// </summary>
    private volatile bool _closed;

    /// <summary>Unique per-connection token; lets the server trace logs across a request.</summary>
    public Guid Id => _id;

    /// <summary>True once the connection has been closed (write failure or dispose).</summary>
    public bool IsClosed => _closed;

    public RpcConnection(Stream stream, RpcDispatcher dispatcher, ILogger log)
    {
        _stream = stream;
        _dispatcher = dispatcher;
        _log = log;
    }

    /// <summary>
    /// Runs the read loop until the client disconnects or the server tears the pipe down.
    /// Designed to be awaited from the per-connection task.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        // A close flagged by a failed write is seen only after the pending ReadAsync returns.
        // Exceptions other than the two caught below propagate to the caller.
        while (!ct.IsCancellationRequested && !_closed)
        {
            RpcMessage? request;
            try
            {
                // End-of-connection is a graceful exit (null), a transport error
                // also terminates the loop — and a *protocol* error (bad frame)
                // means the client is misbehaving; drop the pipe and let it reconnect.
                request = await RpcCodec.ReadAsync(_stream, ct).ConfigureAwait(false);
            }
            catch (JsonException ex)
            {
                _log.LogWarning(ex, "[conn {Id}] malformed JSON; closing connection.", Id);
                break;
            }
            catch (IOException ex)
            {
                _log.LogInformation("[conn {Id}] read failed ({Reason}); closing.", Id, ex.Message);
                break;
            }

            // A null result means end of stream. That is the clean end of the loop, not an error.
            if (request is null) break; // client disconnected cleanly
            if (!request.IsRequest)
            {
                _log.LogWarning("[conn {Id}] ignoring non-request message: id={Id2} method={Method}",
                    Id, request.Id, request.Method);
                // Non-request messages are dropped without closing the connection.
                continue;
            }

            // Dispatch on a background task so a slow handler (Connect, Rotate) never
            // blocks the read loop. Outgoing write is still serialised by _writeGate.
            _ = HandleRequestAsync(request, ct);
        }
    }

    /// <summary>
    /// Dispatches one request and writes the response back through the gated writer.
    /// Runs on its own task; errors here only affect this connection.
    /// </summary>
    private async Task HandleRequestAsync(RpcMessage request, CancellationToken ct)
    {
        // Requests run concurrently, so responses can be written in a different order than the
        // requests arrived. Clients must match them by Id.
        RpcMessage response;
        try
        {
            response = await _dispatcher.DispatchAsync(request, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On cancellation or a dispatch exception, no response is written for this request.
            return;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[conn {Id}] dispatch threw (method={Method}).", Id, request.Method);
            return;
        }

        try
        {
            await WriteAsync(response, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* shutdown */ }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[conn {Id}] response write failed; closing.", Id);
            // This makes the read loop exit after its next read and makes later pushes no-ops.
            _closed = true;
        }
    }

    /// <summary>
    /// Push an unsolicited notification — used by <see cref="PipeServerHost"/>
    /// after the VPN state changes (Connected → Disconnected etc.).
    /// </summary>
    public async Task PushAsync(RpcMessage notification, CancellationToken ct = default)
    {
        // Early return keeps broadcasts from repeatedly writing to a pipe that already failed.
        if (_closed) return;
        try
        {
            await WriteAsync(notification, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[conn {Id}] push failed; marking connection closed.", Id);
            _closed = true;
        }
    }

    private async Task WriteAsync(RpcMessage msg, CancellationToken ct)
    {
        // If WaitAsync is cancelled, the gate was never acquired, so Release lives only in the
        // finally of the acquired path.
        await _writeGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await RpcCodec.WriteAsync(_stream, msg, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public ValueTask DisposeAsync()
    {
        // The flag is set before the gate is disposed so later pushes return early. A push already
        // past the check that then hits the disposed gate is caught in PushAsync. The stream stays
        // open; its owner disposes it.
        _closed = true;
        _writeGate.Dispose();
        return ValueTask.CompletedTask;
    }
}
