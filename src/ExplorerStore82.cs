/*
 * The local content store behind the read-only Explorer list. ExplorerEntry82 is one catalog file (its
 * slash-separated relative path and cloud descriptor). Each file's content is kept once under
 * <explorer folder>\store82 as <cache key><extension>; the Connection describes it with an
 * ExplorerCatalog82.CacheEntry. Validate hands back a stored copy only when its length and SHA-256
 * still match, and Download fetches into a .new file beside it, checks length and checksum, and only
 * then moves it into place, so Explorer is never served partial or wrong bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

public sealed class ExplorerEntry82 {
    public string RelativePath;
    public CloudFile78 File;
}

public static class ExplorerStore82 {
    static string Sha(string path) { using (var sha = SHA256.Create()) using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Returns temporary when it is a plain file named for kind with exactly size bytes whose SHA-256 is
    /// key; otherwise null, so the caller downloads again.
    /// </summary>
    public static string Validate(string temporary, string key, string kind, long size) {
        SyncEngine171.NoLinks(temporary);
        if (!File.Exists(temporary) || !string.Equals(Path.GetExtension(temporary), kind, StringComparison.OrdinalIgnoreCase) || new FileInfo(temporary).Length != size) return null;
        return Sha(temporary) == key ? temporary : null;
    }
    /// <summary>
    /// fetch writes the content to the path it is given, which does not exist yet. The result is
    /// checked against the entry before it replaces any older copy; progress receives the bytes held
    /// and the expected total.
    /// </summary>
    public static async Task<string> Download(ExplorerCatalog82.CacheEntry cache, Func<string, CancellationToken, Task> fetch, Action<long, long> progress, Action<string> note, CancellationToken stop) {
        var folder = Path.GetDirectoryName(cache.Temporary); SyncEngine171.NoLinks(folder); Directory.CreateDirectory(folder);
        var incoming = cache.Temporary + ".new"; SyncEngine171.NoLinks(incoming);
        if (File.Exists(incoming)) File.Delete(incoming);
        try {
            progress(0, cache.Size);
            await fetch(incoming, stop).ConfigureAwait(false);
            stop.ThrowIfCancellationRequested();
            ExplorerCatalog82.Need(File.Exists(incoming) && new FileInfo(incoming).Length == cache.Size, "Ukuran isi Explorer berbeda.");
            ExplorerCatalog82.Need(Sha(incoming) == cache.Key, "Checksum isi Explorer berbeda.");
            if (File.Exists(cache.Temporary)) File.Delete(cache.Temporary);
            File.Move(incoming, cache.Temporary);
            progress(cache.Size, cache.Size); note("Isi Explorer terverifikasi: " + Path.GetFileName(cache.Final));
            return cache.Temporary;
        } finally { if (File.Exists(incoming)) File.Delete(incoming); }
    }
}
