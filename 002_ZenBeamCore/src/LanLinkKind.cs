/*
 * Enumerates the kinds of local network link: none, Ethernet or Wi-Fi.
 */
namespace ZenBeam.Core;

public enum LanLinkKind
{
    None,
    Ethernet,
    Wifi
}
