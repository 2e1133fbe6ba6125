using ZenBeam.Core;

namespace ZenBeam.Tests;

/// <summary>Data folders, stores and started services on loopback, as a calling program joins them.</summary>
static class Peers
{
    public static string Folder() => Directory.CreateTempSubdirectory("zenbeam-test-").FullName;

    // Below the ephemeral range, so no outgoing connection takes one; the private network namespace
    // that the tests run in has nothing else listening.
    static int lastPort = 20000;
    public static int Port() => Interlocked.Increment(ref lastPort);

    public static LocalStore Store(string key, string name = "Peer")
    {
        var folder = Folder();
        var store = new LocalStore(folder);
        store.SavePreferences(store.Settings with { BeamWebKey = key, Name = name, Port = Port(), ReceiveFolder = Path.Combine(folder, "Received") });
        return store;
    }

    public static BeamService Start(LocalStore store)
    {
        var service = new BeamService(store);
        service.Start();
        return service;
    }

    public static Person ByIP(LocalStore store) => new("", "", "127.0.0.1", store.Settings.Port);

    public static string File(string folder, string name, int size)
    {
        var path = Path.Combine(folder, name);
        System.IO.File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7 % 251)).ToArray());
        return path;
    }

    public static Task<T> Within<T>(this TaskCompletionSource<T> source) => source.Task.WaitAsync(TimeSpan.FromSeconds(30));
}

/// <summary>Two started services on one BeamWeb; A has learned B's profile by IP.</summary>
sealed class Pair : IAsyncDisposable
{
    public LocalStore A = null!, B = null!;
    public BeamService ServiceA = null!, ServiceB = null!;
    public Person ToB = null!;

    public static async Task<Pair> Connect()
    {
        var key = BeamWeb.Create();
        var pair = new Pair { A = Peers.Store(key, "Alice"), B = Peers.Store(key, "Bob") };
        pair.ServiceA = Peers.Start(pair.A);
        pair.ServiceB = Peers.Start(pair.B);
        pair.ToB = await pair.ServiceA.RefreshProfile(Peers.ByIP(pair.B));
        return pair;
    }

    public async ValueTask DisposeAsync()
    {
        await ServiceA.DisposeAsync();
        await ServiceB.DisposeAsync();
        A.Dispose();
        B.Dispose();
    }
}
