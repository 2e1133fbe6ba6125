/*
 * Tests BeamService on two started loopback services joined by Pair: trust on first contact,
 * refusal across BeamWeb keys, listener shutdown, direct and group messages, and the limits on
 * messages and groups.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using ZenBeam.Core;

namespace ZenBeam.Tests;

public class ServiceTests
{
    [Fact]
    public async Task FirstContactByIPTrustsThePeerWithItsPinnedId()
    {
        await using var pair = await Pair.Connect();
        // The profile A got back is B's own view of itself at the address A used.
        Assert.Equal(pair.B.Self("127.0.0.1"), pair.ToB);
        Assert.True(pair.A.IsTrusted(pair.B.Id));
        Assert.True(pair.B.IsTrusted(pair.A.Id));
        // Asking the same address for a profile under another id fails authentication, so the id
        // learned first stays pinned.
        await Assert.ThrowsAsync<AuthenticationException>(() => pair.ServiceA.RefreshProfile(pair.ToB with { Id = pair.A.Id }));
    }

    [Fact]
    public async Task PeerWithAnotherBeamWebIsRefused()
    {
        await using var pair = await Pair.Connect();
        using var stranger = Peers.Store(BeamWeb.Create());
        await using var strangerService = Peers.Start(stranger);
        // The stranger has its own key, so B refuses it and neither side adds the other to its
        // trusted list.
        var error = await Assert.ThrowsAsync<IOException>(() => strangerService.RefreshProfile(Peers.ByIP(pair.B)));
        Assert.Contains("BeamWeb does not match", error.Message);
        Assert.False(pair.B.IsTrusted(stranger.Id));
        Assert.False(stranger.IsTrusted(pair.B.Id));
    }

    [Fact]
    public async Task ShutdownEndsTheListener()
    {
        // Disposed by hand here, so the connection attempt runs after both services have stopped.
        var pair = await Pair.Connect();
        await pair.DisposeAsync();
        await Assert.ThrowsAsync<SocketException>(() => new TcpClient().ConnectAsync("127.0.0.1", pair.B.Settings.Port));
    }

    [Fact]
    public async Task DirectMessageArrives()
    {
        await using var pair = await Pair.Connect();
        var received = new TaskCompletionSource<(Person, string)>();
        pair.ServiceB.Message += (from, text) => received.TrySetResult((from, text));
        await pair.ServiceA.SendMessage(pair.ToB, "Hello, Bob!");
        Assert.Equal((pair.A.Self("127.0.0.1"), "Hello, Bob!"), await received.Within());
    }

    [Fact]
    public async Task MessageRules()
    {
        await using var pair = await Pair.Connect();
        await Assert.ThrowsAsync<ArgumentException>(() => pair.ServiceA.SendMessage(pair.ToB, " "));
        // 8001 characters is over the message limit.
        await Assert.ThrowsAsync<ArgumentException>(() => pair.ServiceA.SendMessage(pair.ToB, new string('x', 8001)));
        pair.B.SavePreferences(pair.B.Settings with { DisableMessages = true });
        // The refusal comes from B and carries its reason.
        var refused = await Assert.ThrowsAsync<IOException>(() => pair.ServiceA.SendMessage(pair.ToB, "Hi"));
        Assert.Contains("Messages are disabled on this device", refused.Message);
        pair.A.SavePreferences(pair.A.Settings with { DisableMessages = true });
        // A's own setting blocks sending as well.
        await Assert.ThrowsAsync<IOException>(() => pair.ServiceA.SendMessage(pair.ToB, "Hi"));
    }

    [Fact]
    public async Task GroupMessageAndGroupFileArrive()
    {
        await using var pair = await Pair.Connect();
        // Carol is never started; she only fills the third seat of the group.
        using var carol = Peers.Store(pair.A.Settings.BeamWebKey, "Carol");
        var group = GroupConversation.Create([pair.A.Self("127.0.0.1"), pair.ToB, carol.Self("127.0.0.1")]);
        var message = new TaskCompletionSource<(string, string)>();
        var file = new TaskCompletionSource<(string, string)>();
        pair.ServiceB.GroupMessage += (from, g, text) => message.TrySetResult((g.Id, text));
        pair.ServiceB.GroupFileReceived += (from, g, path) => file.TrySetResult((g.Id, File.ReadAllText(path)));
        await pair.ServiceA.SendGroupMessage(pair.ToB, group, "Hello, all!");
        Assert.Equal((group.Id, "Hello, all!"), await message.Within());
        var path = Path.Combine(Peers.Folder(), "plan.txt");
        File.WriteAllText(path, "The plan.");
        // A file sent with a group arrives through GroupFileReceived with that group's id.
        await pair.ServiceA.SendFile(pair.ToB, path, "t1", group: group);
        Assert.Equal((group.Id, "The plan."), await file.Within());
    }

    [Fact]
    public async Task GroupRules()
    {
        // 33 people with 64-digit hex ids and distinct addresses and ports.
        var people = Enumerable.Range(0, 33).Select(i => new Person(i.ToString("X64"), "P" + i, "127.0.0." + (i + 1), 50000 + i)).ToArray();
        // A repeated id is refused even under another name, and 33 members is too many.
        Assert.Throws<IOException>(() => GroupConversation.Create([people[0], people[1], people[1] with { Name = "Again" }]));
        Assert.Throws<IOException>(() => GroupConversation.Create(people));
        var group = GroupConversation.Create(people[..3]);
        // Validate with two members returns the group with all three members.
        Assert.Equal(3, group.Validate(people[0], people[1]).Members.Length);
        // Swapping one member under the same group id fails, as does a sender outside the group on
        // the next line.
        Assert.Throws<IOException>(() => (group with { Members = [people[0], people[1], people[3]] }).Validate(people[0], people[1]));
        Assert.Throws<IOException>(() => group.Validate(people[3], people[1]));
        await using var pair = await Pair.Connect();
        // Neither A nor B is in this group, so sending to it fails.
        await Assert.ThrowsAsync<IOException>(() => pair.ServiceA.SendGroupMessage(pair.ToB, group, "Hi"));
    }
}
