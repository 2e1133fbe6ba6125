/*
 * Writes a folder into a new zip file, placing every entry under one top-level directory named
 * after the source folder. Entries are listed lazily and recursively; each path is filtered, then
 * written as a directory entry or as a file entry whose contents are copied before the next file
 * is opened.
 */
using System.IO.Compression;

namespace ZenBeam.Core;

/// <summary>
/// Builds an ordinary zip from a folder.
/// </summary>
public static class FolderPackage
{
    /// <summary>
    /// Streams every file under source into target as a zip, one reader at
    /// a time. Reparse points, partial-transfer folders and the excluded
    /// directory are never included.
    /// </summary>
    public static async Task Create(
        string source,
        string target,
        string excludedDirectory,
        CancellationToken ct)
    {
        string root = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        // The trailing separator makes the prefix test match only real children, so an excluded
        // "out" does not also drop a sibling "output".
        string excluded = Path.GetFullPath(excludedDirectory).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            IgnoreInaccessible = false
        };
        string parentName = new DirectoryInfo(source).Name;

        // CreateNew throws if the target already exists.
        await using var output = new FileStream(target, FileMode.CreateNew,
            FileAccess.Write, FileShare.None, 128 * 1024,
            FileOptions.Asynchronous);
        // The archive is disposed before the output stream, so the zip's closing records are
        // written while the stream is still open.
        using var archive = new ZipArchive(output, ZipArchiveMode.Create, true);
        archive.CreateEntry(parentName + "/");
        foreach (string path in Directory.EnumerateFileSystemEntries(
                     root, "*", options))
        {
            ct.ThrowIfCancellationRequested();
            string full = Path.GetFullPath(path);
            string entryName = parentName + "/" +
                Path.GetRelativePath(root, full).Replace('\\', '/');
            // The Equals test catches the excluded directory's own path, which lacks the trailing
            // separator.
            if (Path.GetRelativePath(root, full)
                    .Split(Path.DirectorySeparatorChar)
                    .Contains(".zenbeam-partials")
                || full.StartsWith(excluded,
                    StringComparison.OrdinalIgnoreCase)
                || full.Equals(excluded.TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Directories get their own entries so that empty folders still appear in the zip.
            if (Directory.Exists(full))
            {
                archive.CreateEntry(entryName + "/");
                continue;
            }
            ZipArchiveEntry entry = archive.CreateEntry(
                entryName, CompressionLevel.Fastest);
            await using var input = new FileStream(
                full, FileMode.Open, FileAccess.Read, FileShare.Read,
                128 * 1024, FileOptions.Asynchronous);
            await using Stream content = entry.Open();
            await input.CopyToAsync(content, ct);
        }
    }
}
