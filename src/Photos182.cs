/*
 * Automatic photo backup model: the settings saved as photos182.json, the rules that decide which
 * local files count as photos and which folders may be watched (a local folder of at most 2,000
 * entries and 8 folder levels, as the settings page says), the 30-second scan pacing and the
 * default cloud destination name. Tests runs the rules as a list suite for CombinedSelfTest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public sealed class PhotoSettings182 {
    public bool Enabled, Approved;
    public string Folder = "", Destination, Workspace, Account, Cloud, Report;
    public DateTime? LastScan;
    /// <summary>Path → "length:ticks" of each file already uploaded unchanged.</summary>
    public Dictionary<string, string> Seen = new Dictionary<string, string>();
}

public static class PhotoBackup186 {
    /// <summary>Due when never scanned, when the clock went back, or when minimum has passed.</summary>
    public static bool AdvanceDue(DateTime? last, DateTimeOffset now, TimeSpan minimum) {
        if (last == null) return true; DateTime utc = last.Value.ToUniversalTime(); return now.UtcDateTime < utc || now.UtcDateTime - utc >= minimum;
    }
    public static string Destination(string workspaceName) { return "/Foto otomatis/" + (SyncEngine171.SafeName(workspaceName) ? workspaceName : "Workspace"); }
}

public static class PhotoRules182 {
    private static readonly string[] Extensions = { ".jpg", ".jpeg", ".png", ".heic", ".heif", ".gif", ".bmp", ".webp", ".tif", ".tiff", ".dng" };
    private static void Need(bool value, string message) { if (!value) throw new IOException(message); }
    /// <summary>A photo has an image extension (any case) and a name the cloud accepts.</summary>
    public static bool Is(string path) {
        string name = Path.GetFileName(path ?? ""); return SyncEngine171.SafeName(name) && Extensions.Contains(Path.GetExtension(name).ToLowerInvariant());
    }
    /// <summary>Checks a chosen source folder: local and rooted, no links, at most 2,000 entries and 8 levels.</summary>
    public static void Files(string folder) {
        Need(!string.IsNullOrWhiteSpace(folder) && Path.IsPathRooted(folder) && !folder.StartsWith(@"\\") && !folder.StartsWith("//"), "Pilih folder foto lokal di komputer ini.");
        string full = Path.GetFullPath(folder); SyncEngine171.NoLinks(full); Need(Directory.Exists(full), "Folder foto tidak ditemukan.");
        int entries = 0; Stack<KeyValuePair<string, int>> pending = new Stack<KeyValuePair<string, int>>(); pending.Push(new KeyValuePair<string, int>(full, 0));
        while (pending.Count > 0) {
            KeyValuePair<string, int> next = pending.Pop();
            foreach (string entry in Directory.EnumerateFileSystemEntries(next.Key)) {
                Need(++entries <= 2000, "Folder foto berisi lebih dari 2.000 entri."); SyncEngine171.NoLinks(entry);
                if (Directory.Exists(entry)) { Need(next.Value < 8, "Folder foto lebih dalam dari 8 tingkat."); pending.Push(new KeyValuePair<string, int>(entry, next.Value + 1)); }
            }
        }
    }
    public static bool Tests(List<object> cases) {
        bool all = true;
        Action<string, Action> test = (name, body) => { try { body(); cases.Add(new { name = "photo182_" + name, status = "PASS" }); } catch (Exception error) { all = false; cases.Add(new { name = "photo182_" + name, status = "FAIL", error = error.Message }); } };
        Action<bool, string> require = (value, message) => { if (!value) throw new Exception(message); };
        Action<Action> reject = action => { try { action(); } catch (IOException) { return; } throw new Exception("Folder foto tidak valid diterima."); };
        Func<string> temp = () => { string path = Path.Combine(Path.GetTempPath(), "photo182-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; };
        test("images_recognised", () => {
            foreach (string good in new[] { "IMG_0001.JPG", "a.jpeg", "b.png", "c.HEIC", "d.webp" }) require(Is(Path.Combine(Path.GetTempPath(), good)), good);
            foreach (string bad in new[] { "notes.txt", "CON.jpg", ".galrilor-x.jpg", "photo.jpg.exe", "a:b.png", "" }) require(!Is(bad), bad);
        });
        test("due_every_30_seconds", () => {
            DateTimeOffset now = DateTimeOffset.Parse("2026-10-24T02:00:00Z"); TimeSpan step = TimeSpan.FromSeconds(30);
            require(PhotoBackup186.AdvanceDue(null, now, step) && PhotoBackup186.AdvanceDue(now.UtcDateTime.AddSeconds(-30), now, step), "due");
            require(!PhotoBackup186.AdvanceDue(now.UtcDateTime.AddSeconds(-10), now, step) && PhotoBackup186.AdvanceDue(now.UtcDateTime.AddMinutes(5), now, step), "pacing");
        });
        test("folder_within_limits_accepted", () => {
            string root = temp(); try { File.WriteAllText(Path.Combine(root, "a.jpg"), "x"); Directory.CreateDirectory(Path.Combine(root, "sub")); Files(root); } finally { Directory.Delete(root, true); }
        });
        test("missing_or_relative_folder_rejected", () => { reject(() => Files(Path.Combine(Path.GetTempPath(), "photo182-missing-" + Guid.NewGuid().ToString("N")))); reject(() => Files("relatif")); reject(() => Files("")); });
        test("deep_folder_rejected", () => {
            string root = temp(); try { string path = root; for (int i = 0; i < 9; i++) path = Path.Combine(path, "d" + i); Directory.CreateDirectory(path); reject(() => Files(root)); } finally { Directory.Delete(root, true); }
        });
        test("large_folder_rejected", () => {
            string root = temp(); try { for (int i = 0; i < 2001; i++) File.WriteAllBytes(Path.Combine(root, i + ".jpg"), new byte[0]); reject(() => Files(root)); } finally { Directory.Delete(root, true); }
        });
        return all;
    }
}
