/*
 * Runs peer discovery over UDP broadcast on the local IPv4 networks, and also picks the instance's
 * data folder. Discovery binds one socket. Start launches a loop that broadcasts "hello" every
 * three seconds and a loop that reads beacons. Each beacon carries the BeamWeb tag, and only peers
 * with an identical tag are reported through Found or Left. Disposal broadcasts "bye" before
 * cancelling, then waits for both loops. DataDirectory returns the folder beside the executable
 * unless the app runs from the temporary directory, in which case the portable files are copied
 * once into LocalApplicationData.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace ZenBeam.Core;

/// <summary>
/// Resolves the data directory for one running instance. An explicit request wins; otherwise
/// a portable copy keeps the folder-beside-the-executable behaviour, and a copy running from
/// inside the temporary directory moves to LocalApplicationData. An existing official folder
/// is always reused.
/// </summary>
public static class DataDirectory
{
    public static string Resolve(string? requested, string appDirectory, string folderName, string temporaryDirectory, string localApplicationData)
    {
        if (requested is not null) return Path.GetFullPath(requested);
        var app = Path.GetFullPath(appDirectory);
        var portable = Path.Combine(app, folderName);
        var temp = Path.TrimEndingDirectorySeparator(Path.GetFullPath(temporaryDirectory));
        // The separator suffix keeps a sibling such as C:\Temp2 from matching a temporary
        // directory of C:\Temp, while C:\Temp\x does match.
        var insideTemp = app.Equals(temp, StringComparison.OrdinalIgnoreCase)
                         || app.StartsWith(temp + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        if (!insideTemp) return portable;
        var official = Path.Combine(Path.GetFullPath(localApplicationData), "MelmeVio", "ZenBeam", folderName);
        if (!Directory.Exists(official))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(official)!);
            // Staging sits beside the official folder, so the move stays within one parent, and
            // the random suffix keeps concurrent imports apart.
            var staging = official + ".import-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(staging);
            foreach (var f in new[] { "identity.dat", "settings.json", "history.dat" })
            {
                var source = Path.Combine(portable, f);
                // Files absent from the portable folder are skipped, so a fresh instance gets an
                // empty official folder.
                if (File.Exists(source)) File.Copy(source, Path.Combine(staging, f));
            }
            // Publish atomically. A crash in the middle of the copy would otherwise leave a
            // half-populated folder that the existence check above then depends on forever.
            Directory.Move(staging, official);
        }
        return official;
    }
}

public sealed class Discovery : IAsyncDisposable
{
    public const int Port = 47820;
    private readonly UdpClient udp = new(AddressFamily.InterNetwork);
    private readonly LocalStore store;
    private readonly string beamWebTag;
    private readonly int discoveryPort;
    private readonly CancellationTokenSource stop = new();
    // Serialises every UDP send. Without this a broadcast and a unicast reply can
    // interleave and arrive reordered from how they were issued.
    private readonly SemaphoreSlim sending = new(1);
    private Task? reader, writer;
    /// <summary>
    /// Starts at DateTime's default value, so the first search is always answered.
    /// </summary>
    private DateTime lastReply;
    public event Action<Person>? Found;
    public event Action<string>? Left;
    public event Action<string>? Error;
    public Discovery(LocalStore store, int discoveryPort = Port)
    {
        // If deriving the tag or binding the port fails, the disposables created so far are
        // released before the exception propagates.
        try
        {
            beamWebTag = BeamWeb.RequireTag(store.Settings.BeamWebKey);
            this.store = store;
            this.discoveryPort = discoveryPort;
            udp.EnableBroadcast = true;
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, discoveryPort));
        }
        catch { udp.Dispose(); sending.Dispose(); stop.Dispose(); throw; }
    }
    public static IEnumerable<UnicastIPAddressInformation> Interfaces() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses).Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
    public static string LocalIPs => string.Join(", ", Interfaces().Select(a => a.Address.ToString()));
    /// <summary>
    /// Both loop tasks are kept so DisposeAsync can await them after cancelling.
    /// </summary>
    public void Start() { reader = Read(); writer = Announce(); }
    private async Task Announce()
    {
        // Cancelling stop ends the delay with OperationCanceledException, which ends the loop
        // quietly.
        try { while (!stop.IsCancellationRequested) { await Broadcast("hello"); await Task.Delay(3000, stop.Token); } }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Error?.Invoke("Discovery: " + ex.Message); }
    }
    /// <summary>
    /// With no target, search goes to every broadcast address; otherwise it is sent only to that
    /// endpoint, whose peers answer with a unicast hello.
    /// </summary>
    public Task Refresh(IPEndPoint? target = null) => target is null ? Broadcast("search") : SendBeacon("search", target);
    private async Task Broadcast(string kind) {
        var broadcasts = Interfaces().Select(a => new IPAddress(a.Address.GetAddressBytes().Zip(a.IPv4Mask.GetAddressBytes(), (b, m) => (byte)(b | ~m)).ToArray())).Append(IPAddress.Broadcast).Distinct();
        foreach (var address in broadcasts) try { await SendBeacon(kind, new IPEndPoint(address, discoveryPort)); } catch (SocketException) { }
    }
    private async Task SendBeacon(string kind, IPEndPoint target)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(new Beacon(BeamWeb.Protocol, store.Id, store.Settings.Name, store.Settings.Port, kind, beamWebTag));
        await sending.WaitAsync(stop.Token);
        try { await udp.SendAsync(data, target, stop.Token); } finally { sending.Release(); }
    }
    private async Task Read()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                // A socket error, such as a reset reported after a reply to a peer that has gone,
                // drops that one packet instead of ending the loop.
                UdpReceiveResult result;
                try { result = await udp.ReceiveAsync(stop.Token); } catch (SocketException) { continue; }
                // Datagrams over 2048 bytes are dropped before parsing.
                if (result.Buffer.Length > 2048) continue;
                try
                {
                    var beacon = JsonSerializer.Deserialize<Beacon>(result.Buffer);
                    // Rejects foreign protocols or tags, its own echo, ids that are not 64 hex
                    // characters, blank or over-long names or names with control characters, and
                    // ports outside 1024–65535.
                    if (beacon?.Protocol != BeamWeb.Protocol || !BeamWeb.Matches(beamWebTag, beacon.BeamWeb) || beacon.Id == store.Id || beacon.Id?.Length != 64
                        || !beacon.Id.All(Uri.IsHexDigit) || string.IsNullOrWhiteSpace(beacon.Name) || beacon.Name.Length > 50 || beacon.Name.Any(char.IsControl) || beacon.Port is < 1024 or > 65535) continue;
                    if (beacon.Kind == "bye") { Left?.Invoke(beacon.Id); continue; }
                    if (beacon.Kind is not ("hello" or "search")) continue;
                    // Replies to search at most once per 200 ms, so a burst of searches cannot
                    // trigger a reply flood.
                    if (beacon.Kind == "search" && DateTime.UtcNow - lastReply > TimeSpan.FromMilliseconds(200)) { lastReply = DateTime.UtcNow; await SendBeacon("hello", result.RemoteEndPoint); }
                    // The peer's address comes from the packet sender, not the beacon, and Found
                    // fires again on every hello, about every three seconds per peer.
                    Found?.Invoke(new Person(beacon.Id, beacon.Name, result.RemoteEndPoint.Address.ToString(), beacon.Port, ""));
                }
                catch (Exception ex) when (ex is JsonException or SocketException) { }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Error?.Invoke("Discovery: " + ex.Message); }
    }
    public async ValueTask DisposeAsync()
    {
        // "bye" must go out before Cancel, because SendBeacon waits on the stop token and would
        // throw afterwards.
        try { await Broadcast("bye"); } catch { }
        stop.Cancel();
        if (reader != null) await reader;
        if (writer != null) await writer;
        udp.Dispose(); stop.Dispose();
    }
    /// <summary>
    /// Kind defaults to "hello" and the tag to empty, and an empty tag never passes Matches.
    /// </summary>
    private record Beacon(string Protocol, string Id, string Name, int Port, string Kind = "hello", string BeamWeb = "");
}
