/*
 * Maps a drive letter to one app-owned Files folder and records that mapping in drive84.json under
 * the per-user data root, so it can be checked or removed later. Mount validates the folder,
 * clears any earlier mapping through Cleanup, saves a new record and then adds the mapping through
 * the host. Cleanup removes the mapping only when its exact target is present, and deletes the
 * record only after the mapping is gone. IsCurrent confirms that a given drive, folder and binding
 * still match both the record and the live mapping.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Owner is 32 hex characters, Letter one of D to Z, Binding 64 hex characters, Icon non-empty, and
/// Directory an app-owned Files folder; Validate rejects any other record.
/// </summary>
public sealed class DriveState84 {
    public string Owner, Letter, Directory, Binding, Icon;
    public string Schema = "galrilor-drive84-v1";
}

public sealed class DriveMount84 {
    /// <summary>
    /// Tried in this order, with A to C never used; if D and E are taken, Mount returns F:\.
    /// </summary>
    public const string Letters = "DEFGHIJKLMNOPQRSTUVWXYZ";
    readonly string root, index;
    readonly IDriveHost84 host;
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// The record path is always &lt;dataRoot&gt;\drive84.json.
    /// </summary>
    public DriveMount84(string dataRoot, IDriveHost84 native) { root = Path.GetFullPath(dataRoot); index = Path.Combine(root, "drive84.json"); host = native; }
    public static DriveMount84 ForUser() { return new DriveMount84(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galrilor170"), new WindowsDriveHost84()); }

    /// <summary>
    /// Walks from the resolved path up to its drive root and throws if any existing item on the way
    /// is a reparse point; missing items are skipped.
    /// </summary>
    public static void NoLinks(string path) {
        for (var item = new DirectoryInfo(Path.GetFullPath(path)); item != null; item = item.Parent)
            if ((Directory.Exists(item.FullName) || File.Exists(item.FullName)) && (File.GetAttributes(item.FullName) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Jalur drive GalriLor berupa tautan.");
    }
    /// <summary>
    /// Mappings are compared in this prefixed form, so Cleanup and IsCurrent match host targets
    /// against the same text Mount added.
    /// </summary>
    public static string NativeTarget(string folder) {
        return @"\??\" + folder;
    }
    static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Accepts only an already-full path ending in Files whose parent is a 32-hex folder directly
    /// under &lt;root&gt;\explorer82 or &lt;root&gt;\mirror87, for example
    /// &lt;root&gt;\explorer82\&lt;32 hex&gt;\Files.
    /// </summary>
    public void ValidateDirectory(string directory) {
        if (string.IsNullOrEmpty(directory) || !Path.IsPathRooted(directory)) throw new IOException("Lokasi drive belum valid.");
        var full = Path.GetFullPath(directory);
        var parent = Path.GetDirectoryName(full);
        var ordinary = parent != null && Same(Path.GetDirectoryName(parent), Path.Combine(root, "explorer82"));
        var mirror = parent != null && Same(Path.GetDirectoryName(parent), Path.Combine(root, "mirror87"));
        if (!Same(full, directory) || Path.GetFileName(full) != "Files"
            || (!ordinary && !mirror) || !Regex.IsMatch(Path.GetFileName(parent), @"\A[0-9a-f]{32}\z"))
            throw new IOException("Lokasi drive bukan folder milik GalriLor.");
        // Mirror folders are link-checked from Files itself, ordinary ones from the parent upward.
        NoLinks(mirror ? full : parent);
    }
    private void Validate(DriveState84 state) {
        if (state == null || state.Schema != "galrilor-drive84-v1" || state.Letter == null || state.Letter.Length != 1
            || !Letters.Contains(state.Letter) || state.Owner == null || !Regex.IsMatch(state.Owner, @"\A[0-9a-f]{32}\z")
            || state.Binding == null || !Regex.IsMatch(state.Binding, @"\A[0-9a-f]{64}\z") || string.IsNullOrEmpty(state.Icon))
            throw new IOException("Catatan drive GalriLor tidak valid; catatan tetap disimpan.");
        ValidateDirectory(state.Directory);
    }
    /// <summary>
    /// Returns null when no record exists; a record over 16384 bytes, unparseable, or failing
    /// Validate throws and stays on disk.
    /// </summary>
    DriveState84 Read() {
        NoLinks(index); if (!File.Exists(index)) return null;
        if (new FileInfo(index).Length > 16L << 10) throw new IOException("Catatan drive GalriLor terlalu besar.");
        DriveState84 state;
        try { state = json.Deserialize<DriveState84>(File.ReadAllText(index, Encoding.UTF8)); }
        catch (Exception error) { throw new IOException("Catatan drive GalriLor tidak dapat dibaca.", error); }
        Validate(state); return state;
    }
    void SaveNew(DriveState84 state) {
        Validate(state); NoLinks(root); Directory.CreateDirectory(root); NoLinks(index);
        // The temp name includes the owner id, so two writers never share one temp file.
        var temp = index + "." + state.Owner + ".new";
        try {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                var data = new UTF8Encoding(false).GetBytes(json.Serialize(state)); stream.Write(data, 0, data.Length); stream.Flush(true);
            }
            // File.Move fails when a record already exists, so a new record is written only after
            // Cleanup removed the old one; the finally removes the temp file on any failure.
            File.Move(temp, index);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Does nothing when there is no record.
    /// </summary>
    public void Cleanup() {
        var state = Read(); if (state == null) return;
        var target = NativeTarget(state.Directory);
        if (host.Targets(state.Letter).Any(x => Same(x, target))) host.RemoveExact(state.Letter, target);
        // Re-reading the targets confirms removal; if the mapping remains, the record is kept so a
        // later call can retry.
        if (host.Targets(state.Letter).Any(x => Same(x, target)))
            throw new IOException("Drive GalriLor belum dapat dilepas; catatan pemulihan dipertahankan.");
        host.Unbrand(state);
        NoLinks(index); File.Delete(index);
    }
    /// <summary>
    /// True when the recorded letter now also maps somewhere other than the recorded folder, so
    /// another owner holds it.
    /// </summary>
    public bool Occupied() { var state = Read(); if (state == null) return false; var target = NativeTarget(state.Directory); return host.Targets(state.Letter).Any(x => !Same(x, target)); }
    public string Mount(string directory, string binding, string icon) {
        ValidateDirectory(directory);
        if (!Directory.Exists(directory)) throw new IOException("Folder Explorer belum tersedia.");
        if (binding == null || !Regex.IsMatch(binding, @"\A[0-9a-f]{64}\z")) throw new IOException("Akun drive belum valid.");
        // A mirror folder must carry a marker naming its own account folder.
        var mirror = Same(Path.GetDirectoryName(Path.GetDirectoryName(directory)), Path.Combine(root, "mirror87"));
        if (mirror) {
            var marker = Path.Combine(directory, ".galrilor-pair171"); NoLinks(marker);
            // The marker may hold at most 128 bytes and must read exactly as the name of the
            // 32-hex account folder.
            if (!File.Exists(marker) || new FileInfo(marker).Length > 128 || File.ReadAllText(marker) != Path.GetFileName(Path.GetDirectoryName(directory)))
                throw new IOException("Penanda drive sinkron tidak cocok.");
        }
        // Removes any earlier mapping first, since SaveNew cannot write while an old record
        // exists.
        Cleanup();
        foreach (var item in Letters) {
            var letter = item.ToString();
            // Skips letters the host reports as unavailable, already mapped, or not brandable.
            if (!host.Available(letter) || host.Targets(letter).Length != 0 || !host.CanBrand(letter)) continue;
            var state = new DriveState84 { Owner = Guid.NewGuid().ToString("N"), Letter = letter, Directory = directory, Binding = binding, Icon = icon };
            // The record is saved before the mapping is added, so an interrupted mount still
            // leaves a record Cleanup can undo.
            SaveNew(state);
            var target = NativeTarget(directory);
            // Any exception from here on undoes the mapping and record, then rethrows.
            try {
                // Availability is checked again after saving; if it changed, the record is dropped
                // and the next letter is tried.
                if (!host.Available(letter) || host.Targets(letter).Length != 0) { Cleanup(); continue; }
                host.Add(letter, target);
                // After adding, the letter must map to exactly this one target; anything else is
                // undone and the next letter is tried.
                var now = host.Targets(letter); if (now.Length != 1 || !Same(now[0], target)) { Cleanup(); continue; }
                host.Brand(state);
                return letter + @":\";
            } catch { Cleanup(); throw; }
        }
        throw new IOException("Tidak ada huruf drive yang tersedia. Daftar cloud tetap bisa dibuka melalui folder Explorer.");
    }
    /// <summary>
    /// True only when the letter, folder (ignoring case) and binding all match the record and the
    /// letter currently maps to exactly that one target.
    /// </summary>
    public bool IsCurrent(string drive, string directory, string binding) {
        var state = Read();
        if (state == null || drive != state.Letter + @":\" || !Same(directory, state.Directory) || binding != state.Binding) return false;
        var targets = host.Targets(state.Letter); return targets.Length == 1 && Same(targets[0], NativeTarget(directory));
    }
}
