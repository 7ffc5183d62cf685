using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SafeSetup.Core.Native;

/// <summary>One configured persistent static route.</summary>
/// <remarks>
/// <see cref="Destination"/> and <see cref="Gateway"/> are the dotted quads; <see cref="Mask"/> is the network mask.
/// A malformed value is dropped by <see cref="PersistentRoutes.Read"/> rather than surfaced.
/// </remarks>
public sealed record PersistentRoute(string Destination, string Mask, string Gateway, int Metric)
{
    /// <summary>The command line that removes this route.</summary>
    public string DeleteCommand => $"route delete {Destination} mask {Mask} {Gateway}";

    public override string ToString() => $"{Destination}/{Mask} via {Gateway}";
}

/// <summary>
/// The persistent static routes, and the gateway check that decides which of them are stale.
/// </summary>
/// <remarks>
/// The routes are read from the registry key that holds them; the gateway check is an ARP resolution through
/// <c>iphlpapi</c>.
/// </remarks>
internal static class PersistentRoutes
{
    private const string RoutesKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\PersistentRoutes";

    /// <summary>
    /// Every persistent static route, parsed from the key's value names.
    /// </summary>
    public static List<PersistentRoute> Read()
    {
        List<PersistentRoute> routes = new List<PersistentRoute>();
        foreach (Reg.NamedValue value in Reg.AllValues(RegistryHive.LocalMachine, RoutesKey))
        {
            string[] parts = value.Name.Split(',');
            if (parts.Length == 4 && IPAddress.TryParse(parts[0], out _) && IPAddress.TryParse(parts[1], out _)
                && IPAddress.TryParse(parts[2], out _))
            {
                // A metric that does not parse is recorded as 0 rather than dropping the route.
                routes.Add(new PersistentRoute(parts[0], parts[1], parts[2], int.TryParse(parts[3], out int metric) ? metric : 0));
            }
        }

        return routes;
    }

    /// <summary>
    /// The persistent routes whose gateway is neither all-zeros, loopback, nor answering.
    /// </summary>
    public static List<PersistentRoute> Stale()
    {
        List<PersistentRoute> stale = new List<PersistentRoute>();
        foreach (PersistentRoute route in Read())
        {
            if (route.Gateway == "0.0.0.0" || route.Gateway == "127.0.0.1")
            {
                continue;
            }

            if (!GatewayAnswers(route.Gateway))
            {
                stale.Add(route);
            }
        }

        return stale;
    }

    /// <summary>
    /// Whether the gateway answered at L2, asked directly through <c>iphlpapi</c>'s ARP resolver.
    /// </summary>
    /// <remarks>
    /// An address that is not IPv4, one that does not parse, and a resolver that cannot be reached are recorded as
    /// answering, so the route is not reported as stale.
    /// </remarks>
    private static bool GatewayAnswers(string gateway)
    {
        try
        {
            IPAddress address = IPAddress.Parse(gateway);
            if (address.AddressFamily != AddressFamily.InterNetwork)
            {
                return true;
            }

            // GetAddressBytes is in network order, and reading it with BitConverter on
            // little-endian Windows gives the in-memory IPAddr layout that SendARP expects.
            uint destination = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
            byte[] mac = new byte[6];
            int macLength = mac.Length;
            // Only a zero return (NO_ERROR) counts as answering, so any resolution failure marks
            // the route stale.
            return SendARP(destination, 0, mac, ref macLength) == 0;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or FormatException)
        {
            return true;
        }
    }

    /// <summary>Resolves an IPv4 address to a hardware address, from the ARP cache or by an ARP request.</summary>
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int SendARP(uint destination, uint source, byte[] macAddress, ref int length);
}
