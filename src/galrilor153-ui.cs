using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

public sealed class MainRow153
{
    /// <summary>Tones without a colour of their own: none, and 4 for information (account, quota, server).</summary>
    public const int None = 0, Info = 4;
    public string Key = "";
    public string Name = "";
    public string Sub = "";
    public string Status = "";
    /// <summary>
    /// Values set here: 1 saved, 2 pending or attention, 4 running, 0 otherwise.
    /// </summary>
    public int Tone;
    /// <summary>
    /// -1 means no progress; Encode then sends an empty field.
    /// </summary>
    public float Progress = -1;
    public int Group;            // 0 sedang berjalan, 1 hari ini, 2 terbaru.
    public DateTime When = DateTime.MinValue;
    public bool Unread;
    public bool NeedsAction;
    public string Right = "";    // Teks singkat kanan, kosong jika tindakan menggantikannya.
    public string Action = "";
    public System.Action Act;
    public string Glyph = "file";
    public string StatusGlyph = "";
}

/// <summary>Mengubah transfer dan progres menjadi baris tampilan.</summary>
public static class MainState153
{
    /// <summary>Nama file dari <code>Folder/nama</code>.</summary>
    public static string Leaf(string path)
    {
        // A trailing slash returns the whole path, so the result is never empty for non-empty
        // input.
        if (string.IsNullOrEmpty(path)) return "";
        var index = path.LastIndexOfAny(new[] { '/', '\\' });
        return index < 0 || index >= path.Length - 1 ? path : path.Substring(index + 1);
    }

    /// <summary>Path catatan dari bagian setelah titik dua terakhir.</summary>
    public static string NotePath(string note)
    {
        // Takes the text after the last ": ". Example: "x: Docs/a.txt" gives "Docs/a.txt"; with no
        // separator, or nothing after it, the trimmed note is returned.
        if (string.IsNullOrEmpty(note)) return "";
        var index = note.LastIndexOf(": ", StringComparison.Ordinal);
        return index < 0 || index >= note.Length - 2 ? note.Trim() : note.Substring(index + 2).Trim();
    }

    public static string Size(long bytes)
    {
        var id = CultureInfo.GetCultureInfo("id-ID");
        if (bytes < 0) return "";
        // The 0.1 floor makes 0 bytes show "0,1 KB"; id-ID uses a decimal comma, so 1536 bytes
        // gives "1,5 KB".
        if (bytes < 1048576) { var k = Math.Max(0.1, bytes / 1024d); return k.ToString("0.#", id) + " KB"; }
        if (bytes < 1073741824) { var m = bytes / 1048576d; return m.ToString("0.#", id) + " MB"; }
        return (bytes / 1073741824d).ToString("0.#", id) + " GB";
    }

    /// <summary>Label waktu singkat relatif terhadap hari ini.</summary>
    public static string When(DateTime utc, DateTime nowLocal)
    {
        if (utc == DateTime.MinValue) return "";
        // A time whose Kind is not Local is treated as UTC, because ToLocalTime treats Unspecified
        // as UTC.
        var local = utc.Kind == DateTimeKind.Local ? utc : utc.ToLocalTime();
        if (local.Date == nowLocal.Date) return local.ToString("HH.mm", CultureInfo.InvariantCulture);
        if (local.Date == nowLocal.Date.AddDays(-1)) return "Kemarin";
        // Covers the six days before yesterday; anything older falls through to dd/MM.
        if (local.Date > nowLocal.Date.AddDays(-7)) return CultureInfo.GetCultureInfo("id-ID").DateTimeFormat.GetDayName(local.DayOfWeek);
        return local.ToString("dd/MM", CultureInfo.InvariantCulture);
    }

    public static int Group(DateTime utc, DateTime nowLocal)
    {
        // An unknown time groups with today; Group 0 is set only by the pending and running
        // builders.
        if (utc == DateTime.MinValue) return 1;
        var local = utc.Kind == DateTimeKind.Local ? utc : utc.ToLocalTime();
        return local.Date == nowLocal.Date ? 1 : 2;
    }

    public static MainRow153 FromTransfer(TransferItem98 t, DateTime nowLocal)
    {
        var row = new MainRow153 { When = t.Completed, Group = Group(t.Completed, nowLocal), Right = When(t.Completed, nowLocal) };
        // Pending is checked before attention, so a record with both flags shows as pending.
        if (t.Pending100)
        {
            var path = NotePath(t.Path);
            row.Key = "pending:" + path; row.Name = Leaf(path); row.Sub = Join(Arrow(true) + t.Folder, "");
            row.Status = "Sedang dipindai"; row.StatusGlyph = "shield"; row.Tone = 2; row.Group = 0; row.Right = "";
            return row;
        }
        if (t.Attention100)
        {
            var path = NotePath(t.Path);
            // The attention key uses the raw note, and the name falls back to it when the note
            // holds no file leaf.
            row.Key = "attention:" + t.Path; row.Name = Leaf(path).Length > 0 ? Leaf(path) : t.Path;
            row.Sub = t.Folder + " · " + Short(t.Path, 90);
            row.Status = "Perlu perhatian"; row.StatusGlyph = "alert"; row.Tone = 2; row.NeedsAction = true;
            row.Action = "Lihat"; row.Right = "";
            return row;
        }
        var uploaded = t.Status == "Berhasil diunggah"; var downloaded = t.Status == "Berhasil diunduh";
        // Completion ticks make repeated transfers of one path separate rows, while the held key
        // uses the path only, so repeats share one key.
        row.Key = "done:" + t.Path + "|" + t.Completed.Ticks;
        row.Name = Leaf(t.Path);
        row.Sub = Join((uploaded ? Arrow(true) : downloaded ? Arrow(false) : "") + t.Folder, t.Size >= 0 ? Size(t.Size) : "");
        if (uploaded || downloaded) { row.Status = "Tersimpan"; row.StatusGlyph = "check"; row.Tone = 1; }
        else if (t.Status == "Ditahan server") { row.Key = "held:" + t.Path; row.Sub = Join(t.Folder, "tetap di GalriLor, tidak diunduh ke sini"); row.Status = "Ditahan server"; row.StatusGlyph = "shield"; row.Tone = 0; }
        else { row.Status = t.Status; row.StatusGlyph = "info"; row.Tone = 0; }
        return row;
    }

    public static MainRow153 FromProgress(SyncProgressState100 p)
    {
        // Returns null when there is no path to show.
        if (p == null || string.IsNullOrEmpty(p.Path)) return null;
        var uploading = (p.Phase ?? "").StartsWith("Mengunggah", StringComparison.Ordinal);
        var downloading = (p.Phase ?? "").StartsWith("Mengunduh", StringComparison.Ordinal);
        var row = new MainRow153 { Key = "running:" + p.Path, Name = Leaf(p.Path), Group = 0, Status = string.IsNullOrEmpty(p.Phase) ? "Memeriksa" : p.Phase, StatusGlyph = "sync", Tone = 4, When = DateTime.UtcNow };
        var count = p.Bytes >= 0 && p.Length > 0 ? Size(p.Bytes) + " dari " + Size(p.Length) : "";
        row.Sub = Join((uploading ? Arrow(true) : downloading ? Arrow(false) : "") + p.Folder, count);
        // Clamped to 0..1 and floored. Example: 512 of 2048 bytes gives 0.25 and "25%".
        if (p.Bytes >= 0 && p.Length > 0) { row.Progress = Math.Max(0, Math.Min(1, (float)p.Bytes / p.Length)); row.Right = ((int)Math.Floor(row.Progress * 100)) + "%"; }
        return row;
    }

    public static string Arrow(bool up) { return up ? "↑ " : "↓ "; }

    /// <summary>
    /// The " · " separator appears only when both parts are non-empty.
    /// </summary>
    static string Join(string a, string b) { return string.IsNullOrEmpty(b) ? a : string.IsNullOrEmpty(a) ? b : a + " · " + b; }

    /// <summary>
    /// Truncates to max - 1 characters plus the ellipsis, so the result is at most max characters.
    /// </summary>
    public static string Short(string text, int max) { text = (text ?? "").Replace("\r", " ").Replace("\n", " "); return text.Length > max ? text.Substring(0, max - 1) + "…" : text; }

    /// <summary>Format yang dikirim ke UI utama (Name\u0001Sub\u0001Status\u0001Tone\u0001Progress).</summary>
    public static string Encode(MainRow153 row)
    { return (row.Name ?? "") + "\u0001" + (row.Sub ?? "") + "\u0001" + (row.Status ?? "") + "\u0001" + row.Tone.ToString(CultureInfo.InvariantCulture) + "\u0001" + (row.Progress >= 0 ? row.Progress.ToString("0.###", CultureInfo.InvariantCulture) : ""); }

    public static string NoticeKey(string key, string title) { return (key ?? "") + "|" + (title ?? ""); }  // Kunci notifikasi ringkas.
}

/// <summary>Riwayat notifikasi yang ditampilkan dan yang sudah dibaca.</summary>
public sealed class NoticeStore153
{
    public string Schema = "galrilor-notifications153";
    public List<string> Read = new List<string>();
    public Dictionary<string, string> Seen = new Dictionary<string, string>();
}
