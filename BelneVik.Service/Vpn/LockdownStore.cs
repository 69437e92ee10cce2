using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelneVik.Service.Vpn;

/// <summary>
/// Persists the "block non-VPN traffic" preference to ProgramData so it survives a service restart.
/// Lockdown is stored independently from connected/disconnected state so the kill switch can be
/// re-applied after a restart or while the tunnel is idle.
/// </summary>
internal static class LockdownStore
{
    /// <summary>
    /// CommonApplicationData is machine-wide, so the service account reads the same file regardless
    /// of which user set it.
    /// </summary>
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "BelneVik", "lockdown.json");

    private sealed class State
    {
        [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    }

    /// <summary>
    /// A missing, empty, unreadable or malformed file, or a JSON null, all read as false, leaving
    /// lockdown off.
    /// </summary>
    public static bool Load()
    {
        try
        {
            string path = FilePath;
            if (!File.Exists(path)) return false;
            string json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json)) return false;
            return JsonSerializer.Deserialize<State>(json)?.Enabled == true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Creates the folder on first save. IO and permission failures are swallowed.
    /// </summary>
    public static void Save(bool enabled)
    {
        try
        {
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(new State { Enabled = enabled }));
        }
        catch
        {
            // Non-fatal — the service can still run this session, the user just won't see the state after restart.
        }
    }
}
