/*
 * Tests what LocalStore keeps in its data folder: preferences, identity and pairing code, trusted
 * people, and history with its limits and clearing. Most cases dispose the store and open a new
 * one on the same folder. It also checks Preferences validation, the start-fresh backup and where
 * DataDirectory.Resolve puts the data folder.
 */
using ZenBeam.Core;

namespace ZenBeam.Tests;

public class StoreTests
{
    [Fact]
    public void PreferencesAreSavedAndReadBack()
    {
        var folder = Peers.Folder();
        var saved = new Preferences { BeamWebKey = "AB12C", Name = "Desk", Port = 50000, ReceiveFolder = Path.Combine(folder, "In"), DisableMessages = true };
        // Disposed before reopening, so the second store reads only what reached disk.
        using (var store = new LocalStore(folder)) store.SavePreferences(saved);
        Assert.True(File.Exists(Path.Combine(folder, "settings.json")));
        using var reopened = new LocalStore(folder);
        Assert.Equal(saved, reopened.Settings);
    }

    [Fact]
    public void InvalidPreferencesAreRefused()
    {
        var valid = new Preferences { ReceiveFolder = Path.GetTempPath() };
        valid.Validate();
        // Validate wants an already normalized key, though Normalize itself accepts lower case.
        Assert.Throws<ArgumentException>(() => (valid with { BeamWebKey = "ab12c" }).Validate());
        // 1023 is refused as a port, and the next case refuses a relative receive folder.
        Assert.Throws<ArgumentException>(() => (valid with { Port = 1023 }).Validate());
        Assert.Throws<ArgumentException>(() => (valid with { ReceiveFolder = "Downloads" }).Validate());
    }

    [Fact]
    public void IdentityAndCodeSurviveReopening()
    {
        var folder = Peers.Folder();
        string id;
        using (var store = new LocalStore(folder))
        {
            id = store.Id;
            // A new store has a ten-digit code; SetCode below keeps only exactly ten digits.
            Assert.Matches("^[0-9]{10}$", store.Code);
            store.SetCode("0123456789");
        }
        using var reopened = new LocalStore(folder);
        Assert.Equal((id, "0123456789"), (reopened.Id, reopened.Code));
        Assert.Throws<ArgumentException>(() => reopened.SetCode("012345678"));
        Assert.Throws<ArgumentException>(() => reopened.SetCode("01234567a9"));
    }

    [Fact]
    public void IdentityThisAccountCannotUnlockIsReported()
    {
        var folder = Peers.Folder();
        // Bytes that were never protected for this account, as with an identity file copied from
        // elsewhere.
        File.WriteAllBytes(Path.Combine(folder, "identity.dat"), "copied from another account"u8.ToArray());
        Assert.Throws<ProtectedDataUnavailableException>(() => new LocalStore(folder));
    }

    [Fact]
    public void TrustedPeopleAreReplacedForgottenAndKept()
    {
        var folder = Peers.Folder();
        var id = new string('A', 64);
        using (var store = new LocalStore(folder))
        {
            store.Trust(new Person(id, "Old", "10.0.0.1", 5000));
            // Trusting the same id again replaces the entry, so only the newer name, address and
            // port remain.
            store.Trust(new Person(id, "New", "10.0.0.2", 5001));
            store.Trust(new Person(new string('B', 64), "Gone", "10.0.0.3", 5002));
            store.Forget(new string('B', 64));
        }
        using var reopened = new LocalStore(folder);
        Assert.Equal([new Person(id, "New", "10.0.0.2", 5001)], reopened.People);
        Assert.True(reopened.IsTrusted(id));
        Assert.False(reopened.IsTrusted(new string('B', 64)));
    }

    static HistoryEntry Entry(string kind, string person = "p", GroupConversation? group = null) => new(DateTimeOffset.UtcNow, person, "Name", kind, "text", Group: group);

    [Fact]
    public void HistoryIsKeptAndCleared()
    {
        var folder = Peers.Folder();
        // Group id g with no members, used below to clear by group.
        var group = new GroupConversation("g", []);
        using (var store = new LocalStore(folder))
        {
            foreach (var kind in new[] { "message-in", "message-out", "group-in", "group-out", "file-in", "file-out" }) store.AddHistory(Entry(kind));
            store.AddHistory(Entry("message-in", "other"));
            store.AddHistory(Entry("group-in", "other", group));
        }
        using var reopened = new LocalStore(folder);
        Assert.Equal(8, reopened.History.Count);
        // Removes only the file-in and file-out entries.
        reopened.ClearTransferHistory();
        Assert.Equal(["message-in", "message-out", "group-in", "group-out", "message-in", "group-in"], reopened.History.Select(h => h.Kind));
        reopened.ClearConversation("p");
        // A conversation is cleared by person id or by group id; the group entry is cleared by g
        // even though its person is other.
        reopened.ClearConversation("g");
        Assert.Equal([("other", null)], reopened.History.Select(h => (h.PersonId, h.Group?.Id)));
        // Re-adding the remaining entry before ClearHistory checks that the full clear also holds
        // after reopening.
        foreach (var entry in reopened.History) reopened.AddHistory(entry);
        reopened.ClearHistory();
        using var cleared = new LocalStore(folder);
        Assert.Empty(cleared.History);
    }

    [Fact]
    public void OnlyTheNewest2000HistoryEntriesStay()
    {
        using var store = new LocalStore(Peers.Folder());
        for (var i = 0; i < 2005; i++) store.AddHistory(Entry("file-in", i.ToString()));
        Assert.Equal(2000, store.History.Count);
        // Of entries 0 to 2004 the oldest five are dropped, leaving 5 first and 2004 last.
        Assert.Equal(("5", "2004"), (store.History[0].PersonId, store.History[^1].PersonId));
    }

    [Fact]
    public void StartFreshMovesOldDataToBackup()
    {
        var folder = Peers.Folder();
        string id;
        using (var store = new LocalStore(folder)) { id = store.Id; store.AddHistory(Entry("file-in")); }
        // Returns the folder the old data went to, which still opens as a store with the old id.
        var backup = LocalStore.StartFreshWithBackup(folder);
        using var fresh = new LocalStore(folder);
        using var old = new LocalStore(backup);
        Assert.NotEqual(id, fresh.Id);
        Assert.Empty(fresh.History);
        Assert.Equal((id, 1), (old.Id, old.History.Count));
    }

    [Fact]
    public void DataDirectoryIsExplicitPortableOrMovedOutOfTemp()
    {
        var root = Peers.Folder();
        var temp = Path.Combine(root, "Temp");
        var local = Path.Combine(root, "Local");
        // An explicit folder wins over everything else.
        Assert.Equal(Path.Combine(root, "Chosen"), DataDirectory.Resolve(Path.Combine(root, "Chosen"), temp, "Data", temp, local));
        Assert.Equal(Path.Combine(root, "App", "Data"), DataDirectory.Resolve(null, Path.Combine(root, "App"), "Data", temp, local));
        // Temp2 only shares a prefix with Temp, so it is not treated as inside it.
        Assert.Equal(Path.Combine(root, "Temp2", "Data"), DataDirectory.Resolve(null, Path.Combine(root, "Temp2"), "Data", temp, local));

        var portable = Path.Combine(temp, "unzipped", "Data");
        Directory.CreateDirectory(portable);
        foreach (var f in new[] { "identity.dat", "settings.json", "history.dat", "other.txt" }) File.WriteAllText(Path.Combine(portable, f), f);
        var official = Path.Combine(local, "MelmeVio", "ZenBeam", "Data");
        // A data folder inside temp is replaced by a fixed folder under the local root, and three
        // known files are copied; other.txt is not.
        Assert.Equal(official, DataDirectory.Resolve(null, Path.GetDirectoryName(portable)!, "Data", temp, local));
        Assert.Equal(["history.dat", "identity.dat", "settings.json"], Directory.GetFiles(official).Select(Path.GetFileName).Order());
        File.WriteAllText(Path.Combine(portable, "settings.json"), "changed");
        // A second resolve copies nothing again, so the changed portable settings do not overwrite
        // the copy.
        Assert.Equal(official, DataDirectory.Resolve(null, Path.GetDirectoryName(portable)!, "Data", temp, local));
        Assert.Equal("settings.json", File.ReadAllText(Path.Combine(official, "settings.json")));
    }
}
