/*
 * Turns a flat list of cloud sync items into a catalog of local relative paths, then reads local
 * file copies back against it. Build walks each item's parent chain into a slash-separated path
 * and keeps every path under the root. It rejects names that clash when case is ignored, sorts the
 * result, and seals it with a SHA-256 key over the metadata. Validate re-runs the same invariants
 * and compares the key. VerifiedSource and AlignedRange serve later reads of the files, and every
 * failed check surfaces as an IOException through Need.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class ExplorerCatalog82
{
    public string Schema = "galrilor-explorer82-catalog";
    public const int MaxEntries = 2000;
    public string Account, Workspace, CreatedUtc, Key;
    public List<string> Directories = new List<string>();
    public List<ExplorerEntry82> Files = new List<ExplorerEntry82>();
    public int UnsupportedFiles;
    /// <summary>
    /// Where one catalog file's content lives: Temporary is the verified copy in the store (named
    /// Key-of-the-descriptor plus Kind, the extension), Final the placeholder path under the root,
    /// Key the expected SHA-256 and Size the expected length.
    /// </summary>
    public sealed class CacheEntry { public string Temporary, Final, Key, Kind; public long Size; }
    /// <summary>
    /// Two catalogs are the same list when account, workspace and the metadata Key match.
    /// </summary>
    public override bool Equals(object other) { var that = other as ExplorerCatalog82; return that != null && that.Account == Account && that.Workspace == Workspace && that.Key == Key; }
    public override int GetHashCode() { return (Key ?? "").GetHashCode(); }

    /// <summary>
    /// Callers handle one exception type for all failed checks, whatever the cause.
    /// </summary>
    public static void Need(bool value, string text) { if (!value) throw new IOException(text); }
    public static string Digest(string value)
    {
        // Lowercase hex without dashes, the same form as file.Sha256 and Key so plain string
        // equality works.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
    }
    public static string LocalPath(string root, string relative)
    {
        // An empty relative path fails, and every slash-separated segment must pass SafeName
        // before anything is combined.
        Need(!String.IsNullOrEmpty(relative) && relative.Split('/').All(SyncEngine171.SafeName), "Jalur Explorer tidak valid.");
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling such as root plus "2" from matching the prefix.
        // Case is ignored as on Windows, and the 235-character limit applies to the resolved full
        // path.
        var boundary = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Need(full.StartsWith(boundary, StringComparison.OrdinalIgnoreCase) && full.Length <= 235, "Jalur Explorer terlalu panjang atau di luar folder.");
        return full;
    }
    public string RootIdentity { get { return "galrilor-explorer82-root|" + Key; } }
    public static string FileIdentity(ExplorerEntry82 entry) { return "galrilor-explorer82-file|" + CloudCache78.Key(entry.File); }
    public static FileStream VerifiedSource(string path, CloudFile78 file, CancellationToken stop)
    {
        // Metadata, link and cancellation checks all run before the file is opened.
        CloudCache78.Validate(file); SyncEngine171.NoLinks(path); stop.ThrowIfCancellationRequested();
        var stream = new FileStream(path, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read);
        try {
            // Size is compared first, so a wrong length fails without hashing the whole file.
            Need(stream.Length == file.Size, "Ukuran isi Explorer berbeda.");
            // Hashing streams in 64 KB blocks with a cancellation check between blocks, and the
            // empty final block completes the digest.
            using (var sha = SHA256.Create()) { var b = new byte[65536]; int n; while ((n = stream.Read(b, 0, b.Length)) > 0) { stop.ThrowIfCancellationRequested(); sha.TransformBlock(b, 0, n, b, 0); } sha.TransformFinalBlock(new byte[0], 0, 0); Need(BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant() == file.Sha256, "Checksum isi Explorer berbeda."); }
            // The caller owns the returned stream, positioned at zero; on any failure it is
            // disposed before the rethrow.
            stop.ThrowIfCancellationRequested(); stream.Position = 0; return stream;
        } catch { stream.Dispose(); throw; }
    }
    public static long[] AlignedRange(long size, long offset, long length)
    {
        Need(size >= 0 && offset >= 0 && length > 0 && offset <= size && length <= Int64.MaxValue - offset, "Rentang baca Explorer tidak valid.");
        // Example: size 10000, offset 5000, length 100 gives start 4096 and end 5100, which rounds
        // up to 8192, so the result is {4096, 4096}.
        long start = offset / 4096 * 4096, end = Math.Min(size, offset + length);
        // An end that reaches the file size is not padded past it. An offset equal to the size
        // leaves end equal to offset and fails below.
        if (end < size) end = Math.Min(size, checked((end + 4095) / 4096 * 4096));
        Need(end > offset, "Rentang baca Explorer kosong.");
        return new[] { start, end - start };
    }
public static ExplorerCatalog82 Build(IEnumerable<SyncItem171> source, string account, string workspace, string root) {
        Need(!String.IsNullOrWhiteSpace(account) && account.Length <= 320 && !String.IsNullOrWhiteSpace(workspace) && workspace.Length <= 180, "Akun Explorer belum lengkap.");
        // At most one item beyond the limit is read, so an oversized source is detected without
        // enumerating all of it.
        var items = source.Take(MaxEntries + 1).ToArray(); Need(items.Length <= MaxEntries, "Daftar Explorer dibatasi 2.000 entri. Gunakan File saya untuk workspace ini.");
        var by = new Dictionary<string,SyncItem171>(StringComparer.Ordinal); foreach (var it in items) { Need(it != null && !String.IsNullOrWhiteSpace(it.Id) && it.Id.Length <= 180 && !by.ContainsKey(it.Id) && SyncEngine171.SafeName(it.Name), "Identitas atau nama pada daftar cloud tidak cocok untuk Explorer."); by.Add(it.Id, it); }
        var paths = new Dictionary<string,string>(StringComparer.Ordinal); var collision = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var it in items) {
            // The loop prepends names while climbing to the top. The seen set stops cycles and
            // caps depth at 64, and each parent must exist and be a folder.
            var seen = new HashSet<string>(); var parts = new List<string>(); for (var cur = it; cur != null; ) { Need(seen.Add(cur.Id) && seen.Count <= 64, "Siklus atau kedalaman folder cloud tidak didukung."); parts.Insert(0, cur.Name); if (String.IsNullOrEmpty(cur.Parent)) break; SyncItem171 parent; Need(by.TryGetValue(cur.Parent, out parent) && parent.Folder, "Induk folder cloud tidak tersedia."); cur = parent; }
            // LocalPath is called here only for its checks. The case-insensitive set makes "A/b"
            // and "a/B" collide.
            var rel = String.Join("/", parts); LocalPath(root, rel); Need(collision.Add(rel), "Nama cloud bertabrakan pada Windows: " + rel); paths.Add(it.Id, rel);
        }
        // The round-trip "o" format matches the RoundtripKind parse in Validate.
        var catalog = new ExplorerCatalog82 { Account = account, Workspace = workspace, CreatedUtc = DateTime.UtcNow.ToString("o") };
        // Folders are always listed. Files that are not ready, cannot be opened, or exceed 512 MiB
        // are only counted.
        foreach (var it in items) if (it.Folder) catalog.Directories.Add(paths[it.Id]);
        else if (it.State != "ready" || !CloudCache78.CanOpen(it.Name) || it.Size > 512L * 1024 * 1024) catalog.UnsupportedFiles++;
        else { var cf = new CloudFile78 { Origin = "https://my.galrilor.example", Account = account, Workspace = workspace, Id = it.Id, Name = it.Name, Version = it.Version, Size = it.Size, Sha256 = it.Hash }; CloudCache78.Validate(cf); catalog.Files.Add(new ExplorerEntry82 { RelativePath = paths[it.Id], File = cf }); }
        // Sorting by depth puts every parent before its children. Ordinal ordering makes Key the
        // same for the same content.
        catalog.Directories = catalog.Directories.OrderBy(x => x.Count(c => c == '/')).ThenBy(x => x, StringComparer.Ordinal).ToList();
        catalog.Files = catalog.Files.OrderBy(x => x.RelativePath, StringComparer.Ordinal).ToList(); catalog.Key = catalog.ComputeKey(); catalog.Validate(root); return catalog;
    }
    /// <summary>
    /// CreatedUtc is left out, so rebuilding identical content yields an identical key.
    /// </summary>
    public string ComputeKey() { return Digest(new JavaScriptSerializer().Serialize(new object[] { Schema, Account, Workspace, Directories, Files.Select(x => new[] { x.RelativePath, CloudCache78.Key(x.File) }).ToArray(), UnsupportedFiles })); }
    public void Validate(string root)
    {
        Need(Schema == "galrilor-explorer82-catalog" && !String.IsNullOrWhiteSpace(Account) && Account.Length <= 320 && !String.IsNullOrWhiteSpace(Workspace) && Workspace.Length <= 180 && Directories != null && Files != null && Directories.Count + Files.Count + UnsupportedFiles <= MaxEntries && UnsupportedFiles >= 0, "Katalog Explorer tidak valid.");
        DateTime created; Need(DateTime.TryParse(CreatedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out created), "Tanggal katalog tidak valid.");
        var folders = new HashSet<string>(Directories, StringComparer.OrdinalIgnoreCase); var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var ids = new HashSet<string>(StringComparer.Ordinal);
        // Folders and files share the paths set, so a file cannot reuse a folder's path. An empty
        // parent means a top-level entry.
        foreach (var d in Directories) { LocalPath(root, d); Need(paths.Add(d), "Folder Explorer berulang."); var parent = SyncEngine171.ParentPath(d); Need(parent == "" || folders.Contains(parent), "Induk Explorer hilang."); }
        // The stored file name must equal the last segment of its path, and file ids must be
        // unique.
        foreach (var e in Files) { Need(e != null && e.File != null, "Entri Explorer kosong."); CloudCache78.Validate(e.File); LocalPath(root, e.RelativePath); Need(paths.Add(e.RelativePath) && ids.Add(e.File.Id) && e.File.Account == Account && e.File.Workspace == Workspace && e.File.Name == SyncEngine171.FileName(e.RelativePath), "Identitas atau nama katalog Explorer berbeda."); var parent = SyncEngine171.ParentPath(e.RelativePath); Need(parent == "" || folders.Contains(parent), "Induk file Explorer hilang."); }
        // The key is compared last, after every structural check has passed.
        Need(Key == ComputeKey(), "Checksum metadata Explorer berbeda.");
    }
}
