/*
 * Tests DriveShares keeping its list and resolving paths inside a share, and FolderPackage zipping
 * a folder. Through the Shared helper, a second service browses, takes thumbnails, downloads from
 * and uploads to B's shares. DriveShares reloads its list from the file when built, so a new
 * instance over the same path checks what was saved.
 */
using System.IO.Compression;
using System.Text;
using ZenBeam.Core;

namespace ZenBeam.Tests;

public class DriveTests
{
    [Fact]
    public void SharesAreAddedSavedAndRemoved()
    {
        var folder = Peers.Folder();
        var list = Path.Combine(folder, "shares.json");
        var photos = Directory.CreateDirectory(Path.Combine(folder, "Photos")).FullName;
        var shares = new DriveShares(list);
        shares.Add(photos, true);
        shares.Add(Peers.Folder(), false);
        var saved = new DriveShares(list).All;
        Assert.Equal(shares.All, saved);
        // The share takes its name from the folder and keeps the full path and the upload flag
        // given to Add.
        Assert.Equal(new DriveShare(saved[0].Id, "Photos", photos, true), saved[0]);
        Directory.CreateDirectory(Path.Combine(photos, "a"));
        Assert.Equal(Path.Combine(photos, "a"), shares.Resolve(saved[0].Id, "a"));
        shares.Remove(saved[0].Id);
        Assert.Equal([saved[1]], new DriveShares(list).All);
        // fresh: true starts from an empty list, and the next line shows it also leaves the saved
        // file empty.
        Assert.Empty(new DriveShares(list, fresh: true).All);
        Assert.Empty(new DriveShares(list).All);
    }

    [Fact]
    public void UnsafePathsAndReadOnlyUploadsAreRefused()
    {
        var folder = Peers.Folder();
        var shares = new DriveShares(Path.Combine(folder, "shares.json"));
        // The share holds the internal .zenbeam-partials folder and, next line, a symbolic link,
        // so each refusal below has something real to hit.
        var share = Directory.CreateDirectory(Path.Combine(folder, "Share", ".zenbeam-partials")).Parent!.FullName;
        Directory.CreateSymbolicLink(Path.Combine(share, "link"), Peers.Folder());
        shares.Add(share, false);
        var id = shares.All[0].Id;
        // Each relative path with the exact message Resolve must throw: leaving the share, an
        // absolute path, a link, and the internal folder.
        foreach (var (path, error) in new[] { ("../Share2", "Unsafe or unsupported filename."), ("/etc", "Invalid path."), ("link", "Linked folders and files cannot be shared."), (".zenbeam-partials", "Internal folder.") })
            Assert.Equal(error, Assert.Throws<IOException>(() => shares.Resolve(id, path)).Message);
        Assert.Equal("This share is read-only.", Assert.Throws<IOException>(() => shares.Resolve(id, "", upload: true)).Message);
        Assert.Throws<IOException>(() => shares.Resolve("gone", ""));
        // A link is refused as a share root too, not only inside one.
        Assert.Throws<IOException>(() => shares.Add(Path.Combine(share, "link"), true));
    }

    [Fact]
    public async Task FolderPackageKeepsTheTreeAndLeavesOutPartialsAndTheExcludedFolder()
    {
        var folder = Peers.Folder();
        var source = Path.Combine(folder, "Project");
        foreach (var dir in new[] { "empty", "docs", ".zenbeam-partials", "staging" }) Directory.CreateDirectory(Path.Combine(source, dir));
        File.WriteAllText(Path.Combine(source, "docs", "read.me"), "hello");
        File.WriteAllText(Path.Combine(source, ".zenbeam-partials", "x.partial"), "half");
        File.WriteAllText(Path.Combine(source, "staging", "out.zip"), "zip");
        var zip = Path.Combine(folder, "Project.zip");
        // The third argument names a folder to leave out; here it is the staging folder inside the
        // source, which holds a zip of its own.
        await FolderPackage.Create(source, zip, Path.Combine(source, "staging"), CancellationToken.None);
        using var archive = ZipFile.OpenRead(zip);
        // Entries sit under the source folder's name, folders get their own entries so the empty
        // one survives, and ordinal order makes the comparison stable.
        Assert.Equal(["Project/", "Project/docs/", "Project/docs/read.me", "Project/empty/"], archive.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
        Assert.Equal("hello", new StreamReader(archive.GetEntry("Project/docs/read.me")!.Open()).ReadToEnd());
        // The same call with the parent of the source as the excluded folder must fail.
        await Assert.ThrowsAsync<IOException>(() => FolderPackage.Create(source, zip, folder, CancellationToken.None));
    }

    /// <summary>B offers a read-only folder with 150 files and a subfolder, and an upload folder.</summary>
    static async Task<(Pair Pair, string Library, DriveEntry ReadOnly, DriveEntry Upload)> Shared()
    {
        var pair = await Pair.Connect();
        var folder = Peers.Folder();
        var library = Directory.CreateDirectory(Path.Combine(folder, "Library")).FullName;
        // Names are zero-padded to three digits, so book149.txt holds "Book 149", eight bytes, as
        // the browse test expects.
        for (var i = 0; i < 150; i++) File.WriteAllText(Path.Combine(library, $"book{i:000}.txt"), "Book " + i);
        Directory.CreateDirectory(Path.Combine(library, "Album"));
        File.WriteAllText(Path.Combine(library, "Album", "song.txt"), "la la");
        var inbox = Directory.CreateDirectory(Path.Combine(folder, "Inbox")).FullName;
        pair.ServiceB.Shares = new DriveShares(Path.Combine(folder, "shares.json"));
        pair.ServiceB.Shares.Add(library, false);
        pair.ServiceB.Shares.Add(inbox, true);
        // The thumbnail text names the file, so the caller can tell the bytes were made on B.
        pair.ServiceB.Thumbnail = path => Encoding.UTF8.GetBytes("thumb of " + Path.GetFileName(path));
        // Browsing without a share lists the share roots.
        var roots = await pair.ServiceA.BrowseDrive(pair.ToB);
        return (pair, library, roots.Single(r => r.Name == "Library"), roots.Single(r => r.Name == "Inbox"));
    }

    [Fact]
    public async Task BrowseListsShareRootsThenPagesOf100()
    {
        var (pair, _, library, inbox) = await Shared();
        await using var _ = pair;
        Assert.Equal((true, false, true), (library.Folder, library.Upload, inbox.Upload));
        var first = await pair.ServiceA.BrowseDrive(pair.ToB, library.Share);
        // 151 entries (150 files and Album) split into a page of 100 and a page of 51.
        var second = await pair.ServiceA.BrowseDrive(pair.ToB, library.Share, page: 1);
        Assert.Equal(100, first.Length);
        Assert.Equal(new DriveEntry("Album", "Album", true, 0, library.Share, false), first[0]);
        Assert.Equal(new DriveEntry("book149.txt", "book149.txt", false, 8, library.Share, false), second[^1]);
        Assert.Equal(51, second.Length);
        // Paths inside a share use a forward slash and start from the share root.
        Assert.Equal([new DriveEntry("song.txt", "Album/song.txt", false, 5, library.Share, false)], await pair.ServiceA.BrowseDrive(pair.ToB, library.Share, "Album"));
    }

    [Fact]
    public async Task ThumbnailComesFromTheServingSide()
    {
        var (pair, _, library, _) = await Shared();
        await using var _ = pair;
        var song = (await pair.ServiceA.BrowseDrive(pair.ToB, library.Share, "Album"))[0];
        Assert.Equal("thumb of song.txt", Encoding.UTF8.GetString(await pair.ServiceA.GetThumbnail(pair.ToB, song)));
    }

    [Fact]
    public async Task DownloadBringsAFileOrAFolderAsZip()
    {
        var (pair, _, library, _) = await Shared();
        await using var _ = pair;
        // FileReceived fires on A for downloads; Take blocks until each path arrives.
        var received = new System.Collections.Concurrent.BlockingCollection<string>();
        pair.ServiceA.FileReceived += (from, path) => received.Add(path);
        var entries = await pair.ServiceA.BrowseDrive(pair.ToB, library.Share);
        await pair.ServiceA.DownloadDrive(pair.ToB, entries.Single(e => e.Name == "book007.txt"));
        Assert.Equal("Book 7", File.ReadAllText(received.Take()));
        // A folder arrives packed as a zip named after it, with entries under the folder's name.
        await pair.ServiceA.DownloadDrive(pair.ToB, entries.Single(e => e.Name == "Album"));
        var zip = received.Take();
        Assert.Equal("Album.zip", Path.GetFileName(zip));
        using var archive = ZipFile.OpenRead(zip);
        Assert.Equal("la la", new StreamReader(archive.GetEntry("Album/song.txt")!.Open()).ReadToEnd());
    }

    [Fact]
    public async Task UploadLandsInTheShareAndReadOnlySharesRefuseIt()
    {
        var (pair, library, readOnly, inbox) = await Shared();
        await using var _ = pair;
        var file = Peers.File(Peers.Folder(), "report.pdf", 5000);
        // An empty path puts the file at the share root.
        await pair.ServiceA.UploadDrive(pair.ToB, inbox.Share, "", file);
        var landed = Path.Combine(pair.ServiceB.Shares!.All.Single(s => s.Id == inbox.Share).Folder, "report.pdf");
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(landed));
        Assert.Contains("read-only", (await Assert.ThrowsAsync<IOException>(() => pair.ServiceA.UploadDrive(pair.ToB, readOnly.Share, "", file))).Message);
        // The refused upload leaves nothing in the read-only share's folder.
        Assert.False(File.Exists(Path.Combine(library, "report.pdf")));
    }
}
