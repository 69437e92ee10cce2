using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using BelneVik.Core.Diag;
using BelneVik.Ipc;
using BelneVik.Ipc.Protocol;

namespace BelneVik.App.Ipc;

/// <summary>
/// Клиент пайпа службы: запросы JSON-RPC построчно, ответы сопоставляются по id, уведомления
/// службы (state_changed) приходят событием. Обрыв связи — событие <see cref="Disconnected"/>.
/// </summary>
public sealed class PipeClient
{
    private readonly ConcurrentDictionary<long, TaskCompletionSource<RpcMessage>> _pending = new();
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private NamedPipeClientStream? _pipe;
    private long _nextId;

    /// <summary>Уведомление службы; вызывается из потока чтения.</summary>
    public event Action<RpcMessage>? NotificationReceived;

    /// <summary>Пайп закрылся не по нашей просьбе; вызывается из потока чтения.</summary>
    public event Action? Disconnected;

    public bool IsConnected => _pipe?.IsConnected == true;

    /// <summary>
    /// Подключается к пайпу службы. TimeoutException — служба не ответила за <paramref name="timeout"/>.
    /// </summary>
    public async Task ConnectAsync(TimeSpan timeout)
    {
        var pipe = new NamedPipeClientStream(".", IpcConstants.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(timeout, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        _pipe = pipe;
        _ = ReadLoopAsync(pipe);
    }

    /// <summary>
    /// Один запрос и его ответ. Ответ-ошибка — <see cref="RpcException"/>; обрыв — IOException.
    /// </summary>
    public async Task<TResp> CallAsync<TReq, TResp>(string method, TReq request, CancellationToken ct = default)
    {
        var pipe = _pipe ?? throw new IOException("Нет связи со службой.");
        var id = Interlocked.Increment(ref _nextId);
        var reply = new TaskCompletionSource<RpcMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = reply;
        try
        {
            await _writeGate.WaitAsync(ct).ConfigureAwait(false);
            try { await RpcCodec.WriteAsync(pipe, RpcCodec.Request(id, method, request), ct).ConfigureAwait(false); }
            finally { _writeGate.Release(); }

            var msg = await reply.Task.WaitAsync(ct).ConfigureAwait(false);
            if (msg.Error is { } error) throw new RpcException(error.Code, error.Message);
            return msg.Result is { } result
                ? result.Deserialize<TResp>(RpcJson.Options)!
                : throw new IOException($"Пустой ответ службы на {method}.");
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    /// <summary>Закрывает пайп; <see cref="Disconnected"/> при этом не вызывается.</summary>
    public async Task CloseAsync()
    {
        var pipe = _pipe;
        _pipe = null;
        if (pipe is not null) await pipe.DisposeAsync().ConfigureAwait(false);
    }

    private async Task ReadLoopAsync(NamedPipeClientStream pipe)
    {
        try
        {
            while (await RpcCodec.ReadAsync(pipe).ConfigureAwait(false) is { } msg)
            {
                if (msg.IsNotification) NotificationReceived?.Invoke(msg);
                else if (msg.Id is { } id && _pending.TryGetValue(id, out var reply)) reply.TrySetResult(msg);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or JsonException or InvalidOperationException)
        {
            // Обрыв или закрытие пайпа: ниже решается, наше ли это закрытие.
        }

        foreach (var (_, reply) in _pending)
            reply.TrySetException(new IOException("Связь со службой потеряна."));
        // Only a pipe that is still the current one was lost; a closed or replaced one was ours.
        if (ReferenceEquals(_pipe, pipe))
        {
            _pipe = null;
            await pipe.DisposeAsync().ConfigureAwait(false);
            FileLog.Write("app", "WARN", "service pipe closed by the service.");
            Disconnected?.Invoke();
        }
    }
}

/// <summary>Служба ответила ошибкой JSON-RPC.</summary>
public sealed class RpcException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}

/// <summary>Состояния туннеля, как их называет служба (её VpnState).</summary>
public enum ServiceState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Error,
}
