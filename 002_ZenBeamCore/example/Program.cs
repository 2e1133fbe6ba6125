// Two computers on one BeamWeb, here two data folders on this machine: one learns the other's
// profile by IP, then sends it a message and a file.
using ZenBeam.Core;

// Runs two peers in one process, each with its own data folder, sharing one BeamWeb key. Alice
// learns Bob's profile from his loopback address, then sends him a message and a file; Bob's
// handlers complete task sources that the program awaits before printing.
var folder = Directory.CreateTempSubdirectory("zenbeam-example-").FullName;
var key = BeamWeb.Create();
LocalStore Store(string name, int port)
{
    var store = new LocalStore(Path.Combine(folder, name));
    // Distinct ports let both peers listen on one machine.
    store.SavePreferences(store.Settings with { BeamWebKey = key, Name = name, Port = port, ReceiveFolder = Path.Combine(folder, name, "Received") });
    return store;
}
using var aliceStore = Store("Alice", 47901);
using var bobStore = Store("Bob", 47902);
await using var alice = new BeamService(aliceStore);
await using var bob = new BeamService(bobStore);
var message = new TaskCompletionSource<string>();
var file = new TaskCompletionSource<string>();
// TrySetResult ignores later events, so only the first message is reported.
bob.Message += (from, text) => message.TrySetResult($"{from.Name} says: {text}");
bob.FileReceived += (from, path) => file.TrySetResult($"{from.Name} sent {path}: {File.ReadAllText(path)}");
alice.Start();
bob.Start();

// Only the address and port are given; the returned profile carries Bob's name.
var bobPerson = await alice.RefreshProfile(new Person("", "", "127.0.0.1", bobStore.Settings.Port));
Console.WriteLine($"BeamWeb {key}: Alice found {bobPerson.Name}");
await alice.SendMessage(bobPerson, "Hello, Bob!");
Console.WriteLine(await message.Task);
var note = Path.Combine(folder, "note.txt");
File.WriteAllText(note, "A file from Alice.");
await alice.SendFile(bobPerson, note, Guid.NewGuid().ToString("N"));
Console.WriteLine(await file.Task);
