/*
 * JSON-RPC 2.0 style messages exchanged over a Stream, one compact UTF-8 JSON object per line.
 * Factory methods build RpcMessage values and turn payload objects into JsonElement through
 * ToElement. WriteAsync appends the newline and flushes. ReadAsync collects bytes up to the
 * newline and deserializes them. Both ends must use RpcJson.Options, whose null-skipping decides
 * which keys appear.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelneVik.Ipc.Protocol;

/// <summary>
/// Shared serializer options for all RPC payloads. Wire names come from the
/// explicit property attributes; no naming policy is applied.
/// </summary>
public static class RpcJson
{
    /// <summary>
    /// Because nulls are skipped, a notification has no "id" key and a success response has no
    /// "error" key.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

public sealed class RpcMessage
{
    [JsonPropertyName("jsonrpc")]
    public string JsonRpc { get; init; } = "2.0";

    [JsonPropertyName("id")]
    public long? Id { get; init; }

    [JsonPropertyName("method")]
    public string? Method { get; init; }

    /// <summary>
    /// Params stay raw so the receiver can choose the payload type from Method before
    /// deserializing.
    /// </summary>
    [JsonPropertyName("params")]
    public JsonElement? Params { get; init; }

    [JsonPropertyName("result")]
    public JsonElement? Result { get; init; }

    [JsonPropertyName("error")]
    public RpcError? Error { get; init; }

    /// <summary>
    /// A message with no Method is neither a request nor a notification; it is a response carrying
    /// Result or Error.
    /// </summary>
    [JsonIgnore]
    public bool IsNotification => Method is not null && Id is null;

    [JsonIgnore]
    public bool IsRequest => Method is not null && Id is not null;
}

public sealed class RpcError
{
    [JsonPropertyName("code")]
    public int Code { get; init; }

    [JsonPropertyName("message")]
    public string Message { get; init; } = string.Empty;

    // Standard JSON-RPC reserved codes.
    public static class Codes
    {
        public const int ParseError = -32700;
        public const int InvalidRequest = -32600;
        public const int MethodNotFound = -32601;
        public const int InvalidParams = -32602;
        public const int InternalError = -32603;
        // Application codes.
        public const int VpnNotRunning = -32000;
        public const int VpnAlreadyRunning = -32001;
        public const int SingBoxFailure = -32002;
    }
}

/// <summary>
/// Newline-delimited JSON framing: each message is a single UTF-8 line ended
/// with \n.
/// </summary>
public static class RpcCodec
{
    private const byte LineFeed = (byte)'\n';

    public static async Task WriteAsync(Stream stream, RpcMessage message, CancellationToken ct = default)
    {
        // Serializing first means a serialization failure throws before any byte reaches the
        // stream.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, RpcJson.Options);
        await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
        // The body has no raw newline, since output is unindented and string newlines are escaped
        // as \n, so this byte alone marks the end of the frame.
        stream.WriteByte(LineFeed);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one newline-terminated JSON message. Returns null on clean EOF.
    /// Throws OperationCanceledException if the token fires mid-read.
    /// </summary>
    public static async Task<RpcMessage?> ReadAsync(Stream stream, CancellationToken ct = default)
    {
        using var buffer = new MemoryStream(512);
        var oneByte = new byte[1];
        while (true)
        {
            int n;
            try
            {
                // Reading one byte at a time never consumes past the newline, so the next message
                // stays unread in the stream.
                n = await stream.ReadAsync(oneByte.AsMemory(0, 1), ct).ConfigureAwait(false);
            }
            catch (IOException) when (ct.IsCancellationRequested)
            {
                // An IOException while the token is cancelled is rethrown as cancellation; other
                // IOExceptions propagate unchanged.
                throw new OperationCanceledException(ct);
            }

            if (n == 0)
            {
                // EOF before newline - peer closed the connection. If we had
                // partial bytes buffered, the message was never completed.
                if (buffer.Length == 0)
                {
                    return null;
                }
                throw new InvalidOperationException("Peer closed connection mid-message (partial line received).");
            }

            if (oneByte[0] == LineFeed)
            {
                // The newline itself is not stored, and a bare empty line gives zero bytes, which
                // the deserializer rejects with a JsonException.
                break;
            }

            buffer.WriteByte(oneByte[0]);
        }

        // GetBuffer can be longer than the data written, so the span is cut to Length; a line
        // containing just null returns null.
        return JsonSerializer.Deserialize<RpcMessage>(
            buffer.GetBuffer().AsSpan(0, (int)buffer.Length),
            RpcJson.Options);
    }

    public static RpcMessage Request(long id, string method, object? @params = null) =>
        new()
        {
            Id = id,
            Method = method,
            Params = @params is null ? null : ToElement(@params),
        };

    public static RpcMessage Notification(string method, object? @params = null) =>
        new()
        {
            Method = method,
            Params = @params is null ? null : ToElement(@params),
        };

    /// <summary>
    /// With a null result, both Result and Error are null, so the wire form is only
    /// {"jsonrpc":"2.0","id":N}.
    /// </summary>
    public static RpcMessage Ok(long id, object? result) =>
        new()
        {
            Id = id,
            Result = result is null ? null : ToElement(result),
        };

    public static RpcMessage Err(long id, int code, string message) =>
        new()
        {
            Id = id,
            Error = new RpcError { Code = code, Message = message },
        };

    private static JsonElement ToElement(object value)
    {
        // Serializing by runtime type keeps members of derived payloads, such as
        // VpnStateNotification's inherited fields.
        var json = JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), RpcJson.Options);
        using var doc = JsonDocument.Parse(json);
        // Clone copies the element out of the document, which is disposed when this method
        // returns.
        return doc.RootElement.Clone();
    }
}
