/*
 * Holds the list of local-to-remote folder pairs as a JSON document and applies its rules at every
 * boundary. Parse and Load run Validate on what comes in, and SaveNow159 runs it again before
 * anything is written. Load prefers the current settings file and otherwise imports a single older
 * pair as a one-item list. All saves share one lock and a ticket counter, so a save whose ticket
 * is not newer than the last written one is dropped. Run validates the list, then awaits the
 * caller's cycle for each enabled pair bound to the given account and workspace, one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public static class PairStore77
{
    /// <summary>
    /// Validate allows at most this many pairs, and CheckNewLocal requires the count to be below
    /// it, so adding one pair still leaves at most 16.
    /// </summary>
    public const int MaxPairs = 16;
    /// <summary>
    /// 128 MiB (134,217,728 bytes) caps the serializer's JSON length, the raw text's UTF-8 byte
    /// count, the file size and the serialized output alike.
    /// </summary>
    public const int MaxBytes = 128 * 1024 * 1024;
    private static readonly object saveGate159 = new object();
    /// <summary>
    /// Counts tickets handed out by Ticket159; written159 holds the ticket of the last completed
    /// save and is read and set only under saveGate159.
    /// </summary>
    private static long issued159;
    private static long written159;
    private static JavaScriptSerializer Json()
    {
        // MaxJsonLength is raised to MaxBytes so that any document within the size cap can be
        // parsed, while RecursionLimit bounds nesting depth.
        return new JavaScriptSerializer{ MaxJsonLength = MaxBytes, RecursionLimit = 64 };
    }

    private static void Need(bool value, string message)
    {
        // Every rule failure surfaces as IOException, so callers catch a single type, and Parse
        // rethrows IOException unchanged.
        if (!value) throw new IOException(message);
    }

    public static string Canonical(string path)
    {
        Need(!string.IsNullOrWhiteSpace(path) && Path.IsPathRooted(path) &&
             !path.StartsWith(@"\\", StringComparison.Ordinal) && !path.StartsWith("//", StringComparison.Ordinal),
             "Pilih subfolder lokal dengan jalur lengkap.");
        // Example: "C:\Data\" becomes full "C:\Data" with root "C:", so it passes; "C:\" gives
        // "C:" for both, the lengths are equal, and the drive root is rejected.
        string full = Path.GetFullPath(path).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string root = Path.GetPathRoot(path).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        Need(full.Length > root.Length && full.Length <= 220,
             "Akar drive atau lokasi terlalu panjang tidak dapat dipasangkan.");
        return full;
    }

    public static bool Overlap(string a, string b)
    {
        a = Canonical(a); b = Canonical(b);
        string sep = Path.DirectorySeparatorChar.ToString();
        // The separator is appended so that "C:\Data" does not count as containing "C:\Database";
        // it does contain "C:\Data\Sub". Case is ignored, so "c:\data" equals "C:\Data".
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase) ||
               a.StartsWith(b + sep, StringComparison.OrdinalIgnoreCase) ||
               b.StartsWith(a + sep, StringComparison.OrdinalIgnoreCase);
    }

    public static void CheckNewLocal(PairCollection77 data, string path)
    {
        // The canonical result is discarded here; the call only rejects a bad path before the
        // count and overlap checks.
        Validate(data); Canonical(path);
        SyncEngine171.NoLinks(path);
        Need(data.Pairs.Count < MaxPairs, "Maksimal 16 pasangan folder pada perangkat ini.");
        Need(!data.Pairs.Any(p => Overlap(p.LocalRoot, path)),
             "Folder ini sama dengan, berada di dalam, atau berisi folder pasangan lain.");
    }

    public static void Validate(PairCollection77 data)
    {
        Need(data != null && data.Schema == "galrilor-sync77-pairs" && data.Pairs != null &&
             data.Pairs.Count <= MaxPairs, "Daftar pasangan folder tidak valid.");
        // ids enforces unique PairId values; seen holds the pairs already checked, so each pair is
        // compared once with every earlier pair.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var seen = new List<SyncPair171>();
        foreach (var pair in data.Pairs)
        {
            // \A and \z anchor the whole string, so a trailing newline cannot slip past the 32
            // lowercase hex characters the way $ would allow.
            Need(pair != null && pair.Schema == "galrilor-sync171-pair" &&
                 pair.PairId != null && Regex.IsMatch(pair.PairId, @"\A[0-9a-f]{32}\z") &&
                 ids.Add(pair.PairId), "Identitas pasangan tidak valid atau berulang.");
            Need(!string.IsNullOrWhiteSpace(pair.Account) && pair.Account.Length <= 320 &&
                 !string.IsNullOrWhiteSpace(pair.Workspace) && pair.Workspace.Length <= 180 &&
                 !string.IsNullOrWhiteSpace(pair.RemoteRoot) && pair.RemoteRoot.Length <= 180,
                 "Akun atau tujuan pasangan tidak lengkap.");
            Need(!string.IsNullOrWhiteSpace(pair.RemoteName) && pair.RemoteName.Length <= 200,
                 "Nama folder tujuan tidak valid.");
            Canonical(pair.LocalRoot);
            // A Workspace99 pair must also be Drive87 and point at "workspace:" plus its
            // workspace, so workspace "team" needs RemoteRoot "workspace:team".
            Need(!pair.Workspace99 || (pair.Drive87 && pair.RemoteRoot == "workspace:" + pair.Workspace),
                 "Identitas cerminan workspace tidak valid.");
            Need(!pair.Drive87 || pair.ComputerFolder87,
                 "Drive sinkron memerlukan mode folder komputer.");
            // Only earlier pairs are searched, but since every pair is visited, a second Drive87
            // pair for the same account and workspace is always caught.
            Need(!pair.Drive87 || !seen.Any(p => p.Drive87 && p.Account == pair.Account &&
                 p.Workspace == pair.Workspace), "Satu drive sinkron untuk setiap akun dan workspace.");
            Need(pair.Entries != null && pair.Entries.Count <= SyncEngine171.MaxEntries,
                 "Jurnal pasangan tidak valid.");
            // Entry paths must be unique ignoring case, so "a/b" and "A/B" conflict; each segment
            // between slashes goes through SafeName.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in pair.Entries)
            {
                Need(e != null && !string.IsNullOrEmpty(e.Path) &&
                     e.Path.Split('/').All(SyncEngine171.SafeName) && paths.Add(e.Path) &&
                     !string.IsNullOrEmpty(e.Id), "Jurnal pasangan memuat identitas atau jalur tidak valid.");
            }
            foreach (var o in seen)
            {
                Need(!Overlap(pair.LocalRoot, o.LocalRoot), "Folder lokal antar pasangan saling bertumpang tindih.");
                Need(!(pair.Account == o.Account && pair.Workspace == o.Workspace &&
                     pair.RemoteRoot == o.RemoteRoot), "Folder server sudah digunakan oleh pasangan lain.");
            }
            seen.Add(pair);
        }
        // SelectedId is an empty string exactly when the list is empty; otherwise it must name an
        // existing pair.
        Need(data.SelectedId != null &&
             (data.Pairs.Count == 0 ? data.SelectedId == "" : ids.Contains(data.SelectedId)),
             "Pilihan pasangan tidak sesuai dengan daftar.");
    }

    public static PairCollection77 Parse(string raw)
    {
        try
        {
            Need(raw != null && Encoding.UTF8.GetByteCount(raw) <= MaxBytes,
                 "Daftar pasangan terlalu besar.");
            var root = Json().DeserializeObject(raw) as Dictionary<string, object>;
            // The loosely typed pass checks shape first: exactly three top-level keys, both schema
            // strings, and an explicit boolean Enabled on every pair, because the typed pass below
            // leaves a missing Enabled at false without complaint.
            Need(root != null && root.Count == 3 && root.ContainsKey("Schema") &&
                 Equals(root["Schema"], "galrilor-sync77-pairs") &&
                 root.ContainsKey("SelectedId") && root["SelectedId"] is string &&
                 root.ContainsKey("Pairs") && root["Pairs"] is System.Collections.IList,
                 "Format daftar pasangan tidak valid.");
            foreach (object item in (System.Collections.IList)root["Pairs"])
            {
                var pair = item as Dictionary<string, object>;
                Need(pair != null && pair.ContainsKey("Schema") &&
                     Equals(pair["Schema"], "galrilor-sync171-pair") &&
                     pair.ContainsKey("Enabled") && pair["Enabled"] is bool,
                     "Format status pasangan tidak valid.");
            }
            var data = Json().Deserialize<PairCollection77>(raw);
            Validate(data);
            return data;
        }
        catch (IOException) { throw; }
        catch (Exception ex)
        {
            // Known parsing and conversion errors become one generic IOException; any other
            // exception propagates unchanged.
            if (ex is ArgumentException || ex is InvalidOperationException ||
                ex is FormatException || ex is OverflowException)
                throw new IOException("Daftar pasangan tidak dapat dibaca.");
            throw;
        }
    }

    private static string Read(string path)
    {
        SyncEngine171.NoLinks(path);
        // A directory at the path, a missing file or one larger than MaxBytes fails before any
        // text is read.
        Need(!Directory.Exists(path) && File.Exists(path) && new FileInfo(path).Length <= MaxBytes,
             "File pengaturan pasangan tidak tersedia atau terlalu besar.");
        return File.ReadAllText(path, Encoding.UTF8);
    }

    public static PairCollection77 Load(string path, string legacy, out bool imported)
    {
        imported = false;
        SyncEngine171.NoLinks(path);
        // A directory at the current path is still sent to Read, so it fails there instead of
        // falling through to the legacy file or an empty list.
        if (File.Exists(path) || Directory.Exists(path)) return Parse(Read(path));
        if (!File.Exists(legacy) && !Directory.Exists(legacy)) return new PairCollection77();
        SyncPair171 old;
        try { old = Json().Deserialize<SyncPair171>(Read(legacy)); }
        catch (IOException) { throw; }
        catch (Exception) { throw new IOException("Pengaturan pasangan sebelumnya tidak dapat dibaca."); }
        // A legacy file holding JSON null gives a null pair and SelectedId "", which Validate then
        // rejects because of the null entry.
        var migrated = new PairCollection77 { SelectedId=old == null ? "" : old.PairId,
            Pairs=new List<SyncPair171>{ old } };
        Validate(migrated);
        // imported is set only after validation succeeds, and only on the legacy branch; Load
        // itself writes nothing in the new format.
        imported = true;
        return migrated;
    }

    public static long Ticket159()
    {
        // The increment is atomic, so tickets are unique, and their order follows when each was
        // taken, not when its save runs.
        return Interlocked.Increment(ref issued159);
    }

    // Tiket lama tidak dapat menimpa hasil penyimpanan yang lebih baru.
    public static void Save(string path, PairCollection77 data)
    {
        Save(path, data, Ticket159());
    }

    public static void Save(string path, PairCollection77 data, long ticket)
    {
        lock (saveGate159)
        {
            // Example: tickets 5 and 6 are taken, 6 saves first and sets written159 to 6, then 5
            // returns without writing. If SaveNow159 throws, written159 stays unchanged.
            if (ticket <= written159) return;
            SaveNow159(path, data);
            written159 = ticket;
        }
    }

    private static void SaveNow159(string path, PairCollection77 data)
    {
        Validate(data); SyncEngine171.NoLinks(path);
        string text = Json().Serialize(data);
        Need(Encoding.UTF8.GetByteCount(text) <= MaxBytes,
             "Daftar dan jurnal pasangan melebihi batas ukuran.");
        // The temporary file sits beside the target so that Replace or Move stays on the same
        // volume; CreateNew refuses to reuse an existing name.
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using(var stream = new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                // Flush(true) pushes the bytes through operating system buffers to disk before the
                // file is swapped into place.
                stream.Write(bytes,0,bytes.Length); stream.Flush(true);
            }
            SyncEngine171.NoLinks(path);
            // Replace mempertahankan target lama bila proses terganggu pada tahap berikutnya.
            if (File.Exists(path)) File.Replace(tmp,path,null);
            else File.Move(tmp,path);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }

    /// <summary>
    /// Adds a computer-folder pair for a local folder whose cloud folder already exists
    /// (externalId), bound like the selected pair. Nothing is written; SaveAsync stores it.
    /// </summary>
    public static SyncPair171 CreateComputer(PairCollection77 data, string canonical, string externalId)
    {
        CheckNewLocal(data, canonical); var bound = Selected(data);
        Need(bound != null && !string.IsNullOrEmpty(externalId), "Folder cloud untuk folder komputer ini belum tersedia. Tambahkan melalui Tambah folder.");
        var pair = new SyncPair171 { PairId = Guid.NewGuid().ToString("N"), Account = bound.Account, Workspace = bound.Workspace, RemoteRoot = externalId,
            RemoteName = Path.GetFileName(Canonical(canonical)), LocalRoot = Canonical(canonical), Enabled = true, ComputerFolder87 = true };
        data.Pairs.Add(pair);
        return pair;
    }

    public static Task SaveAsync(PairCollection77 data)
    {
        Need(data.File77 != null, "Daftar pasangan belum dimuat dari pengaturan.");
        long ticket = Ticket159();
        return Task.Run(() => Save(data.File77, data, ticket));
    }

    /// <summary>Swaps one pair for its updated copy in memory; the caller saves the list.</summary>
    public static void Replace(PairCollection77 data, SyncPair171 old, SyncPair171 updated)
    {
        int i = data.Pairs.IndexOf(old);
        Need(i >= 0 && updated != null && updated.PairId == old.PairId, "Pasangan folder tidak lagi tersedia.");
        data.Pairs[i] = updated;
    }

    public static SyncPair171 Selected(PairCollection77 data)
    {
        // Returns null when SelectedId is "" or matches nothing; SingleOrDefault would throw on
        // duplicates, which Validate rules out.
        return data.Pairs.SingleOrDefault(p => p.PairId == data.SelectedId);
    }

    public static void ValidateRemoteRoots(PairCollection77 data, List<SyncItem171> items,
                                           string account, string workspace)
    {
        var map = new Dictionary<string, SyncItem171>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            // Items with a missing or repeated Id stop the check, since the parent walk below
            // depends on unique ids.
            Need(item != null && !string.IsNullOrEmpty(item.Id) && !map.ContainsKey(item.Id),
                 "Manifest server tidak konsisten.");
            map.Add(item.Id, item);
        }
        var roots = new HashSet<string>(
            data.Pairs.Where(p => Bound(p, account, workspace)).Select(p => p.RemoteRoot),
            StringComparer.Ordinal);
        foreach (var root in roots)
        {
            SyncItem171 row;
            // A root absent from the manifest is skipped, and the walk stops at the first parent
            // not in the map.
            if (!map.TryGetValue(root, out row)) continue;
            var seen = new HashSet<string>(StringComparer.Ordinal) { root };
            string parent = row.Parent;
            while (!string.IsNullOrEmpty(parent))
            {
                Need(seen.Add(parent), "Siklus folder server perlu diperiksa.");
                // Example: bound roots A and B, B's parent X, X's parent A; walking up from B
                // reaches A and sync is held.
                Need(!roots.Contains(parent), "Folder server pasangan dipindah ke dalam pasangan lain. Sinkronisasi ditahan.");
                SyncItem171 next;
                if (!map.TryGetValue(parent, out next)) break;
                parent = next.Parent;
            }
        }
    }

    public static bool Bound(SyncPair171 pair, string account, string workspace)
    {
        // An empty account or workspace binds no pair at all.
        return !string.IsNullOrEmpty(account) && !string.IsNullOrEmpty(workspace) &&
               pair.Account == account && pair.Workspace == workspace;
    }

    public static async Task<List<SyncReport171>> Run(PairCollection77 data,
                                                        string account, string workspace,
                                                        Func<SyncPair171,Task<SyncReport171>> cycle,
                                                        Func<bool> stop)
    {
        Validate(data);
        var reports = new List<SyncReport171>();
        // OrderBy is stable, so Drive87 pairs run last and the rest keep their list order.
        var ordered=data.Pairs.OrderBy(p=>p.Drive87?1:0).ToArray();
        for (int i=0;i<ordered.Length;i++)
        {
            var pair=ordered[i];
            // stop is checked before each pair, so a stop request lets the running cycle finish,
            // and reports cover only the pairs that ran.
            if (stop()) break;
            if (!pair.Enabled || !Bound(pair,account,workspace)) continue;
            reports.Add(await cycle(pair));
        }
        return reports;
    }
}
