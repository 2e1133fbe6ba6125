using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading.Channels;
namespace ZenBeam.Core;

/// <summary>
/// None is the default value.
/// </summary>
public enum LanLinkKind
{
    None,
    Ethernet,
    Wifi
}
