/*
 * Builds a plain-text connectivity report from three independent probes: fetching the outward IP
 * from the Cloudflare trace endpoint, scanning adapters for an IPv6 route that skips the tunnel,
 * and listing DNS servers on those adapters. RunAsync calls the probes in turn, each wrapped in
 * its own try/catch, so a failure in one becomes a report line and the others still run. Both
 * adapter scans use the same filter: the adapter is up, is not loopback, and its name does not
 * contain the TUN interface name. Only the first probe sets Result.EgressOk; the other two only
 * add text.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace BelneVik.Core.Net;

/// <summary>
/// Проверка соединения:
/// HTTPS-проверка выхода в интернет, IPv6-обходы, DNS-резолверы — на
/// не-туннельных адаптерах НАШ адаптер исключается.
/// </summary>
public static class ConnectionCheck
{
    /// <summary>Имя нашего TUN-адаптера начинается с этого префикса.</summary>
    private const string TunAdapterName = SingBox.SingBoxConfigBuilder.TunInterfaceName;

    /// <summary>
    /// EgressOk is true only when the trace body contained an ip= line; Summary is the multi-line
    /// report.
    /// </summary>
    public sealed record Result(bool EgressOk, string Summary);

    /// <param name="connected">Туннель поднят — тогда "внешний IP" должен идти с него.</param>
    public static async Task<Result> RunAsync(bool connected, CancellationToken ct = default)
    {
        StringBuilder sb = new();

        // 1. Выход в интернет + внешний IP (Cloudflare trace!).
        bool egressOk = false;
        // Any exception here, including timeout, lack of network or cancellation, is reported by
        // its type name only and leaves egressOk false.
        try
        {
            var (ip, loc) = await QueryEgressAsync(ct).ConfigureAwait(false);
            if (ip != null)
            {
                egressOk = true;
                sb.AppendLine("Внешний IP: " + ip + (loc == null ? "" : " (" + loc + ")"));
                // The hint is added only when the caller says the tunnel is up, because only then
                // should the IP belong to the server.
                if (connected)
                    sb.AppendLine("  ↳ при активном VPN это должен быть IP сервера, а не вашего провайдера.");
            }
            else
            {
                sb.AppendLine("Внешний IP: не удалось определить (нет связи с проверочным узлом).");
            }
        }
        catch (Exception e)
        {
            sb.AppendLine($"Внешний IP: ошибка проверки ({e.GetType().Name}).");
        }

        // 2. IPv6 вне туннеля: с системным prefer IPv6 браузер может пойти
        //    мимо TUN — главный симптом "VPN есть, а браузер без него".
        try
        {
            var leaks = DetectIpv6BypassAdapters();
            if (leaks.Count == 0)
            {
                sb.AppendLine("IPv6: маршрута в обход туннеля не обнаружено.");
            }
            else
            {
                sb.AppendLine("IPv6: ВОЗМОЖНА УТЕЧКА — есть глобальный IPv6-маршрут вне туннеля:");
                foreach (var n in leaks) sb.AppendLine("  • " + n);
                sb.AppendLine("  ↳ совет: отключите IPv6 на этом адаптере или включите kill-switch.");
            }
        }
        catch (Exception e)
        {
            sb.AppendLine($"IPv6: ошибка проверки ({e.GetType().Name}).");
        }

        // 3. DNS-резолверы вне туннеля.
        try
        {
            var dns = DnsOnPhysicalAdapters();
            sb.AppendLine(dns.Count == 0
                ? "DNS: на физических адаптерах активных резолверов не видно."
                : "DNS (вне туннеля): " + string.Join(", ", dns));
        }
        catch (Exception e)
        {
            sb.AppendLine($"DNS: ошибка проверки ({e.GetType().Name}).");
        }

        // TrimEnd drops the newline left by the last AppendLine.
        return new Result(egressOk, sb.ToString().TrimEnd());
    }

    /// <summary>cloudflare.com/cdn-cgi/trace — без счётчиков и рекламы.</summary>
    private static async Task<(string? ip, string? loc)> QueryEgressAsync(CancellationToken ct)
    {
        // Each call creates a new client with an 8-second timeout, which is disposed when the
        // method returns.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("BelneVik-VPN-selftest");
        var body = await http
            .GetStringAsync("https://www.cloudflare.com/cdn-cgi/trace", ct)
            .ConfigureAwait(false);
        string? ip = null, loc = null;
        // The body is key=value lines. Splitting on '\n' and trimming also removes any '\r'. If a
        // key repeats, the last value wins; if a key is absent, its value stays null.
        foreach (var raw in body.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("ip=", StringComparison.Ordinal)) ip = line[3..];
            else if (line.StartsWith("loc=", StringComparison.Ordinal)) loc = line[4..];
        }
        return (ip, loc);
    }

    /// <summary>Имена адаптеров с ГЛОБАЛЬНЫМ IPv6 и шлюзом v6, кроме нашего TUN.</summary>
    private static List<string> DetectIpv6BypassAdapters()
    {
        var leaks = new List<string>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            // The match is a case-insensitive substring test, so any adapter whose name contains
            // the TUN name is skipped.
            if (ni.Name.Contains(TunAdapterName, StringComparison.OrdinalIgnoreCase)) continue;

            IPInterfaceProperties props;
            // GetIPProperties can throw for some adapters; such an adapter is skipped instead of
            // failing the whole scan.
            try { props = ni.GetIPProperties(); }
            catch { continue; }

            // An adapter is listed only if it has both an IPv6 gateway and an IPv6 address that is
            // not link-local, site-local or loopback. For example, an adapter with a v6 gateway
            // but only fe80:: addresses is not listed.
            bool hasV6Gw = props.GatewayAddresses.Any(
                g => g.Address.AddressFamily == AddressFamily.InterNetworkV6);
            if (!hasV6Gw) continue;

            bool hasGlobalV6 = props.UnicastAddresses.Any(u =>
                u.Address.AddressFamily == AddressFamily.InterNetworkV6 &&
                !u.Address.IsIPv6LinkLocal &&
                !u.Address.IsIPv6SiteLocal &&
                !IPAddress.IsLoopback(u.Address));
            if (hasGlobalV6) leaks.Add(ni.Name);
        }
        return leaks;
    }

    /// <summary>DNS-резолверы на физических (не-TUN) адаптерах — сервера провайдера.</summary>
    private static List<string> DnsOnPhysicalAdapters()
    {
        var seen = new List<string>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            if (ni.Name.Contains(TunAdapterName, StringComparison.OrdinalIgnoreCase)) continue;

            IPInterfaceProperties props;
            try { props = ni.GetIPProperties(); }
            catch { continue; }

            foreach (IPAddress dns in props.DnsAddresses)
            {
                var s = dns.ToString();
                // List.Contains keeps the first-seen order and drops duplicates across adapters,
                // so a resolver set on both Wi-Fi and Ethernet appears once.
                if (!seen.Contains(s)) seen.Add(s);
            }
        }
        return seen;
    }
}
