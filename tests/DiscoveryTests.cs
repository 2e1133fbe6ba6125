/*
 * Tests peer discovery over UDP on loopback. Two Discovery instances on one BeamWeb key must find
 * each other after a single directed search. A listener must skip foreign, broken or short-id
 * beacons and still report a bye.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ZenBeam.Core;

namespace ZenBeam.Tests;

public class DiscoveryTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this guard runs before every test here.
    /// </summary>
    public DiscoveryTests()
    {
        // Discovery broadcasts on every interface: these tests run only where loopback is all there is.
        Assert.Empty(Discovery.Interfaces());
        Assert.Equal("", Discovery.LocalIPs);
    }

    [Fact]
    public async Task SearchIsAnsweredAndBothSidesFindEachOther()
    {
        var key = BeamWeb.Create();
        using LocalStore a = Peers.Store(key, "A"), b = Peers.Store(key, "B");
        // These are the UDP discovery ports; the Person values expected below carry each store's
        // own Settings.Port instead.
        int portA = Peers.Port(), portB = Peers.Port();
        await using var discoveryA = new Discovery(a, portA);
        await using var discoveryB = new Discovery(b, portB);
        // TrySetResult keeps only the first Found event, so repeated answers neither throw nor
        // change the result.
        var foundByA = new TaskCompletionSource<Person>();
        var foundByB = new TaskCompletionSource<Person>();
        discoveryA.Found += p => foundByA.TrySetResult(p);
        discoveryB.Found += p => foundByB.TrySetResult(p);
        discoveryA.Start();
        discoveryB.Start();
        // With no broadcast interface, the search goes straight to B's endpoint, and both sides
        // must still report each other.
        await discoveryA.Refresh(new IPEndPoint(IPAddress.Loopback, portB));
        Assert.Equal(new Person(b.Id, "B", "127.0.0.1", b.Settings.Port), await foundByA.Within());
        Assert.Equal(new Person(a.Id, "A", "127.0.0.1", a.Settings.Port), await foundByB.Within());
    }

    [Fact]
    public async Task ForeignAndMalformedBeaconsAreIgnoredAndByeReportsLeft()
    {
        var key = BeamWeb.Create();
        using var store = Peers.Store(key);
        var port = Peers.Port();
        var events = new List<string>();
        var left = new TaskCompletionSource<string>();
        await using (var discovery = new Discovery(store, port))
        {
            discovery.Found += p => events.Add("found " + p.Id);
            discovery.Left += id => { events.Add("left " + id); left.TrySetResult(id); };
            discovery.Start();
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            byte[] Beacon(string kind, string id, string tag) => JsonSerializer.SerializeToUtf8Bytes(new { Protocol = "ZenBeam4", Id = id, Name = "Other", Port = 50000, Kind = kind, BeamWeb = tag });
            var target = new IPEndPoint(IPAddress.Loopback, port);
            // Picks a key that always differs from the test key, so its tag cannot match.
            var other = key == "AB12C" ? "AB12D" : "AB12C";
            // In order: another key's tag, broken JSON, an id that is not 64 characters, and a
            // valid bye sent last; only the bye may raise an event.
            foreach (var datagram in new[] { Beacon("hello", new string('A', 64), BeamWeb.Tag(other)), "{not json"u8.ToArray(), Beacon("hello", "short", BeamWeb.Tag(key)), Beacon("bye", new string('B', 64), BeamWeb.Tag(key)) })
                await udp.SendAsync(datagram, target);
            await left.Within();
        }
        // Checked after disposal, so no late event can still change the list.
        Assert.Equal(["left " + new string('B', 64)], events);
    }
}
