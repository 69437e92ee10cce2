using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace BelneVik.Core.Xray;

/// <summary>
/// Per-run local SOCKS5 inbound. Port + credentials are pre-generated rather than
/// allocated by the engine so they are known before the engine process starts.
/// </summary>
public sealed record SocksInbound(int Port, string Username, string Password)
{
    private const string Loopback = "127.0.0.1";
    private const int UsernameBytes = 8;
    private const int PasswordBytes = 16;

    /// <summary>Bind a probe TcpListener on 127.0.0.1:0 to discover a free port, hand the
    /// URL-safe base64 strings as Username/Password.</summary>
    public static SocksInbound Random()
    {
        var port = PickFreeLoopbackPort();
        return new SocksInbound(
            Port: port,
            Username: RandomUrlSafeToken(UsernameBytes),
            Password: RandomUrlSafeToken(PasswordBytes));
    }

    private static int PickFreeLoopbackPort()
    {
        // Port 0 lets the OS pick a free port. The probe is stopped at once so the engine can bind
        // it later.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; }
        finally { probe.Stop(); }
    }

    private static string RandomUrlSafeToken(int bytes)
    {
        Span<byte> buf = stackalloc byte[bytes];
        RandomNumberGenerator.Fill(buf);
        // URL-safe base64 with padding stripped.
        return Convert.ToBase64String(buf).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }
}
