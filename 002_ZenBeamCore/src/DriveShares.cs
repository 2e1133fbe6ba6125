using System.Text.Json;

namespace ZenBeam.Core;

/// <summary>A folder this computer offers over the web drive.</summary>
public record DriveShare(string Id, string Name, string Folder, bool Upload);

/// <summary>One entry in a share listing.</summary>
public record DriveEntry(string Name, string Path, bool Folder, long Size, string Share, bool Upload);

/// <summary>Folders this computer offers to the room over the web drive.</summary>
public sealed class DriveShares
{
    private readonly string file;
    private List<DriveShare> shares;
    private readonly object gate = new();
    public DriveShares(string file, bool fresh = false)
    {
        this.file = file;
        // With fresh set, any existing list is ignored and overwritten by the Save below.
        shares = fresh || !File.Exists(file) ? [] : JsonSerializer.Deserialize<List<DriveShare>>(File.ReadAllText(file)) ?? [];
        if (fresh) Save();
    }
    public DriveShare[] All { get { lock (gate) return shares.ToArray(); } }
    public void Add(string folder, bool upload)
    {
        folder = Path.GetFullPath(folder);
        if (!Directory.Exists(folder)) throw new IOException("Folder unavailable.");
        // The link check runs before the lock so filesystem access does not hold the gate.
        CheckLinks(folder);
        lock (gate)
        {
            shares.Add(new DriveShare(Guid.NewGuid().ToString("N"), new DirectoryInfo(folder).Name, folder, upload));
            Save();
        }
    }
    public void Remove(string id)
    {
        lock (gate) { shares.RemoveAll(s => s.Id == id); Save(); }
    }
    private void Save()
    {
        // Writing to a temp file then moving over the target keeps the old list intact if the
        // write fails part way.
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(shares));
        File.Move(file + ".tmp", file, true);
    }
    /// <summary>Turn a share id plus a URL path into a full path, refusing anything outside the folder.</summary>
    public string Resolve(string id, string relative, bool upload = false)
    {
        // Uses a snapshot from All, so a share removed meanwhile may still resolve once.
        var share = All.FirstOrDefault(s => s.Id == id) ?? throw new IOException("Share is no longer available.");
        if (upload && !share.Upload) throw new IOException("This share is read-only.");
        relative = relative.Replace('/', Path.DirectorySeparatorChar);
        // Rooted paths are refused before Combine(), which would otherwise discard the share folder.
        if (Path.IsPathRooted(relative)) throw new IOException("Invalid path.");
        // Each segment is validated by name, so ".." or other invalid names are refused before the
        // path is combined.
        foreach (var part in relative.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries)) BeamService.ValidateFileName(part);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(share.Folder));
        var full = Path.GetFullPath(Path.Combine(root, relative));
        // The comparison ignores case; the appended separator stops "Share2" passing as inside
        // "Share".
        if (!full.Equals(root, StringComparison.OrdinalIgnoreCase) && !full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid path.");
        // Links are checked on the resolved path and all its parents, including those above the
        // share root.
        CheckLinks(full);
        // A transfer folder is internal bookkeeping, never something to list, search, or download through.
        if (relative.Split(['/', '\\']).Any(x => x.Equals(".zenbeam-partials", StringComparison.OrdinalIgnoreCase))) throw new IOException("Internal folder.");
        return full;
    }
    /// <summary>
    /// Reject any link or junction anywhere between a share and what is asked of it. Fail-closed:
    /// if the attributes cannot be read the path is rejected rather than assumed safe.
    /// </summary>
    private static void CheckLinks(string path)
    {
        for (var d = new DirectoryInfo(path); d != null; d = d.Parent)
            if ((File.GetAttributes(d.FullName) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked folders and files cannot be shared.");
    }
}
