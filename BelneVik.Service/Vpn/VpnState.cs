/*
 * Tunnel lifecycle states; member names reach IPC clients as strings, so renaming changes replies.
 */
namespace BelneVik.Service.Vpn;

public enum VpnState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Error,
}
