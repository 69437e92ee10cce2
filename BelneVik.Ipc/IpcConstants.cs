namespace BelneVik.Ipc;

public static class IpcConstants
{
    public const string PipeName = "BelneVikVpn";

    /// <summary>
    /// Name of the installed Windows service: the service registers under it, the app controls it.
    /// </summary>
    public const string ServiceName = "BelneVikService";

    /// <summary>
    /// Wire protocol version of the pipe contract, advertised in the ping response.
    /// </summary>
    public const int ProtocolVersion = 1;

    public static class Methods
    {
        public const string Ping = "ping";
        public const string GetHwid = "get_hwid";
        public const string Connect = "connect";
        public const string Disconnect = "disconnect";
        public const string SwitchServer = "switch_server";
        public const string GetVpnState = "get_vpn_state";
        public const string ShutdownService = "shutdown_service";
        public const string SetLockdown = "set_lockdown";
    }

    public static class Notifications
    {
        public const string StateChanged = "state_changed";
    }
}
