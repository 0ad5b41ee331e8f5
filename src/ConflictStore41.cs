/*
 * Keeps a per-folder JSON journal of sync conflicts, where a file changed both locally and on the
 * server. Preserve moves a snapshot of the local file to a uniquely named sibling copy and records
 * both hashes. Resolve later either leaves the current file as it is or writes the copy's content
 * back over it. Every change runs Lock, then Read, then Save, so the journal is re-read and
 * re-checked under an exclusive lock file before each write. TextPreview shows the start of known
 * text types so the two versions can be compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public static class ConflictStore41 {
    /// <summary>
    /// Cap of 1 MiB (1,048,576 bytes). It is applied both to the file size before parsing and to
    /// the serializer's JSON length, so Read and Save agree on what fits.
    /// </summary>
    const int Limit = 1024 * 1024;
    static string Journal(SyncPair171 pair) { return Path.Combine(pair.LocalRoot, ".galrilor-conflicts41.json"); }
    static void Need(bool value, string message) { if (!value) throw new IOException(message); }
    /// <summary>
    /// Returns the open lock stream, which callers hold in a using block. Because it is opened with
    /// FileShare.None, a second Preserve or Resolve on the same folder fails to open it until the
    /// first one disposes it, rather than waiting.
    /// </summary>
    static FileStream Lock(SyncPair171 pair) {
        SyncEngine171.ValidateRoot(pair);
        string lock_path = Path.Combine(pair.LocalRoot, ".galrilor-conflicts41.lock");
        SyncEngine171.NoLinks(lock_path);
        return new FileStream(lock_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    /// <summary>
    /// Accepts only 64 lowercase hex characters; null counts as empty and fails, and uppercase hex
    /// is rejected, so hashes elsewhere can be compared with plain string equality.
    /// </summary>
    static bool Hash(string value) { return Regex.IsMatch(value ?? "", "^[a-f0-9]{64}$"); }
    /// <summary>
    /// Returns an empty journal for the pair when none exists yet. Otherwise every record must pass
    /// the checks below or the whole journal is refused with IOException, so callers never get a
    /// partly valid list.
    /// </summary>
    public static ConflictJournal41 Read(SyncPair171 pair) {
        SyncEngine171.ValidateRoot(pair);
        var path = Journal(pair);
        SyncEngine171.NoLinks(path);
        if (!File.Exists(path)) return new ConflictJournal41 { PairId = pair.PairId };
        Need(new FileInfo(path).Length <= Limit, "Daftar konflik terlalu besar; file tetap disimpan.");
        var value = new JavaScriptSerializer { MaxJsonLength = Limit }.Deserialize<ConflictJournal41>(File.ReadAllText(path, Encoding.UTF8));
        // Schema and PairId must match, which keeps a journal from another folder pair from being
        // used here; the 1000-record ceiling is the same one Preserve enforces before adding.
        Need(value != null && value.Schema == "galrilor-conflicts41" && value.PairId == pair.PairId && value.Records != null && value.Records.Count <= 1000, "Daftar konflik tidak cocok dengan pasangan folder.");
        var ids = new HashSet<string>();
        foreach (var item in value.Records) {
            // Ids must be 32 lowercase hex characters, the Guid "N" form Preserve writes.
            // HashSet.Add returns false for a repeat, so a duplicate id fails, which keeps
            // Resolve's SingleOrDefault lookup unambiguous.
            Need(item != null && Regex.IsMatch(item.Id ?? "", "^[a-f0-9]{32}$") && ids.Add(item.Id) && Hash(item.LocalHash) && Hash(item.RemoteHash) && item.RemoteVersion > 0, "Rekaman konflik tidak valid.");
            // The returned paths are discarded; only a throw from LocalPath rejects an Original or
            // Copy.
            SyncEngine171.LocalPath(pair.LocalRoot, item.Original); SyncEngine171.LocalPath(pair.LocalRoot, item.Copy);
            // A copy differing from the original only in letter case would name the same file on
            // the usual case-insensitive Windows file system.
            Need(!string.Equals(item.Original, item.Copy, StringComparison.OrdinalIgnoreCase), "Lokasi salinan konflik tidak valid.");
            Need(new[] {"OPEN", "KEEP_CURRENT", "LOCAL_CHOICE_PENDING_SYNC"}.Contains(item.Status), "Status konflik tidak dikenal.");
        }
        return value;
    }
    /// <summary>
    /// Writes to a temp file with a random name, flushes it to disk, then swaps it in with
    /// File.Replace, or with File.Move when no journal exists yet. A crash therefore leaves either
    /// the old or the new journal in place. The finally removes the temp file whenever the swap did
    /// not consume it.
    /// </summary>
    static void Save(SyncPair171 pair, ConflictJournal41 value) {
        var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = Limit }.Serialize(value));
        // Checked before anything is written, so a full journal leaves the existing file
        // untouched.
        Need(bytes.Length <= Limit, "Daftar konflik penuh; salinan tetap dipertahankan.");
        var path = Journal(pair); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; SyncEngine171.NoLinks(path);
        try {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Returns true when a new copy was made and recorded. Returns false when an OPEN record
    /// already matches this path, local hash, remote id, remote hash and version, so repeating a
    /// sync cycle on the same conflict does not make a second copy.
    /// </summary>
    public static bool Preserve(SyncPair171 pair, string relative, string expectedLocal, SyncItem171 remote) {
        using (Lock(pair)) {
            var journal = Read(pair);
            Need(Hash(expectedLocal) && remote != null && Hash(remote.Hash) && remote.Version > 0, "Identitas konflik belum lengkap.");
            var existing = journal.Records.LastOrDefault(x => x.Status == "OPEN" && x.Original == relative && x.LocalHash == expectedLocal && x.RemoteHash == remote.Hash && x.RemoteId == remote.Id && x.RemoteVersion == remote.Version);
            if (existing != null) {
                var expected = SyncEngine171.LocalPath(pair.LocalRoot, existing.Copy);
                // The earlier copy must still exist with the recorded local hash; otherwise this
                // throws instead of returning false.
                Need(File.Exists(expected) && SyncEngine171.HashFile(expected) == existing.LocalHash, "Salinan konflik sebelumnya berubah/hilang; periksa sebelum melanjutkan.");
                return false;
            }
            Need(journal.Records.Count < 1000, "Daftar konflik penuh; file asli tetap dipertahankan.");
            var name = SyncEngine171.FileName(relative); var stem = Path.GetFileNameWithoutExtension(name); var ext = Path.GetExtension(name);
            // Trimming the stem to 65 and the extension to 20 characters bounds the name length.
            // For "laporan.txt" both parts stay whole, and the UTC time plus the first 8 hex
            // digits of a new Guid go before ".txt", so two copies made in the same second still
            // differ.
            if (stem.Length > 65) stem = stem.Substring(0, 65); if (ext.Length > 20) ext = ext.Substring(0, 20);
            var copy = stem + " (konflik PC " + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + " " + Guid.NewGuid().ToString("N").Substring(0, 8) + ")" + ext;
            // ParentPath returning "" means the file sits at the root, so no "/" is prefixed;
            // relative paths use forward slashes.
            var parent = SyncEngine171.ParentPath(relative); var copyRelative = parent == "" ? copy : parent + "/" + copy;
            // Snapshot yields a separate file along with the hash of what it captured. The check
            // below therefore covers the exact bytes that get moved, not the live file, which may
            // still be changing.
            var destination = SyncEngine171.LocalPath(pair.LocalRoot, copyRelative); string local; var snapshot = SyncEngine171.Snapshot(pair.LocalRoot, relative, out local);
            try {
                Need(local == expectedLocal, "File lokal berubah saat membuat salinan konflik; dicoba pada siklus berikutnya.");
                File.Move(snapshot, destination);
                journal.Records.Add(new ConflictRecord41 { Id = Guid.NewGuid().ToString("N"), Original = relative, Copy = copyRelative, LocalHash = local, RemoteHash = remote.Hash, RemoteId = remote.Id, RemoteVersion = remote.Version, CreatedUtc = DateTime.UtcNow.ToString("o") });
                // The finally deletes the snapshot only when it was not moved, that is, when the
                // hash check or the move threw.
                Save(pair, journal); return true;
            } finally { if (File.Exists(snapshot)) File.Delete(snapshot); }
        }
    }
    /// <summary>
    /// Works only on OPEN records, and only while the original still holds the remote content and
    /// the copy still holds the local content. With useCopy false the record is marked KEEP_CURRENT
    /// and no files change. With useCopy true a snapshot of the copy goes through CommitDownload at
    /// the original's path, and the record is marked LOCAL_CHOICE_PENDING_SYNC.
    /// </summary>
    public static ConflictRecord41 Resolve(SyncPair171 pair, string id, bool useCopy) {
        using (Lock(pair)) {
            var journal = Read(pair); var record = journal.Records.SingleOrDefault(x => x.Id == id);
            Need(record != null && record.Status == "OPEN", "Konflik sudah dipilih atau tidak lagi tersedia.");
            var original = SyncEngine171.LocalPath(pair.LocalRoot, record.Original); var copy = SyncEngine171.LocalPath(pair.LocalRoot, record.Copy);
            Need(File.Exists(original) && File.Exists(copy), "Salah satu file hilang; tidak ada file yang diganti.");
            Need(SyncEngine171.HashFile(original) == record.RemoteHash && SyncEngine171.HashFile(copy) == record.LocalHash, "Isi file berubah sejak konflik tercatat. Bandingkan perubahan terbaru di folder.");
            if (useCopy) {
                string local; var snapshot = SyncEngine171.Snapshot(pair.LocalRoot, record.Copy, out local);
                try {
                    Need(local == record.LocalHash, "Salinan konflik berubah saat dipilih.");
                    // CommitDownload receives the remote hash the original is expected to have.
                    // Its returned path must hash to that value, and only that path's file name is
                    // stored in Retained.
                    var retained = SyncEngine171.CommitDownload(pair.LocalRoot, record.Original, snapshot, record.RemoteHash);
                    Need(retained != null && SyncEngine171.HashFile(retained) == record.RemoteHash, "Perubahan bersamaan dipertahankan di Riwayat lokal; periksa sebelum melanjutkan sinkronisasi.");
                    record.Retained = Path.GetFileName(retained); record.Status = "LOCAL_CHOICE_PENDING_SYNC";
                } finally { if (File.Exists(snapshot)) File.Delete(snapshot); }
            } else record.Status = "KEEP_CURRENT";
            // ResolvedUtc uses the round-trip "o" format, like CreatedUtc.
            record.ResolvedUtc = DateTime.UtcNow.ToString("o"); Save(pair, journal); return record;
        }
    }
    /// <summary>
    /// Takes no lock and does not consult the journal; the extension list alone decides whether the
    /// file is read, and at most its first 65,536 bytes are read.
    /// </summary>
    public static string TextPreview(SyncPair171 pair, string relative) {
        SyncEngine171.ValidateRoot(pair); var path = SyncEngine171.LocalPath(pair.LocalRoot, relative);
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (!new[] {".txt", ".md", ".json", ".csv", ".log", ".ini", ".yaml", ".yml", ".xml", ".cs", ".py", ".js", ".html"}.Contains(extension))
            return "Pratinjau teks tidak tersedia untuk jenis file ini. Gunakan Buka folder.";
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            // The loop is needed because FileStream.Read may return fewer bytes than requested; it
            // stops at end of file or when the buffer is full. An empty file gives a zero-length
            // buffer and an empty preview.
            var buffer = new byte[(int)Math.Min(stream.Length, 64 * 1024)]; var read = 0; int now;
            while (read < buffer.Length && (now = stream.Read(buffer, read, buffer.Length - read)) > 0) read += now;
            // A zero byte is taken as binary content. Other invalid UTF-8, including a character
            // split at the 64 KB cut, is not rejected and decodes as replacement characters.
            if (buffer.Take(read).Any(b => b == 0)) return "File ini bukan teks UTF-8 yang dapat ditampilkan.";
            var text = Encoding.UTF8.GetString(buffer, 0, read);
            // The notice is added only when the file is longer than the buffer, so a file of
            // exactly 65,536 bytes gets none.
            return text + (stream.Length > 64 * 1024 ? "\r\n\r\n[Pratinjau dibatasi 64 KB]" : "");
        }
    }
}
