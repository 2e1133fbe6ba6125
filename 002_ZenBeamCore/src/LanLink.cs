using System.Net;
using System.Net.NetworkInformation;

namespace ZenBeam.Core;

/// <summary>
/// The link your machine is on, best active one wins. Ethernet beats
/// Wi-Fi, virtual and VPN adapters are ignored, and when nothing is
/// classifiable the result is None rather than a guess.
/// </summary>
public static class LanLink
{
    public static LanLinkKind Read()
    {
        try
        {
            // Only interfaces that are up and hold a non-loopback IPv4 address count.
            return Classify(NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Where(n => n.GetIPProperties().UnicastAddresses.Any(a =>
                    a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                    && !IPAddress.IsLoopback(a.Address)
                    && !a.Address.Equals(IPAddress.Any)))
                .Where(n => !new[] { "virtual", "vmware", "hyper-v", "vpn",
                        "tunnel", "tap-", "wsl", "loopback" }
                    .Any(word => (n.Description + " " + n.Name)
                        .Contains(word, StringComparison.OrdinalIgnoreCase)))
                .Select(n => n.NetworkInterfaceType)
                .ToArray());
        }
        catch (NetworkInformationException)
        {
            // A failed enumeration reports None instead of throwing.
            return LanLinkKind.None;
        }
    }

    public static LanLinkKind Classify(IEnumerable<NetworkInterfaceType> active)
    {
        var types = active.ToArray();
        // Any wired type outranks Wi-Fi, whatever else is active.
        if (types.Any(t => t is NetworkInterfaceType.Ethernet
            or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx
            or NetworkInterfaceType.GigabitEthernet))
        {
            return LanLinkKind.Ethernet;
        }
        if (types.Contains(NetworkInterfaceType.Wireless80211)) return LanLinkKind.Wifi;
        // Empty input and unlisted types such as cellular both give None.
        return LanLinkKind.None;
    }
}
