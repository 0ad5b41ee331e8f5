/*
 * Keeps a local folder and a remote folder tree in two-way agreement, using the pair's journal
 * (`pair.Entries`) as the baseline that says what both sides last agreed on. `Cycle` drives one
 * pass in this order: validate the root, fetch the server manifest, scan the local folder, and
 * resolve sibling name clashes on the server. It then carries over folder and file renames, then
 * propagated deletions, and only then makes a per-path decision that downloads, uploads, creates
 * folders or saves conflict copies. After the pass it can free disk space for online-only files.
 * Transfers may run in parallel through a bounded pool. A background prefetch fills a static hash
 * cache keyed by full path and file stamp, and a static cache remembers folders recently found
 * free of links. A mass-change guard can disable the pair mid-cycle by cancelling it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// An instance serves one pair and one transport and holds per-cycle state: the journal index,
/// local identities, prefetch task and progress counters. The hash cache and link-check cache are
/// static, so every engine in the process shares them.
/// </summary>
public sealed class SyncEngine171 {
    /// <summary>
    /// Name of the marker file in the local root. `ValidateRoot` requires this file's text to equal
    /// the pair id exactly, so a different drive mounted at the same path stops the sync.
    /// </summary>
    public const string Marker = ".galrilor-pair171";
    /// <summary>
    /// Cap enforced separately on the remote tree, the local tree and the merged key set of a
    /// cycle. Exceeding it throws instead of syncing part of the pair.
    /// </summary>
    public const int MaxEntries = 100000;
    /// <summary>
    /// Used in two ways: as the maximum size of a saved hash cache file, and as a 64 MiB safety
    /// margin of free space. For example, staging a 10 MiB file needs at least 74 MiB free on the
    /// root's drive.
    /// </summary>
    private const long HashFileLimit160 = 67108864L;
    /// <summary>
    /// User-facing pause text. `Mass164` uses it as the message of an `OperationCanceledException`,
    /// so the main loop reports PAUSED rather than an error.
    /// </summary>
    public const string MassText164 = "Sinkron folder ini dijeda: banyak file di GalriLor berubah, dipindah, atau dihapus dari komputer ini dalam waktu singkat (perlindungan ransomware).";
    private readonly SyncPair171 pair;
    private readonly ISyncTransport171 remote;
    private readonly Action save;
    /// <summary>
    /// Lazily built, case-insensitive index over `pair.Entries`. Code that edits `Entries` directly
    /// sets it to null so the next `Remember` or `MarkOnline160` rebuilds it.
    /// </summary>
    private Dictionary<string, SyncEntry171> journalIndex87;
    private readonly object journalGate87 = new object();
    private readonly Func<bool> paused;
    private readonly Action<string> note;
    public Action<string,long,bool> Transferred98;
    /// <summary>
    /// The delegate is copied into a local before the null check, so an unsubscribe between the
    /// check and the call cannot cause a null invocation.
    /// </summary>
    void Completed98(string path, long size, bool upload) {
        var handler = Transferred98;
        if (handler != null) handler(path, size, upload);
    }
    public Action<string,string,int,int> Progress100;
    /// <summary>
    /// `Cycle` sets the total to the number of merged keys and advances the index per key. Parallel
    /// transfers report whichever index is current when they call.
    /// </summary>
    int progressIndex100, progressTotal100;
    void ProgressNow100(string phase, string path) {
        var handler = Progress100;
        if (handler != null) handler(phase, path, progressIndex100, progressTotal100);
    }
    public Action<string,string> Mutation99;
    /// <summary>
    /// When true, renames, sibling-name fixes and deletions are sent to the server. Every journal
    /// entry written by `Remember` records this flag as `Tracked99`, and `Deletions99` only
    /// considers entries whose flag was set.
    /// </summary>
    public bool Reconcile99;
    void Mutated99(string path, string status) {
        var handler = Mutation99;
        if (handler != null) handler(path, status);
    }
    /// <summary>
    /// A value above 1 sends downloads, uploads and placeholder work through `Pool157`. At 1 each
    /// transfer is awaited inline before the next key.
    /// </summary>
    public int Parallel157 = 1;
    readonly Func<string,string> identity182;
    /// <summary>
    /// When set, called instead of `save` after journal updates so that persistence can be batched.
    /// </summary>
    public Action SaveSoon157;
    /// <summary>
    /// Counts actual file reads for hashing (cache misses), incremented atomically because the
    /// prefetch runs on several threads.
    /// </summary>
    public static int HashReads159;
    /// <summary>
    /// Predicate on a full path that excludes files from background hash warming. If none is set
    /// and placeholders exist, `Cycle` installs one that skips online-only files.
    /// </summary>
    public Func<string,bool> SkipWarm160;
    CancellationTokenSource prefetch160;
    Task prefetchTask160;
    public IPlaceholders160 Placeholders160;
    /// <summary>
    /// Recomputed by `PrepareOnlineDeletes160` on every deletion pass. The first allows deleting
    /// online-only files in the cloud; the second marks a detected mass disappearance so individual
    /// warnings are suppressed.
    /// </summary>
    bool onlineDeletes160, onlineMass160;
    /// <summary>
    /// Local identities read once per cycle by `Identities163`. `Known163` falls back to a direct
    /// read for keys missing here.
    /// </summary>
    Dictionary<string,string> ids163;
    /// <summary>
    /// `Guard` revalidates the root at most once per second. The minimum value forces validation on
    /// the first call.
    /// </summary>
    DateTime validDue159 = DateTime.MinValue;
    /// <summary>
    /// Shared hash cache keyed by full local path, case-insensitive, holding a stamp and a hash.
    /// Every access goes through `hashGate159`. Once it reaches 250000 entries it is cleared
    /// wholesale rather than trimmed.
    /// </summary>
    static readonly Dictionary<string,Known159> hashes159 = new Dictionary<string,Known159>(StringComparer.OrdinalIgnoreCase);
    static readonly object hashGate159 = new object();
    /// <summary>
    /// Replaceable stamp reader taking a path and the current time. A null stamp means the file's
    /// hash must not be cached or reused.
    /// </summary>
    internal static Func<string,DateTime,string> Stamp159 = FileStamp159.Read;
    sealed class Known159 { public string Stamp; public string Hash; }
    /// <summary>
    /// The pair, transport, save callback, pause test and log callback are all required by later
    /// calls and are used without null checks.
    /// </summary>
    public SyncEngine171(SyncPair171 p, ISyncTransport171 r, Action s, Func<bool> stop, Action<string> log) { pair = p; remote = r; save = s; paused = stop; note = log; }
    /// <summary>
    /// Produces lowercase hex SHA-256, always 64 characters, which is the format compared against
    /// server hashes. `FileShare.Read` means the open fails while another handle has the file open
    /// for writing.
    /// </summary>
    public static string HashFile(string path) { using(var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)) using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(f)).Replace("-","").ToLowerInvariant(); }
    /// <summary>
    /// Validates one path segment for both Windows and the server. It rejects empty names, names
    /// over 160 characters, "." and "..", a trailing dot or space, the engine's reserved
    /// ".galrilor-" prefix, control characters and the characters &lt;&gt;:"/\|?*. `LocalPath`
    /// applies it to every segment, which also rules out ".." traversal.
    /// </summary>
    public static bool SafeName(string name) {
        if (string.IsNullOrWhiteSpace(name) || name.Length>160 || name=="." || name=="..") return false;
        if (name.EndsWith(".") || name.EndsWith(" ") || name.StartsWith(".galrilor-",StringComparison.OrdinalIgnoreCase)) return false;
        if (name.Any(c=>c<32 || "<>:\"/\\|?*".IndexOf(c)>=0)) return false;
        // The reserved-name test uses the part before the first dot, with trailing spaces trimmed,
        // so "con.txt" and "Aux .log" are rejected while "console.txt" passes.
        var stem=name.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        if (new[]{"CON","PRN","AUX","NUL","CLOCK$","CONIN$","CONOUT$"}.Contains(stem)) return false;
        // Four-character stems COM or LPT followed by a digit 1–9 or a superscript 1–3 are
        // rejected. For example, "LPT1.doc" and "COM²" fail while "COM0" passes.
        if (stem.Length==4 && (stem.StartsWith("COM")||stem.StartsWith("LPT")) && "123456789¹²³".IndexOf(stem[3])>=0) return false;
        return true;
    }
    /// <summary>
    /// Read once per process. A missing key, a missing value or any registry error yields false,
    /// which selects the shorter path limit.
    /// </summary>
    static readonly bool LongPaths149=ReadLongPaths149();
    static bool ReadLongPaths149() {
        try { using(var key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\FileSystem"))
            return key!=null && Convert.ToInt32(key.GetValue("LongPathsEnabled",0))==1;
        } catch { return false; }
    }
    /// <summary>
    /// Upper bound on full local path length checked by `LocalPath`: 1000 characters with long
    /// paths enabled, 235 otherwise.
    /// </summary>
    internal static int MaxPath149 { get { return LongPaths149 ? 1000 : 235; } }
    /// <summary>
    /// Staging names carry the reserved prefix, so `LocalTree` skips half-finished downloads, and
    /// the 12 hex characters from a new GUID keep concurrent downloads in one folder apart.
    /// </summary>
    internal static string StageName149() { return ".galrilor-dl-" + Guid.NewGuid().ToString("N").Substring(0,12); }
    /// <summary>
    /// Relative paths always use '/'. For example, "a/b/c.txt" gives "a/b" here and "c.txt" from
    /// `FileName`, and a top-level "c.txt" gives "" and "c.txt".
    /// </summary>
    public static string ParentPath(string path) { int i=path.LastIndexOf('/'); return i<0 ? "" : path.Substring(0,i); }
    public static string FileName(string path) { int i=path.LastIndexOf('/'); return i<0 ? path : path.Substring(i+1); }
    /// <summary>
    /// Walks from the path up to the volume root, passing every existing element to
    /// `CloudPaths121.Check`. The starting element is always checked and never taken from the
    /// cache. The walk stops early at an ancestor folder found link-free less than two seconds ago.
    /// Newly checked ancestor folders are then recorded with that older ancestor's time, so a
    /// cached verdict never outlives the original two-second window. For example, if C:\S was
    /// cached 1.5 s ago, checking C:\S\a\f.txt checks f.txt and a, then records a for only 0.5 s
    /// more.
    /// </summary>
    public static void NoLinks(string path) {
        string full=Path.GetFullPath(path);
        var now=DateTime.UtcNow;
        var checkedAt=now; var chain=new List<string>(); bool entered=true;
        while(!string.IsNullOrEmpty(full)) {
            DateTime at;
            if(!entered && LinkFreeAt163(full,now,out at)) { checkedAt=at; break; }
            bool dir=Directory.Exists(full);
            // Elements that do not exist yet, such as a download target, are not checked, but the
            // walk still continues to their parent.
            if(dir || File.Exists(full)) CloudPaths121.Check(full, File.GetAttributes(full));
            if(!entered && dir) chain.Add(full);
            entered=false;
            var parent=Directory.GetParent(full); full=parent==null?null:parent.FullName;
        }
        RememberLinkFree163(chain, checkedAt);
    }
    /// <summary>
    /// Maps a '/'-separated relative path to a full path under the root, for example root C:\S and
    /// "a/b.txt" become C:\S\a\b.txt. Empty or unsafe input, a result outside the root and an
    /// over-long result all throw `IOException`. Callers use it both to get a path and purely as a
    /// validator.
    /// </summary>
    static int unsyncedMirror113;
    /// <summary>
    /// Counts, without changing anything, what a mirror still has to sync: LocalBefore = local files
    /// that are new, changed (by hash) or gone since their synced entry (online-only placeholders are
    /// not read); RemoteBefore = manifest files in the pair's scope that are new or at another version
    /// than their entry. Status is SYNC_OK, STOPPED when stop asks, or SYNC_ERROR with the reason.
    /// </summary>
    public static SyncReport171 SelectiveMirrorReport113(SyncPair171 pair, Func<bool> stop, List<NetworkSyncItem167> manifest) {
        var report=new SyncReport171{PairId=pair.PairId};
        try {
            ValidateRoot(pair);
            var files=(pair.Entries??new List<SyncEntry171>()).Where(e=>!e.Folder).GroupBy(e=>e.Path,StringComparer.OrdinalIgnoreCase).ToDictionary(g=>g.Key,g=>g.First(),StringComparer.OrdinalIgnoreCase);
            var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(var file in Directory.EnumerateFiles(pair.LocalRoot,"*",SearchOption.AllDirectories)) {
                if(stop()) { report.Status="STOPPED"; return report; }
                var relative=file.Substring(pair.LocalRoot.TrimEnd(Path.DirectorySeparatorChar).Length+1).Replace(Path.DirectorySeparatorChar,'/');
                if(relative.Split('/').Any(x=>x.StartsWith(".galrilor-",StringComparison.OrdinalIgnoreCase))) continue;
                seen.Add(relative); SyncEntry171 entry;
                if(!files.TryGetValue(relative,out entry)) { report.LocalBefore++; continue; }
                if(entry.Online160 || CloudFiles160.IsPlaceholder(file)) continue;
                if(HashFile(file)!=entry.Hash) report.LocalBefore++;
            }
            report.LocalBefore+=files.Values.Count(e=>!e.Online160 && !seen.Contains(e.Path));
            if(manifest!=null) {
                var items=manifest.Where(x=>x!=null && x.Item!=null).Select(x=>x.Item).ToList(); var byId=items.Where(x=>x.Id!=null).GroupBy(x=>x.Id).ToDictionary(g=>g.Key,g=>g.First());
                Func<SyncItem171,bool> inScope=item=>{ if(pair.Workspace99) return true; var hops=0; for(var cur=item; cur!=null && hops++<64; ) { if(cur.Parent==pair.RemoteRoot) return true; SyncItem171 up; cur=cur.Parent!=null && byId.TryGetValue(cur.Parent,out up) ? up : null; } return false; };
                var synced=files.Values.Where(e=>e.Id!=null).GroupBy(e=>e.Id).ToDictionary(g=>g.Key,g=>g.First().Version);
                foreach(var item in items.Where(x=>!x.Folder && (x.State==null || x.State=="ready") && inScope(x))) { long version; if(!synced.TryGetValue(item.Id,out version) || version!=item.Version) report.RemoteBefore++; }
            }
            report.Status="SYNC_OK";
        } catch(IOException e) { report.Status="SYNC_ERROR"; report.Notes.Add(e.Message); }
        catch(UnauthorizedAccessException e) { report.Status="SYNC_ERROR"; report.Notes.Add(e.Message); }
        Interlocked.Exchange(ref unsyncedMirror113,report.LocalBefore);
        return report;
    }
    /// <summary>
    /// True when the last SelectiveMirrorReport113 found local work not yet synced.
    /// </summary>
    public static bool HasUnsyncedMirrorWork() { return Volatile.Read(ref unsyncedMirror113)>0; }
    public static string LocalPath(string root,string relative) {
        if (!string.IsNullOrEmpty(relative) && relative.Split('/').All(s=>SafeName(s))) {
            var rootFull=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;
            var full=Path.GetFullPath(Path.Combine(root, relative.Replace('/',Path.DirectorySeparatorChar)));
            // Comparing against the root with a trailing separator stops a sibling such as C:\Sx
            // from passing as inside C:\S.
            if(!full.StartsWith(rootFull,StringComparison.OrdinalIgnoreCase) || full.Length>SyncEngine171.MaxPath149) throw new IOException("Lokasi file terlalu panjang atau di luar folder sinkronisasi.");
            NoLinks(full); return full;
        }
        throw new IOException("Nama/path file tidak didukung Windows: "+relative);
    }
    /// <summary>
    /// Called through `Guard` throughout a cycle. Any failure throws `IOException`, so a
    /// disconnected drive or a swapped folder halts work instead of being seen as a mass deletion.
    /// The marker must be 128 bytes or fewer and its text must match `PairId` exactly.
    /// </summary>
    public static void ValidateRoot(SyncPair171 p) {
        if(p==null||p.Schema!="galrilor-sync171-pair"||string.IsNullOrEmpty(p.PairId)||string.IsNullOrEmpty(p.LocalRoot)||string.IsNullOrEmpty(p.RemoteRoot)) throw new IOException("Pengaturan pasangan sinkronisasi tidak lengkap.");
        NoLinks(p.LocalRoot); if(!Directory.Exists(p.LocalRoot)) throw new IOException("Folder sinkronisasi tidak tersedia. Sambungkan drive yang sama.");
        string marker=Path.Combine(p.LocalRoot,Marker); NoLinks(marker);
        if(!File.Exists(marker) || new FileInfo(marker).Length>128 || File.ReadAllText(marker)!=p.PairId) throw new IOException("Penanda folder berubah. Sinkronisasi dijeda untuk menjaga pasangan folder.");
    }
    /// <summary>
    /// Decides one path from presence, the local hash, the cloud hash and the journal hash. Neither
    /// side present gives "absent". A baseline with one side missing gives "retain". Otherwise one
    /// side only gives pull or push, equal hashes give "equal", and no baseline with differing
    /// hashes gives "conflict". With a baseline, local equal to the baseline means only the cloud
    /// changed, so "pull"; cloud equal to the baseline gives "push". For example, local x, cloud y,
    /// baseline x gives pull, and local y, cloud z, baseline x gives conflict.
    /// </summary>
    public static string Decide(bool local,bool cloud,string localHash,string cloudHash,string baseline) {
        if (!local && !cloud) return "absent";
        if (!String.IsNullOrEmpty(baseline) && (!local || !cloud)) return "retain";   // never reverse a fresh delete
        if(!local) return "pull"; if(!cloud) return "push"; if(localHash==cloudHash) return "equal";
        if(String.IsNullOrEmpty(baseline)) return "conflict";
        if(localHash==baseline) return "pull"; if(cloudHash==baseline) return "push"; return "conflict";
    }
    /// <summary>
    /// Turns the server's flat item list into a case-insensitive map from relative path to item,
    /// rewriting each item's `Path`. Ids must be unique and non-empty, and the anchor must be a
    /// ready folder. Each item's parent chain is followed until the anchor. For example, folder F
    /// "Docs" under the anchor, holding file "a.txt", maps to "Docs/a.txt".
    /// </summary>
    public static Dictionary<string,SyncItem171> RemoteTree(List<SyncItem171> items, string anchor) {
        var byId=new Dictionary<string,SyncItem171>(StringComparer.Ordinal);
        foreach(var i in items) { if(String.IsNullOrEmpty(i.Id)||byId.ContainsKey(i.Id)) throw new IOException("Manifest server tidak konsisten."); byId.Add(i.Id,i); }
        SyncItem171 root; if(!byId.TryGetValue(anchor,out root) || !root.Folder || root.State!="ready") throw new IOException("Folder pasangan di server tidak tersedia/izin berubah.");
        var useful=new Dictionary<string,SyncItem171>(StringComparer.OrdinalIgnoreCase);
        foreach(var item in items.Where(x=>x.Id!=anchor)) {
            // `seen` starts with the item's own id, so a chain that loops back to the item or
            // revisits any ancestor throws as a cycle.
            var parts=new List<string>{item.Name}; var seen=new HashSet<string>{item.Id}; string p=item.Parent; bool under=false;
            while(!String.IsNullOrEmpty(p)) {
                if(p==anchor) { under=true; break; }
                if(!seen.Add(p)) throw new IOException("Siklus folder pada manifest server.");
                // A parent id absent from the list ends the chain without reaching the anchor, and
                // the item is then dropped as not part of this pair.
                SyncItem171 q; if(!byId.TryGetValue(p,out q)) break;
                if(!q.Folder) throw new IOException("Induk manifest bukan folder.");
                parts.Add(q.Name); p=q.Parent;
            }
            if(!under) continue;
            foreach(var part in parts) if(!SafeName(part)) throw new IOException("Nama di folder server belum cocok untuk Windows: "+item.Name);
            parts.Reverse(); item.Path=String.Join("/",parts);
            // Two server items whose paths differ only in letter case cannot coexist on Windows,
            // so the whole tree is rejected.
            if(useful.ContainsKey(item.Path)) throw new IOException("Nama berbeda huruf besar/kecil bentrok di Windows: "+item.Path);
            useful.Add(item.Path,item);
            if(useful.Count>MaxEntries) throw new IOException("Pasangan melewati batas 100.000 entri. Pilih folder yang lebih kecil.");
        }
        return useful;
    }
    /// <summary>
    /// Iterative depth-first scan using a stack of relative paths. Every directory and entry goes
    /// through `LocalPath` and the link checks before its attributes are read. Items carry no hash;
    /// hashing happens later per key.
    /// </summary>
    static Dictionary<string,SyncItem171> LocalTree(string root) {
        var result=new Dictionary<string,SyncItem171>(StringComparer.OrdinalIgnoreCase);
        var stack=new Stack<string>(); stack.Push(""); 
        while(stack.Count>0) { string rel=stack.Pop(), full=rel==""?root:LocalPath(root,rel); NoLinks(full);
            foreach(var p in Directory.GetFileSystemEntries(full)) { string name=Path.GetFileName(p);
                // Own safety/journal files are never sync payload.
                if(name.StartsWith(".galrilor-",StringComparison.OrdinalIgnoreCase)) continue;
                if(!SafeName(name)) throw new IOException("Nama lokal belum cocok untuk server: "+name);
                string childRel=rel==""?name:rel+"/"+name, childFull=LocalPath(root,childRel);
                var attr=File.GetAttributes(childFull); CloudPaths121.Check(childFull,attr);
                bool dir=(attr&FileAttributes.Directory)!=0;
                // Reached only if the file system returns two entries equal ignoring case, which
                // the case-insensitive map cannot hold.
                if(result.ContainsKey(childRel)) throw new IOException("Nama lokal bentrok: "+childRel);
                result.Add(childRel,new SyncItem171{Path=childRel,Name=name,Folder=dir,State="ready"});
                if(dir) stack.Push(childRel);
                if(result.Count>MaxEntries) throw new IOException("Pasangan melewati batas 100.000 entri.");
            }
        }
        return result;
    }
    /// <summary>
    /// Writes or refreshes the journal entry for a path from a server item. It returns without
    /// saving when the id, hash, version, kind, local identity and tracking flag all match.
    /// Otherwise every entry at that path, ignoring case, is replaced by a single new entry, and
    /// the save is triggered.
    /// </summary>
    void Remember(string path, SyncItem171 item) {
        lock (journalGate87) {
        if (journalIndex87 == null) {
            journalIndex87 = pair.Entries.ToDictionary(e => e.Path, e => e, StringComparer.OrdinalIgnoreCase);
        }
        SyncEntry171 old;
        journalIndex87.TryGetValue(path, out old);
        // An unreadable identity is stored as "", which later stops identity-based rename matching
        // for this entry.
        string localIdentity=RememberIdentity182(path,item);
        if (old != null && old.Id == item.Id && old.Hash == item.Hash && old.Version == item.Version && old.Folder == item.Folder
            && old.LocalIdentity182==localIdentity && old.Tracked99==Reconcile99) {
            return;
        }
        pair.Entries.RemoveAll(e=>String.Equals(e.Path,path,StringComparison.OrdinalIgnoreCase));
        var entry=new SyncEntry171{Path=path,Id=item.Id,Folder=item.Folder,Hash=item.Hash,Version=item.Version,LocalIdentity182=localIdentity,Tracked99=Reconcile99};
        pair.Entries.Add(entry);
        journalIndex87[path]=entry;
        if (SaveSoon157 != null) SaveSoon157(); else save();
        }
    }
    /// <summary>
    /// Called before and after each await that touches disk or server, so a pause or a root change
    /// takes effect between steps. It throws `IOException` for a root problem and
    /// `OperationCanceledException` when paused.
    /// </summary>
    void Guard() {
        if (DateTime.UtcNow >= validDue159) {
            ValidateRoot(pair);
            validDue159 = DateTime.UtcNow.AddSeconds(1);
        }
        if(paused()) throw new OperationCanceledException("Sinkronisasi dijeda.");
    }
    /// <summary>
    /// Copies a local file to a staging file in the root before upload, so the bytes that are
    /// hashed and sent cannot change mid-transfer. It needs free space of the file size plus 64 MiB
    /// and flushes the copy to disk. The staging file is deleted on failure. On success the caller
    /// owns it, and the push closure deletes it in its `finally`.
    /// </summary>
    public static string Snapshot(string root,string relative,out string sha) {
        string source=LocalPath(root,relative), stage=Path.Combine(root,".galrilor-stage-"+Guid.NewGuid().ToString("N"));
        NoLinks(root);
        try {
            using(var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read)) {
                var drive=new DriveInfo(Path.GetPathRoot(root)); if(drive.AvailableFreeSpace<input.Length+SyncEngine171.HashFileLimit160) throw new IOException("Ruang lokal belum cukup untuk snapshot transfer.");
                using(var output=new FileStream(stage,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { input.CopyTo(output); output.Flush(true); }
            }
            sha=HashFile(stage); return stage;
        } catch { if(File.Exists(stage)) File.Delete(stage); throw; }
    }
    static string ConflictPath(string root,string relative) {
        string parent=ParentPath(relative), name=FileName(relative);
        string ext=Path.GetExtension(name), stem=Path.GetFileNameWithoutExtension(name);
        if(ext.Length>20) ext=ext.Substring(0,20); if(stem.Length>65) stem=stem.Substring(0,65);
        string copy=stem+" (konflik PC "+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+" "+Guid.NewGuid().ToString("N").Substring(0,6)+")"+ext;
        return LocalPath(root,parent==""?copy:parent+"/"+copy);
    }
    /// <summary>
    /// Places a verified download. An absent target with no expected local hash is a plain move. An
    /// absent target with an expected hash means the local file moved, so it throws. An existing
    /// target must still hash to the expected value. It is then swapped out with `File.Replace`,
    /// the previous content goes to the history folder, and that history path is returned.
    /// </summary>
    public static string CommitDownload(string root,string relative,string staged,string expectedLocal) {
        string current=LocalPath(root,relative);
        NoLinks(staged);
        if(Directory.Exists(current)) throw new IOException("File server berbenturan dengan folder lokal.");
        if(!File.Exists(current)) {
            if(expectedLocal!=null) throw new IOException("File lokal dipindahkan saat transfer; ditinjau pada siklus berikut.");
            File.Move(staged,current); return null;
        }
        // A null expectation with an existing file means the file appeared after the scan. Both
        // this and a changed hash throw, so the local edit is kept and the next cycle decides
        // again.
        if(expectedLocal==null || HashFile(current)!=expectedLocal) throw new IOException("File lokal berubah saat unduh; perubahan lokal dipertahankan.");
        string history=Path.Combine(root,".galrilor-history"); NoLinks(history); Directory.CreateDirectory(history);
        // The history name joins a millisecond UTC time, a full GUID and the original file name,
        // so repeated replacements of one file never collide.
        string old=Path.Combine(history,DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff")+"-"+Guid.NewGuid().ToString("N")+"-"+FileName(relative));
        NoLinks(current); File.Replace(staged,current,old); return old;
    }
    /// <summary>
    /// Downloads one file. The staging file sits in the destination's own folder, so the final move
    /// or replace stays on one volume. Staged size and hash must equal the server item before
    /// `CommitDownload` runs. The journal is updated only after the file is in place.
    /// </summary>
    async Task FetchFile(SyncItem171 item, string relative, string localHash, SyncReport171 report) {
        Guard(); ProgressNow100("Mengunduh", relative); string destination=LocalPath(pair.LocalRoot,relative);
        string staged=Path.Combine(Path.GetDirectoryName(destination), StageName149());
        try {
            var drive=new DriveInfo(Path.GetPathRoot(pair.LocalRoot));
            if(drive.AvailableFreeSpace<item.Size+HashFileLimit160) throw new IOException("Ruang laptop belum cukup untuk salinan file cloud.");
            await remote.Pull(item,staged);
            Guard(); if(new FileInfo(staged).Length!=item.Size || await Task.Run(()=>HashFile(staged))!=item.Hash) throw new IOException("Checksum unduhan sinkronisasi berbeda.");
            // If the history copy's hash differs from the hash seen at decision time, the local
            // file changed between the check and the replace. The user is warned that that edit
            // survives only in history.
            var retained=await Task.Run(()=>CommitDownload(pair.LocalRoot,relative,staged,localHash)); if(retained!=null) { string currentHash=await Task.Run(()=>HashFile(retained)); if(currentHash!=localHash) report.Warn("Perubahan bersamaan tersimpan di Riwayat lokal: "+relative); }
            Remember(relative,item); report.Downloaded++; Completed98(relative, item.Size, false); note("Tersinkron ke PC: "+relative);
        } finally { if(File.Exists(staged)) File.Delete(staged); }
    }
    /// <summary>
    /// One sync pass. Renames and deletions run before per-path work. Per-path exceptions are
    /// recorded and the path is stopped, while a cancellation ends the loop with PAUSED. Any other
    /// escaping exception is held in `fatal` until the started parallel transfers finish, then
    /// rethrown. The returned report's Status is set from its counters when the pass ran to the
    /// end.
    /// </summary>
    public async Task<SyncReport171> Cycle() {
        Guard();
        ProgressNow100("Membaca daftar cloud","");
        // `Resumed164` runs before the manifest fetch, so a pair the user re-enabled after a mass
        // hold starts the cycle cleared.
        var report=new SyncReport171{PairId=pair.PairId}; Resumed164(); var snapshot=new RemoteSnapshot113(await remote.Fetch(),pair);
        Guard();
        ProgressNow100("Memeriksa folder laptop",""); var scanBlocked87=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var path in Excluded157(pair)) scanBlocked87.Add(path);
        Dictionary<string,SyncItem171> local;
        // Computer-folder pairs use `ComputerScan87`, whose blocked paths join the exclusions.
        // Skipped items not explained by a note still raise `Attention`, which sets the final
        // status to ATTENTION.
        if(pair.ComputerFolder87) {
            ComputerScan87 scan=await Task.Run(()=>ComputerScan87.Read(pair.LocalRoot, paused));
            local=scan.Items; scanBlocked87.UnionWith(scan.Blocked);
            foreach(var note87 in scan.Notes) report.Warn("Tidak disinkronkan: "+note87);
            if(scan.Skipped>scan.Notes.Count) report.Attention+=scan.Skipped-scan.Notes.Count;
        } else {
            local=await Task.Run(()=>LocalTree(pair.LocalRoot));
        }
        var cloud=await PrepareRemote113(snapshot,report,scanBlocked87); Guard();
        // Blocked and excluded paths are removed from the local map so they are neither uploaded
        // nor seen as deleted.
        foreach(var k in local.Keys.Where(k=>ComputerScan87.Covers(scanBlocked87,k)).ToArray()) local.Remove(k);
        var tracked=new Dictionary<string,SyncEntry171>(StringComparer.OrdinalIgnoreCase);
        // Journal integrity check: a null entry, an empty path or a duplicate path (ignoring case)
        // throws. `LocalPath` is called only to validate each stored path.
        foreach(var e in pair.Entries.Where(e=>e==null || !ComputerScan87.Covers(scanBlocked87,e.Path))) { if(e==null||String.IsNullOrEmpty(e.Path)||tracked.ContainsKey(e.Path)) throw new IOException("Jurnal sinkronisasi tidak valid."); LocalPath(pair.LocalRoot,e.Path); tracked.Add(e.Path,e); }
        // Folder renames and deletes must happen before per-file work.
        var renamedFolders87=await Renames182(local,cloud,report,scanBlocked87);
        // Deletion handling skips paths that are scan-blocked and paths returned by the rename
        // pass, including folders just moved.
        var deleted87=await Deletions99(local,cloud,new HashSet<string>(scanBlocked87.Concat(renamedFolders87),StringComparer.OrdinalIgnoreCase),report);
        renamedFolders87.UnionWith(deleted87);
        // Server items in trash or deleted state, together with everything beneath them, are
        // removed after the deletion pass so that the main loop never downloads them.
        var hidden99=cloud.Where(x=>x.Value.State=="trash" || x.Value.State=="deleted").Select(x=>x.Key).ToArray();
        foreach(var k in cloud.Keys.Where(k=>ComputerScan87.Covers(hidden99,k)).ToArray()) cloud.Remove(k);
        // Rebuilt because the rename and deletion passes may have changed, moved or removed
        // journal entries.
        tracked=pair.Entries.Where(e=>!ComputerScan87.Covers(scanBlocked87,e.Path)).ToDictionary(e=>e.Path,e=>e,StringComparer.OrdinalIgnoreCase);
        // Keys are sorted by depth, then by name, so every parent is handled before its children.
        // For example, "b/c" and "a" sort as "a", "b", "a/x", "b/c".
        var keys=local.Keys.Union(cloud.Keys).Union(tracked.Keys).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(k=>k.Count(c=>c=='/')).ThenBy(k=>k,StringComparer.OrdinalIgnoreCase).ToArray();
        if(keys.Length>SyncEngine171.MaxEntries) throw new IOException("Jurnal pasangan melewati 100.000 entri.");
        if(Placeholders160!=null && SkipWarm160==null) {
            var holders160=Placeholders160;
            SkipWarm160=full=>holders160.Online(full)!=null;
        }
        // Background hashing starts over the same key order, so files near the front of the loop
        // are more likely to be cached when reached.
        Prefetch160(local,keys);
        var stopped=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        progressTotal100=keys.Length; progressIndex100=0;
        // `halt157` is set by a parallel transfer that was cancelled, so the loop stops at its
        // next key even though the exception surfaced on another task.
        var inflight=new List<Task>(); bool halt157=false; Exception fatal=null;
        try {
        foreach(var relative in keys) {
            progressIndex100++; ProgressNow100("Memeriksa file",relative);
            if(paused() || halt157) { report.Status="PAUSED"; break; }
            // Skips paths under a folder moved or deleted this cycle, and any path below a path
            // stopped earlier, since its parent's state is uncertain.
            if(ComputerScan87.Covers(renamedFolders87,relative) || Below159(stopped,relative)) continue;
            SyncItem171 l, r; SyncEntry171 old;
            local.TryGetValue(relative,out l); cloud.TryGetValue(relative,out r); tracked.TryGetValue(relative,out old);
            try {
                Guard(); if(l==null && r==null) continue; string full=LocalPath(pair.LocalRoot,relative); string parent=ParentPath(relative); SyncItem171 cloudParent=null;
                // A non-ready server state stops the path and, through `Below159`, everything
                // beneath it. Queued, processing and uploading count as pending, while held counts
                // separately; notes are capped at 80 entries.
                if(r!=null && r.State!="ready") { if(r.State=="queued"||r.State=="processing"||r.State=="uploading") { report.Pending100++; if(report.Notes.Count<80) report.Notes.Add("Menunggu pemeriksaan server: "+relative); } else if(r.State=="held") { report.Held163++; if(report.Notes.Count<80) report.Notes.Add("Ditahan server: "+relative); } else report.Warn("Status file/folder server perlu perhatian: "+relative); stopped.Add(relative); continue; }
                // keep the ordinary side when the other side disappeared
                if(old!=null && (l==null||r==null)) { if(l!=null||r!=null) report.Warn("Dihapus/dipindah di satu sisi; salinan sisi lain dipertahankan: "+relative); stopped.Add(relative); continue; }
                // A child is handled only when its parent is a ready cloud folder and an existing
                // local folder. Otherwise the parent is stopped, so all its siblings are skipped
                // too.
                if(parent!="") { string block=null;
                    if(!cloud.TryGetValue(parent,out cloudParent)) block="Folder induk belum tersedia di cloud";
                    else if(!cloudParent.Folder) block="Nama induk di cloud berupa file";
                    else if(cloudParent.State!="ready") block="Folder induk cloud belum siap ("+cloudParent.State+")";
                    else if(!Directory.Exists(LocalPath(pair.LocalRoot,parent))) block="Folder induk lokal berubah atau belum tersedia";
                    if(block!=null) { report.Warn(block+": "+parent+". Isi folder dipertahankan dan akan diperiksa lagi."); stopped.Add(parent); continue; }
                }
                // For folders, a file/folder clash stops the path. The missing side is then
                // created, and the server's reply must confirm the id, kind, ready state, name and
                // parent. The new item is stored in `cloud` so that children sorted later can find
                // their parent's id.
                if((l!=null && l.Folder) || (r!=null && r.Folder)) { if(l!=null && r!=null && l.Folder!=r.Folder) { report.Warn("Nama folder/file berbenturan: "+relative); stopped.Add(relative); continue; } if(l==null) { Directory.CreateDirectory(full); report.Folders++; } if(r==null) { string remoteParent=parent==""?RemoteParent99:cloudParent.Id; r=await remote.MakeFolder(remoteParent,FileName(relative)); Guard(); if(r==null || String.IsNullOrEmpty(r.Id) || !r.Folder || r.State!="ready" || r.Name!=FileName(relative) || (r.Parent??"")!=(remoteParent??"")) throw new IOException("Pembuatan folder belum dikonfirmasi lengkap oleh server. Akan diperiksa lagi."); r.Path=relative; cloud[relative]=r; report.Folders++; }
                    if(!Directory.Exists(full)) throw new IOException("Folder lokal berubah saat diperiksa. Jurnal belum diperbarui.");
                    Remember(relative,r); continue;
                }
                if(l==null && r==null) continue;
                // An online-only file's hash comes from its placeholder rather than its content.
                // Otherwise the cache is tried, and only then is the file read on a worker thread.
                string online=null; if(l!=null && !l.Folder) online=Online160(full);
                // A journal entry still flagged online for a file that is now fully local has the
                // flag cleared.
                if(l!=null && online==null && old!=null && old.Online160) MarkOnline160(relative,false);
                string localHash=null; if(l!=null) localHash=online??HashKnown163(full)??await Task.Run(()=>HashCached159(full));
                // Server versions need a 64-character hash, a version of at least 1 and a
                // non-negative size. Incomplete ones are skipped without stopping the path.
                if(r!=null && (String.IsNullOrEmpty(r.Hash)||r.Hash.Length!=64||r.Version<1||r.Size<0)) { report.Warn("Versi server belum lengkap: "+relative); continue; }
                // The placeholder logic returns null for normal handling, the `Done160` sentinel
                // when it finished the path itself, or deferred download work that runs inline or
                // in the pool.
                var stream160=Placeholder160(relative,full,l,r,old,online,report);
                    if(stream160!=null) {
                        if(!ReferenceEquals(stream160,Done160)) {
                            if(Parallel157>1) {
                                var key160=relative; await Pool157(inflight,()=>Guarded157(key160,stream160,report,stopped,()=>halt157=true)); continue;
                            }
                            await stream160(); continue;
                        }
                        continue;
                    }
                    bool haveLocal=l!=null, haveCloud=r!=null; var localHash2=localHash; string cloudHash=r==null?null:r.Hash; string baseline=old==null?null:old.Hash;
                    string decision=Decide(haveLocal,haveCloud,localHash2,cloudHash,baseline);
                    if(decision=="equal") { Remember(relative,r); report.Unchanged++; continue; }
                    if(decision=="conflict") {
                        // `Preserve` returns true when it saved a new conflict copy and false when
                        // an identical one already existed. Either way the cloud version is then
                        // downloaded over the local file, with the local hash as the expected
                        // value.
                        bool first = await Task.Run(()=>ConflictStore41.Preserve(pair,relative,localHash,r));
                        if(first) report.Conflicts++; note(first?"Salinan konflik lokal disimpan: "+relative:"Salinan konflik yang sama digunakan kembali: "+relative); await FetchFile(r,relative,localHash2,report); continue;
                    }
                    if(decision=="pull") {
                        if(Parallel157>1) {
                            var item172=r; var hash172=localHash2; var key=relative;
                            await Pool157(inflight,()=>Guarded157(key,()=>FetchFile(item172,key,hash172,report),report,stopped,()=>halt157=true));
                        } else await FetchFile(r,relative,localHash2,report);
                        continue;
                    }
                    if(decision=="push") {
                        // Only an overwrite of an existing cloud file counts toward the
                        // mass-change guard; creating a new file does not.
                        if(r!=null) Mass164(relative,report);
                        var known=r; var folderNode=cloudParent; var pushKey=relative; var top=parent;
                        // The push snapshots the file, uploads the staging copy under the parent
                        // folder's id (or the pair root for top-level files), and then checks the
                        // server's hash and size against the snapshot.
                        Func<Task> push=async()=>{
                            ProgressNow100("Menyiapkan unggahan",pushKey);
                            var prepared=await Task.Run(()=>{ string sha; string stage=Snapshot(pair.LocalRoot,pushKey,out sha); return new[]{stage,sha}; });
                            string staged=prepared[0], stagedHash=prepared[1];
                            try {
                                Guard(); ProgressNow100("Mengunggah",pushKey);
                                var uploaded=await remote.Push(staged,top==""?RemoteParent99:folderNode.Id,FileName(pushKey),known);
                                if(uploaded.Hash!=stagedHash || uploaded.Size!=new FileInfo(staged).Length) throw new IOException("Bukti unggahan sinkronisasi tidak cocok.");
                                // The version must rise by exactly one from the known version, for
                                // example from 3 to 4. Any other number means another publish
                                // happened in between, and a warning is recorded.
                                if(known!=null && uploaded.Version!=known.Version+1) report.Warn("Ada publikasi versi bersamaan; periksa riwayat server: "+pushKey);
                                Remember(pushKey,uploaded); report.Uploaded++; Completed98(pushKey,uploaded.Size,true); note("Tersinkron ke Galrilor: "+pushKey);
                            } finally { if(File.Exists(staged)) File.Delete(staged); }
                        };
                        if(Parallel157>1) await Pool157(inflight,()=>Guarded157(pushKey,push,report,stopped,()=>halt157=true));
                        else await push();
                        continue;
                    }
            } catch(OperationCanceledException) { report.Status="PAUSED"; break; }
            catch(SyncPending100 pending) { report.Pending100++; if(report.Notes.Count<80) report.Notes.Add(relative+": "+pending.Message); }
            catch(Exception ex) { report.Warn(relative+": "+ex.Message); stopped.Add(relative); }
        }
        } catch(Exception ex) { fatal=ex; }
        // Prefetch is cancelled, but `Free160` later awaits its task. The in-flight transfers are
        // awaited before any rethrow so that none outlives the cycle.
        StopPrefetch160();
        // Wait for every already-started parallel transfer before returning.
        if(inflight.Count>0) await Task.WhenAll(inflight);
        if(fatal!=null) ExceptionDispatchInfo.Capture(fatal).Throw();
        // Freeing space runs only after a complete pass, and never for blocked, moved, deleted or
        // stopped paths.
        if(report.Status=="RUNNING") await Free160(report,new HashSet<string>(scanBlocked87.Concat(renamedFolders87).Concat(stopped),StringComparer.OrdinalIgnoreCase));
        // Final status precedence is ATTENTION, then CONFLICT_COPIES_SAVED, then WAITING_SERVER,
        // then SYNC_OK. Only a SYNC_OK cycle rearms the mass-change guard.
        if(report.Status=="RUNNING") report.Status=report.Attention>0?"ATTENTION":(report.Conflicts>0?"CONFLICT_COPIES_SAVED":(report.Pending100>0?"WAITING_SERVER":"SYNC_OK"));
        if(report.Status=="SYNC_OK") MassGuard164.Rearm(pair.PairId);
        report.Finished=DateTime.UtcNow.ToString("o"); return report;
    }
    /// <summary>
    /// True when the journal still describes the server item exactly: same id, kind and version,
    /// and for files the same hash. Deletions use it so that only unchanged items are trashed or
    /// mirrored.
    /// </summary>
    public static bool Revision99(SyncEntry171 entry,SyncItem171 remote) {
        return remote!=null && entry.Id==remote.Id && entry.Folder==remote.Folder
            && entry.Version==remote.Version && (entry.Folder || entry.Hash==remote.Hash);
    }
    /// <summary>
    /// Removes the path and everything beneath it from the journal, resets the index and saves
    /// immediately rather than batching.
    /// </summary>
    void Forget99(string path) {
        pair.Entries.RemoveAll(e=>String.Equals(e.Path,path,StringComparison.OrdinalIgnoreCase)
            || e.Path.StartsWith(path+"/",StringComparison.OrdinalIgnoreCase));
        journalIndex87=null; save();
    }
    /// <summary>
    /// True only if every local item at or under the path has a journal entry of the same kind and
    /// every file still has its journaled hash. Online-only files use their placeholder hash. A new
    /// file added inside a trashed folder therefore returns false.
    /// </summary>
    bool LocalUnchanged99(string path,SyncEntry171 entry,Dictionary<string,SyncItem171> local) {
        var expectation=pair.Entries.Where(e=>e.Path==path || e.Path.StartsWith(path+"/",StringComparison.OrdinalIgnoreCase))
            .ToDictionary(e=>e.Path,StringComparer.OrdinalIgnoreCase);
        foreach(var item in local.Where(x=>x.Key==path || x.Key.StartsWith(path+"/",StringComparison.OrdinalIgnoreCase))) {
            SyncEntry171 e;
            if(!expectation.TryGetValue(item.Key,out e) || e.Folder!=item.Value.Folder)
                return false;
            if(!e.Folder && LocalHash160(LocalPath(pair.LocalRoot,item.Key))!=e.Hash)
                return false;
        }
        return true;
    }
    /// <summary>
    /// Mirrors a cloud trash locally by moving the file or folder into the history folder under a
    /// unique name instead of deleting it. Placeholders are released first.
    /// </summary>
    void RetainDeleted99(string relative) {
        DropOnline160(relative);
        string source=LocalPath(pair.LocalRoot,relative);
        string history=Path.Combine(pair.LocalRoot,".galrilor-history"); NoLinks(history);
        Directory.CreateDirectory(history);
        string destination=Path.Combine(history,
            "cloud-trash-"+DateTime.UtcNow.ToString("yyyyMMddHHmmssfff")+"-"+Guid.NewGuid().ToString("N"));
        if(Directory.Exists(source)) Directory.Move(source,destination);
        else if(File.Exists(source)) File.Move(source,destination);
    }
    /// <summary>
    /// Propagates deletions for tracked journal entries, deepest first and files before folders at
    /// the same depth, so contents are handled before their folder. If the cloud item is in trash
    /// and unchanged, the local copy goes to history. If the local copy is gone and the cloud item
    /// is ready and unchanged, the cloud item is trashed. The returned set holds handled or
    /// deferred paths.
    /// </summary>
    async Task<HashSet<string>> Deletions99(Dictionary<string,SyncItem171> local,
        Dictionary<string,SyncItem171> cloud,HashSet<string> excluded,SyncReport171 report) {
        var blocked=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if(!Reconcile99) return blocked;
        var mutator=remote as ISyncMutations99;
        if(mutator==null) return blocked;
        PrepareOnlineDeletes160(local,report);
        foreach(var entry in pair.Entries.Where(e=>e.Tracked99)
            .OrderByDescending(e=>e.Path.Count(c=>c=='/')).ThenBy(e=>e.Folder)
            .ToArray()) {
            if(ComputerScan87.Covers(excluded,entry.Path) || ComputerScan87.Covers(blocked,entry.Path)) continue;
            SyncItem171 l, r;
            local.TryGetValue(entry.Path,out l); cloud.TryGetValue(entry.Path,out r);
            // An entry absent from the server listing altogether is left for the main loop, which
            // stops it.
            if(r==null) continue;
            try {
                Guard();
                if(r.State=="trash" && Revision99(entry,r)) {
                    if(l!=null) {
                        if(!LocalUnchanged99(entry.Path,entry,local)) {
                            report.Warn("File cloud di Sampah, perubahan lokal dipertahankan: "+entry.Path);
                            blocked.Add(entry.Path); continue;
                        }
                        RetainDeleted99(entry.Path); report.DeletedLocal99++; Mutated99(entry.Path,"Ke riwayat lokal");
                        note("Dipindahkan ke riwayat lokal: "+entry.Path);
                    }
                    Forget99(entry.Path);
                    // Local keys under the removed path are dropped so the main loop does not
                    // upload them again.
                    foreach(var stale in local.Keys.Where(k=>k==entry.Path
                        || k.StartsWith(entry.Path+"/",StringComparison.OrdinalIgnoreCase)).ToArray())
                        local.Remove(stale);
                    blocked.Add(entry.Path); continue;
                }
                // An online-only file missing locally is not trashed in the cloud while
                // placeholders are inactive or a mass disappearance was detected.
                if(l==null && entry.Online160 && !onlineDeletes160) {
                    HoldOnlineDelete160(entry,report,blocked);
                    continue;
                }
                if(l==null && r.State=="ready" && Revision99(entry,r)) {
                    Mass164(entry.Path,report);
                    // The cloud call is conditional on the item being unchanged. The journal is
                    // forgotten only after it succeeds, so a failure leaves the entry for a later
                    // cycle.
                    await mutator.TrashUnchanged99(r); Guard();
                    Forget99(entry.Path); r.State="trash"; blocked.Add(entry.Path);
                    report.DeletedCloud99++; Mutated99(entry.Path,"Di Sampah cloud");
                    note("Dipindahkan ke Sampah cloud: "+entry.Path);
                } else if(l==null && r.State=="ready") {
                    report.Warn("Penghapusan ditunda karena file cloud berubah: "+entry.Path);
                    blocked.Add(entry.Path);
                }
            } catch(OperationCanceledException) { throw; }
            catch(Exception ex) { report.Warn("Penghapusan belum disinkronkan: "+entry.Path+": "+ex.Message); blocked.Add(entry.Path); }
        }
        // Set once the pass finishes, even if some paths were deferred.
        report.DeletesPropagated=true;
        return blocked;
    }
    /// <summary>
    /// Workspace pairs address top-level server items with a null parent; other pairs use the
    /// remote root id.
    /// </summary>
    string RemoteParent99 { get { return pair.Workspace99 ? null : pair.RemoteRoot; } }
    /// <summary>
    /// In workspace mode the server list has no root item, so a synthetic anchor folder is added
    /// and parentless items are attached to it. The anchor id must be "workspace:" plus the
    /// workspace, and an item with that id throws. After the tree is built, top-level parents are
    /// set back to "".
    /// </summary>
    public static Dictionary<string,SyncItem171> RemoteTree99(List<SyncItem171> source,SyncPair171 pair) {
        if(!pair.Workspace99) return RemoteTree(source,pair.RemoteRoot);
        if(pair.RemoteRoot!="workspace:"+pair.Workspace || !pair.Drive87) throw new IOException("Identitas cerminan workspace tidak valid.");
        string anchor=pair.RemoteRoot;
        var items=new List<SyncItem171>();
        foreach(var item in source) {
            if(item.Id==anchor) throw new IOException("Identitas manifest tidak valid.");
            items.Add(new SyncItem171{Id=item.Id,Parent=String.IsNullOrEmpty(item.Parent)?anchor:item.Parent,Name=item.Name,Hash=item.Hash,State=item.State,Version=item.Version,Size=item.Size,Folder=item.Folder});
        }
        items.Add(new SyncItem171{Id=anchor,Name="File saya",Folder=true,State="ready"});
        var tree=RemoteTree(items,anchor);
        foreach(var item in tree.Values) if(item.Parent==anchor) item.Parent="";
        return tree;
    }
    /// <summary>
    /// Resolves server siblings whose names clash on Windows by renaming all but one. An item the
    /// journal already tracks is kept first, then the lowest id by ordinal order. At most 8 renames
    /// happen per cycle, and only for ready items outside blocked paths. Failures block the old
    /// path and are reported.
    /// </summary>
    async Task<Dictionary<string,SyncItem171>> PrepareRemote113(RemoteSnapshot113 snapshot,SyncReport171 report,HashSet<string> blocked) {
        var mutator=remote as ISyncMutations99; int renamed=0;
        var tracked=pair.Entries.ToLookup(e=>e.Id,StringComparer.Ordinal);
        foreach(var collision in snapshot.SiblingCollisions().ToArray()) {
            if(!Reconcile99 || mutator==null || renamed>=8) break;
            var ordered=collision.OrderByDescending(n=>tracked[n.Id].Any()).ThenBy(n=>n.Id,StringComparer.Ordinal).ToArray();
            foreach(var duplicate in ordered.Skip(1)) {
                if(!Reconcile99 || mutator==null || renamed>=8 || duplicate.State!="ready" || ComputerScan87.Covers(blocked,duplicate.Path)) continue;
                Guard(); renamed++;
                string oldPath=duplicate.Path;
                string parent=snapshot.ApiParent(duplicate,pair);
                var expected=new SyncItem171{Id=duplicate.Id,Name=duplicate.Name,Parent=parent,State=duplicate.State,Folder=duplicate.Folder,Version=duplicate.Version,Hash=duplicate.Hash,Size=duplicate.Size};
                try {
                    // The old path, the new path and every descendant's new path are validated
                    // locally before the server is asked to move anything.
                    LocalPath(pair.LocalRoot,oldPath);
                    string name=snapshot.UniqueName(duplicate);
                    string newPath=ParentPath(oldPath);
                    newPath=(newPath==""?"":newPath+"/")+name;
                    LocalPath(pair.LocalRoot,newPath);
                    if(duplicate.Folder)
                        foreach(var child in snapshot.Items.Where(n=>n.Id!=duplicate.Id && snapshot.Descendant(n,duplicate.Id)))
                            LocalPath(pair.LocalRoot,newPath+child.Path.Substring(oldPath.Length));
                    var moved=await mutator.MoveUnchanged99(expected,parent,name);
                    Guard();
                    // The move is accepted only if the reply matches the id, new name, parent,
                    // kind, ready state, version, hash and size. Snapshot paths are rewritten only
                    // after this check.
                    if(moved==null || moved.Id!=expected.Id || moved.Name!=name || (moved.Parent??"")!=(parent??"") || moved.Folder!=expected.Folder
                        || moved.State!="ready" || moved.Version!=expected.Version || moved.Hash!=expected.Hash || moved.Size!=expected.Size)
                        throw new IOException("Konfirmasi nama salinan belum cocok.");
                    duplicate.Name=name;
                    foreach(var item in snapshot.Items.Where(n=>n.Id==duplicate.Id || duplicate.Folder && snapshot.Descendant(n,duplicate.Id)))
                        item.Path=newPath+item.Path.Substring(oldPath.Length);
                    report.Renamed182++;
                    Mutated99(oldPath,"Nama salinan disesuaikan");
                    note("Semua salinan dipertahankan: "+oldPath+" → "+name);
                } catch(OperationCanceledException) { throw; }
                catch(Exception ex) { blocked.Add(oldPath); report.Warn("Nama salinan belum dikonfirmasi: "+oldPath+": "+ex.Message); }
            }
        }
        // In workspace mode, top-level items have their anchor parent blanked, and the anchor
        // itself is excluded before selection.
        foreach(var item in snapshot.Ids.Values) if(pair.Workspace99 && item.Parent==snapshot.Anchor) item.Parent="";
        var selected=new RemoteSnapshot113(snapshot.Ids.Values.Where(n=>!pair.Workspace99 || n.Id!=snapshot.Anchor),pair);
        return selected.Select(pair,blocked,report);
    }
    /// <summary>
    /// Only top-level, non-empty, safe names are honoured. Entries containing '/' are ignored
    /// rather than rejected.
    /// </summary>
    /// <summary>
    /// A cloud path with '/' separators only, no empty segments and no leading or trailing slash:
    /// "\\Foto\\2024/" becomes "Foto/2024".
    /// </summary>
    public static string Normal(string cloudPath) { return String.Join("/",(cloudPath??"").Replace('\\','/').Split(new[]{'/'},StringSplitOptions.RemoveEmptyEntries)); }
    /// <summary>The desktop client's version (the assembly version) sent when the computer registers.</summary>
    public static string Desktop() { return typeof(SyncEngine171).Assembly.GetName().Version.ToString(); }
    public static IEnumerable<string> Excluded157(SyncPair171 p) { return p==null || p.Excluded157==null ? new string[0] : p.Excluded157.Where(x=>!String.IsNullOrEmpty(x) && x.IndexOf('/')<0 && SafeName(x)).ToArray(); }
    /// <summary>
    /// Adds a top-level folder to the exclusions (duplicates ignored, ignoring case) and drops its
    /// journal entries with their subtree, so the journal no longer describes it.
    /// </summary>
    public static void Exclude157(SyncPair171 p,string name) { if(p==null || !SafeName(name) || name.IndexOf('/')>=0) throw new IOException("Nama folder tidak didukung."); if(p.Excluded157==null) p.Excluded157=new List<string>(); if(!p.Excluded157.Any(x=>String.Equals(x,name,StringComparison.OrdinalIgnoreCase))) p.Excluded157.Add(name); p.Entries.RemoveAll(e=>e!=null && e.Path!=null && (String.Equals(e.Path,name,StringComparison.OrdinalIgnoreCase) || e.Path.StartsWith(name+"/",StringComparison.OrdinalIgnoreCase))); }
    public static void Include157(SyncPair171 p,string name) { if(p!=null && p.Excluded157!=null) p.Excluded157.RemoveAll(x=>String.Equals(x,name,StringComparison.OrdinalIgnoreCase)); }
    /// <summary>
    /// Lists up to `limit` files under an excluded folder that are not in the journal or whose
    /// current hash differs from it. Paths with any reserved-prefix segment are skipped.
    /// </summary>
    public static List<string> Unsynced157(SyncPair171 p,string name,int limit=20) {
        var result=new List<string>(); string root=LocalPath(p.LocalRoot,name); if(!Directory.Exists(root)) return result;
        var shared=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        foreach(var e in p.Entries) if(e!=null && !e.Folder && e.Path!=null && !shared.ContainsKey(e.Path)) shared.Add(e.Path,e.Hash);
        string prefix=Path.GetFullPath(p.LocalRoot).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        foreach(var file in Directory.EnumerateFiles(root,"*",SearchOption.AllDirectories)) {
            // Relative paths come from cutting the root prefix off each full path, because
            // enumeration returns full paths.
            string rel=file.Substring(prefix.Length).Replace(Path.DirectorySeparatorChar,'/');
            if(rel.Split('/').Any(s=>s.StartsWith(".galrilor-",StringComparison.OrdinalIgnoreCase))) continue;
            string hash; if(!shared.TryGetValue(rel,out hash) || hash!=LocalHashStatic160(p,file)) { result.Add(rel); if(result.Count>=limit) break; }
        }
        return result;
    }
    /// <summary>Visit only a known root's subtree.</summary>
    static void MoveTree99(Dictionary<string,SyncItem171> tree,string from,string to) {
        foreach(var key in tree.Keys.Where(k=>k==from || k.StartsWith(from+"/",StringComparison.OrdinalIgnoreCase)).ToArray()) {
            var item=tree[key]; tree.Remove(key); item.Path=to+key.Substring(from.Length);
            if(key==from) item.Name=FileName(to);
            tree.Add(item.Path,item);
        }
    }
    public SyncEngine171(SyncPair171 p,ISyncTransport171 r,Action s,Func<bool> stop,Action<string> log,Func<string,string> identity):this(p,r,s,stop,log) { identity182=identity; }
    /// <summary>
    /// Reads the identity of the file at a relative path, using the injected reader when one was
    /// given.
    /// </summary>
    string Identity182(string relative) { return (identity182 ?? new Func<string,string>(LocalIdentity182.Read))(LocalPath(pair.LocalRoot,relative)); }
    string RememberIdentity182(string path,SyncItem171 item) {
        try { return Identity182(path); } catch(IOException) { return ""; }
    }
    static bool Same182(string a,string b) { return String.Equals(a,b,StringComparison.OrdinalIgnoreCase); }
    static bool Exact182(string a,string b) { return String.Equals(a,b,StringComparison.Ordinal); }
    /// <summary>
    /// Removes this exact entry object, then records the item under its new path through
    /// `Remember`.
    /// </summary>
    void Rebind182(SyncEntry171 entry,string destination,SyncItem171 item) {
        pair.Entries.Remove(entry); Remember(destination,item);
    }
    /// <summary>
    /// Carries over folder renames, shallowest first. For each tracked folder, the single cloud
    /// item with its id gives the server path, and a unique local folder with its stored identity
    /// gives the local path. A local-only change moves the server folder, a cloud-only change moves
    /// the local folder, and differing changes on both sides throw. The journal paths of the
    /// subtree are then rewritten, and `moved` keeps descendants from being handled again.
    /// </summary>
    async Task<HashSet<string>> FolderRenames99(Dictionary<string,SyncItem171> local,
        Dictionary<string,SyncItem171> cloud,SyncReport171 report,HashSet<string> excluded) {
        var blocked=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if(!Reconcile99 || !(remote is ISyncMutations99)) return blocked;
        var identities=local.Where(x=>x.Value.Folder).Select(x=>new { Path=x.Key, Id=Known163(x.Key) })
            .Where(x=>!String.IsNullOrEmpty(x.Id)).ToLookup(x=>x.Id);
        var moved=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tracked=pair.Entries.Where(e=>e.Folder).OrderBy(e=>e.Path.Count(c=>c=='/')).ToArray();
        foreach(var entry in tracked) {
            if(ComputerScan87.Covers(moved,entry.Path) || ComputerScan87.Covers(excluded,entry.Path) || ComputerScan87.Covers(blocked,entry.Path)) continue;
            var matches=cloud.Where(pairItem=>pairItem.Value.Id==entry.Id).ToArray();
            // An id missing from the cloud, or seen more than once, is not treated as a rename.
            if(matches.Length!=1) continue;
            string old=entry.Path, server=matches[0].Key;
            string laptop=local.ContainsKey(old)?old:null;
            if(!String.IsNullOrEmpty(entry.LocalIdentity182)) {
                var inode=identities[entry.LocalIdentity182].ToArray();
                if(inode.Length==1) laptop=inode[0].Path;
                else if(inode.Length>1) { blocked.Add(old); continue; }
            }
            if(laptop==null || laptop==old && server==old) continue;
            try {
                Guard();
                bool laptopChanged=laptop!=old, cloudChanged=server!=old;
                var folder=matches[0].Value;
                if(!folder.Folder || folder.State!="ready" || (laptopChanged && cloudChanged && laptop!=server))
                    throw new IOException("Perubahan nama folder berbenturan.");
                string destination=laptopChanged?laptop:server;
                // Case-only renames are refused, because case-insensitive lookups here cannot tell
                // the two names apart.
                if(String.Equals(destination,old,StringComparison.OrdinalIgnoreCase)) throw new IOException("Perubahan huruf besar/kecil perlu ditinjau.");
                if(destination.StartsWith(old+"/",StringComparison.OrdinalIgnoreCase)) throw new IOException("Folder tidak dapat dipindah ke dalam dirinya.");
                if(laptopChanged && !cloudChanged) {
                    if(String.IsNullOrEmpty(entry.LocalIdentity182) || Identity182(laptop)!=entry.LocalIdentity182 || cloud.ContainsKey(destination))
                        throw new IOException("Identitas atau tujuan folder berubah.");
                    string parentPath=ParentPath(destination), parent=RemoteParent99;
                    if(parentPath!="") {
                        SyncItem171 parentItem;
                        if(!cloud.TryGetValue(parentPath,out parentItem) || !parentItem.Folder || parentItem.State!="ready")
                            throw new IOException("Folder tujuan cloud belum siap.");
                        parent=parentItem.Id;
                    }
                    Mass164(destination,report);
                    folder=await ((ISyncMutations99)remote).MoveUnchanged99(folder,parent,FileName(destination));
                    MoveTree99(cloud,server,destination);
                } else if(cloudChanged && !laptopChanged) {
                    if(local.ContainsKey(destination)) throw new IOException("Folder tujuan lokal sudah ada.");
                    string target=LocalPath(pair.LocalRoot,destination);
                    if(!Directory.Exists(Path.GetDirectoryName(target))) throw new IOException("Folder induk lokal belum siap.");
                    Directory.Move(LocalPath(pair.LocalRoot,laptop),target); MoveTree99(local,laptop,destination);
                }
                // For example, with old "A" and destination "B/A", the entry "A/x.txt" becomes
                // "B/A/x.txt" and gets its identity reread at the new location.
                foreach(var child in pair.Entries.Where(e=>e.Path==old || e.Path.StartsWith(old+"/",StringComparison.OrdinalIgnoreCase))) {
                    child.Path=destination+child.Path.Substring(old.Length);
                    child.LocalIdentity182=RememberIdentity182(child.Path,null);
                }
                journalIndex87=null; save();
                moved.Add(destination); report.Renamed182++;
                Mutated99(destination,"Folder diperbarui"); note("Folder disinkronkan: "+old+" → "+destination);
            } catch(OperationCanceledException) { throw; }
            catch(Exception ex) { blocked.Add(old); blocked.Add(laptop); blocked.Add(server); report.Warn("Folder belum dipindahkan: "+old+": "+ex.Message); }
        }
        return blocked;
    }
    /// <summary>
    /// Carries over file renames and moves. Local identities map the entry to its current local
    /// path and server ids map it to its current server path. Only a one-sided change, or the same
    /// change on both sides, is applied. The file's hash and version must match the journal on both
    /// sides, and the local hash is checked through a handle held open for the whole operation. All
    /// failures block the old and new paths.
    /// </summary>
    async Task<HashSet<string>> Renames182(Dictionary<string,SyncItem171> local,Dictionary<string,SyncItem171> cloud,SyncReport171 report,HashSet<string> scanBlocked87) {
        await Identities163(local);
        var blocked=await FolderRenames99(local,cloud,report,scanBlocked87);
        var guard1=new Dictionary<string,List<string>>(StringComparer.Ordinal);
        foreach(var item in local.Where(x=>!x.Value.Folder)) { var id=Known163(item.Key); if(!String.IsNullOrEmpty(id)) { if(!guard1.ContainsKey(id)) guard1[id]=new List<string>(); guard1[id].Add(item.Key); } }
        var guard2=cloud.ToLookup(x=>x.Value.Id,StringComparer.Ordinal);
        foreach(var entry in pair.Entries.Where(e=>!e.Folder && !ComputerScan87.Covers(scanBlocked87,e.Path) && !ComputerScan87.Covers(blocked,e.Path)).ToArray()) {
            // Thrown outside the per-entry try, so a repeated server id ends the whole cycle.
            var matches=guard2[entry.Id].ToArray(); if(matches.Length>1) throw new IOException("Identitas server berulang.");
            string server=matches.Length==1?matches[0].Key:null;
            SyncItem171 current; local.TryGetValue(entry.Path,out current); string laptop=current==null?null:current.Path;
            // One local file with the stored identity is treated as the renamed file. Several such
            // files make it ambiguous, and all of them are blocked.
            if(!entry.Folder && !String.IsNullOrEmpty(entry.LocalIdentity182)) { List<string> same; if(guard1.TryGetValue(entry.LocalIdentity182,out same)) { if(same.Count==1) laptop=same[0]; else { blocked.Add(entry.Path); foreach(var q in same) blocked.Add(q); report.Warn("Identitas lokal ambigu: "+entry.Path); continue; } } }
            bool laptopChanged=laptop!=null && !Exact182(laptop,entry.Path), cloudChanged=server!=null && !Exact182(server,entry.Path);
            if(!laptopChanged && !cloudChanged) continue;
            try {
                Guard();
                if(entry.Folder || laptop==null || server==null) throw new IOException("Perubahan folder/hilang di satu sisi perlu ditinjau.");
                // A move across folders needs the mutation interface; a same-folder rename uses
                // the conditional rename transport.
                bool crossParent = !Exact182(ParentPath(laptop), ParentPath(entry.Path)) || !Exact182(ParentPath(server), ParentPath(entry.Path));
                if(crossParent && (!Reconcile99 || !(remote is ISyncMutations99))) throw new IOException("Server perlu pembaruan untuk pemindahan antar-folder.");
                if((laptopChanged && Same182(laptop,entry.Path)) || (cloudChanged && Same182(server,entry.Path))) throw new IOException("Perubahan huruf besar/kecil perlu ditinjau.");
                if(laptopChanged && cloudChanged && !Exact182(laptop,server)) throw new IOException("Nama di PC dan server berubah berbeda.");
                string dest=laptopChanged?laptop:server;
                SyncItem171 item=matches[0].Value;
                if(pair.Entries.Any(x=>!Object.ReferenceEquals(x,entry) && Same182(x.Path,dest))) throw new IOException("Nama tujuan sudah memiliki jurnal lain.");
                if(item.Folder || item.State!="ready" || item.Hash!=entry.Hash || item.Version!=entry.Version) throw new IOException("Isi/versi server ikut berubah; perubahan nama ditunda.");
                string source=LocalPath(pair.LocalRoot,laptop);
                // When the local name changed, other processes cannot delete or rename the file
                // while it is verified and renamed on the server. When only the cloud changed,
                // Delete sharing allows the `File.Move` below on the same file while this handle
                // is open.
                using(var handle=new FileStream(source,FileMode.Open,FileAccess.Read,laptopChanged?FileShare.Read:FileShare.Read|FileShare.Delete)) {
                string online=Online160(source);
                if(online==null) { using(var sha=SHA256.Create()) online=BitConverter.ToString(sha.ComputeHash(handle)).Replace("-","").ToLowerInvariant(); }
                if(online!=entry.Hash) throw new IOException("Isi lokal ikut berubah; perubahan nama ditunda.");
                if(laptopChanged) {
                    if(String.IsNullOrEmpty(entry.LocalIdentity182) || Identity182(laptop)!=entry.LocalIdentity182)
                        throw new IOException("Identitas perubahan nama lokal belum terbukti.");
                    if(current!=null) throw new IOException("Nama lama PC sudah dipakai lagi.");
                }
                if(laptopChanged && !cloudChanged) {
                    if(cloud.ContainsKey(dest)) throw new IOException("Nama tujuan server sudah dipakai.");
                    var target=remote as IRenameTransport182; if(target==null) throw new IOException("Server belum mendukung perubahan nama bersyarat."); string parentPath=ParentPath(dest), parent=RemoteParent99; if(parentPath!="") { SyncItem171 sharedParent; if(!cloud.TryGetValue(parentPath,out sharedParent) || !sharedParent.Folder || sharedParent.State!="ready") throw new IOException("Folder tujuan cloud belum siap."); parent=sharedParent.Id; }
                    Mass164(dest,report); var renamed=crossParent?await ((ISyncMutations99)remote).MoveUnchanged99(item,parent,FileName(dest)):await target.RenameUnchanged(item,FileName(dest));
                    // The server result must keep the id, hash, version and ready state and show
                    // the expected name and parent, otherwise nothing local is updated.
                    if(renamed.Id!=entry.Id || (renamed.Parent??"")!=((crossParent?parent:item.Parent)??"") || renamed.Name!=FileName(dest) || renamed.Hash!=entry.Hash || renamed.Version!=entry.Version || renamed.State!="ready") throw new IOException("Hasil perubahan nama belum terkonfirmasi; periksa kembali.");
                    renamed.Path=dest; cloud.Remove(server); cloud[dest]=renamed; item=renamed;
                } else if(cloudChanged && !laptopChanged) {
                    if(local.ContainsKey(dest)) throw new IOException("Nama tujuan PC sudah dipakai."); string target=LocalPath(pair.LocalRoot,dest);
                    Guard(); if(!Directory.Exists(Path.GetDirectoryName(target))) throw new IOException("Folder tujuan lokal belum siap.");
                    // The file is rehashed just before moving, to catch edits made since the
                    // handle check.
                    if(LocalHash160(source)!=entry.Hash) throw new IOException("File berubah sebelum dipindahkan."); File.Move(source,target);
                    local.Remove(laptop); local[dest]=new SyncItem171{Path=dest,Name=FileName(dest),State="ready"};
                }
                Rebind182(entry,dest,item); report.Renamed182++; Mutated99(dest,"Nama/lokasi diperbarui"); note("Nama disinkronkan: "+entry.Path+" → "+dest);
                }
            } catch(OperationCanceledException) { throw; }
            catch(Exception ex) { blocked.Add(entry.Path); if(laptop!=null) blocked.Add(laptop); if(server!=null) blocked.Add(server); report.Warn("Nama belum disinkronkan: "+entry.Path+": "+ex.Message); }
        }
        var journal179=new HashSet<string>(pair.Entries.Select(e=>e.Path),StringComparer.OrdinalIgnoreCase);
        // If any journal entry is missing locally, an undetected rename may exist, so new local
        // paths that are in neither the cloud nor the journal are deferred this cycle instead of
        // uploaded as new files.
        if(!pair.ComputerFolder87 && pair.Entries.Any(e=>!local.ContainsKey(e.Path))) foreach(var p in local.Keys.Where(p=>!cloud.ContainsKey(p) && !journal179.Contains(p))) blocked.Add(p);
        if(blocked.Any(p=>!journal179.Contains(p))) report.Warn("Entri baru terkait perubahan nama yang belum pasti ditunda.");
        return blocked;
    }

    /// <summary>
    /// Waits until fewer than `Parallel157` tasks are running (at least one slot), removing
    /// finished tasks, and then starts the work. The returned task completes once the work has
    /// started, not when it finishes.
    /// </summary>
    async Task Pool157(List<Task> inflight,Func<Task> work) {
        while(inflight.Count>=Math.Max(1,Parallel157)) { var done=await Task.WhenAny(inflight); inflight.Remove(done); }
        inflight.Add(work());
    }
    /// <summary>
    /// Applies the same handling as the main loop's catch blocks to a pooled task, so pooled tasks
    /// do not fault. A cancellation also sets the halt flag through the callback.
    /// </summary>
    async Task Guarded157(string relative,Func<Task> work,SyncReport171 report,ICollection<string> stopped,Action cancelled) {
        try { await work(); }
        catch(OperationCanceledException) { report.Status="PAUSED"; cancelled(); }
        catch(SyncPending100 pending) { report.Pending100++; if(report.Notes.Count<80) report.Notes.Add(relative+": "+pending.Message); }
        catch(Exception ex) { report.Warn(relative+": "+ex.Message); stopped.Add(relative); }
    }
    /// <summary>
    /// Returns the cached hash when the stored stamp equals the current one, otherwise reads the
    /// file. The new hash is cached only if the stamp is the same after hashing, so a file modified
    /// during the read is not remembered with a stale hash.
    /// </summary>
    public static string HashCached159(string path) {
        string stamp=Stamp159(path,DateTime.UtcNow);
        if(stamp!=null) lock(hashGate159) { Known159 known; if(hashes159.TryGetValue(path,out known) && known.Stamp==stamp) return known.Hash; }
        string hash=HashFile(path); Interlocked.Increment(ref HashReads159);
        if(stamp!=null && Stamp159(path,DateTime.UtcNow)==stamp) lock(hashGate159) { if(hashes159.Count>=250000) hashes159.Clear(); hashes159[path]=new Known159{Stamp=stamp,Hash=hash}; }
        return hash;
    }
    public static void ForgetHashes159() { lock(hashGate159) hashes159.Clear(); }
    /// <summary>
    /// Checks ancestors only, not the path itself. For example, "a/b/c" tests "a/b" and then "a".
    /// </summary>
    static bool Below159(HashSet<string> set,string path) {
        for(string parent=ParentPath(path);parent!="";parent=ParentPath(parent)) if(set.Contains(parent)) return true;
        return false;
    }
    /// <summary>
    /// Merges a saved cache file of "stamp&lt;TAB&gt;hash&lt;TAB&gt;full path" lines. Malformed
    /// lines, non-hex or wrong-length hashes and relative paths are skipped. Entries already in
    /// memory win over loaded ones. Read errors leave the cache unchanged.
    /// </summary>
    public static void LoadHashes160(string path) {
        try {
            NoLinks(path); if(!File.Exists(path) || new FileInfo(path).Length>HashFileLimit160) return;
            var loaded=new Dictionary<string,Known159>(StringComparer.OrdinalIgnoreCase);
            foreach(var line in File.ReadLines(path,Encoding.UTF8)) {
                var parts=line.Split('\t'); if(parts.Length!=3 || parts[0].Length==0 || parts[0].Length>200 || parts[1].Length!=64 || parts[2].Length<4 || !Path.IsPathRooted(parts[2])) continue;
                if(!parts[1].All(c=>c>='0'&&c<='9' ||c>='a'&&c<='f')) continue;
                loaded[parts[2]]=new Known159{Stamp=parts[0],Hash=parts[1]};
                if(loaded.Count>=250000) break;
            }
            lock(hashGate159) foreach(var item in loaded) if(!hashes159.ContainsKey(item.Key)) hashes159[item.Key]=item.Value;
        } catch(IOException) { } catch(UnauthorizedAccessException) { } catch(ArgumentException) { }
    }
    /// <summary>
    /// The entries are copied under the lock and the file is written outside it. Keys containing
    /// tab or newline are left out because they would break the line format. The file is written to
    /// a temporary name first, then replaces or becomes the target.
    /// </summary>
    public static void SaveHashes160(string path) {
        KeyValuePair<string,Known159>[] snapshot; lock(hashGate159) snapshot=hashes159.ToArray();
        var sb=new StringBuilder();
        foreach(var item in snapshot) if(item.Key.IndexOfAny(new[]{'\t','\r','\n'})<0) sb.Append(item.Value.Stamp).Append('\t').Append(item.Value.Hash).Append('\t').Append(item.Key).Append('\n');
        NoLinks(path); string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try { File.WriteAllText(temp,sb.ToString(),new UTF8Encoding(false)); if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path); }
        finally { if(File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Opens with ReadWrite and Delete sharing, so background hashing does not block other
    /// programs. The caller's stamp comparison decides whether the result is kept.
    /// </summary>
    static string HashShared160(string path) {
        using(var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete,65536))
        using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-","").ToLowerInvariant();
    }
    /// <summary>
    /// Hashes a file into the cache in the background unless it has no stamp or an entry with the
    /// current stamp already exists.
    /// </summary>
    static void Warm160(string path) {
        string id=Stamp159(path,DateTime.UtcNow); if(id==null) return;
        lock(hashGate159) { Known159 old; if(hashes159.TryGetValue(path,out old) && old.Stamp==id) return; }
        string hash=HashShared160(path); Interlocked.Increment(ref HashReads159);
        if (Stamp159(path,DateTime.UtcNow)==id) lock(hashGate159) { if(hashes159.Count>=250000) hashes159.Clear(); hashes159[path]=new Known159{Stamp=id,Hash=hash}; }
    }
    /// <summary>
    /// Hashes local files in loop order, at most three at a time, until cancelled. Errors on
    /// individual files are swallowed, because the main loop hashes anything the prefetch missed.
    /// </summary>
    void Prefetch160(Dictionary<string,SyncItem171> local,string[] order) {
        var files=order.Where(k=>{ SyncItem171 l; return local.TryGetValue(k,out l)&&!l.Folder; }).ToArray();
        if(files.Length==0)return;
        var stop=new CancellationTokenSource(); prefetch160=stop; string root=pair.LocalRoot; var skip=SkipWarm160;
        prefetchTask160=Task.Run(()=>{ try { Parallel.ForEach(files,new ParallelOptions{MaxDegreeOfParallelism=3,CancellationToken=stop.Token},key=>{
            try { string full=LocalPath(root,key); if(skip!=null&&skip(full))return; Warm160(full); } catch(IOException) {} catch(UnauthorizedAccessException) {} catch(ArgumentException){} }); }
        catch(OperationCanceledException){} catch(AggregateException){} });
    }
    void StopPrefetch160() { var old=prefetch160; prefetch160=null; if(old!=null)old.Cancel(); }
    string Online160(string full) { return Placeholders160==null?null:Placeholders160.Online(full); }
    /// <summary>
    /// Non-streaming pairs keep every file local. Streaming pairs keep only files under pinned
    /// top-level folders. For example, with "Docs" pinned, "Docs/a/b.txt" stays local and
    /// "Photos/x.jpg" may be online-only.
    /// </summary>
    bool Local160(string relative) {
        if(!pair.Streaming160) return true; var pinned=pair.Pinned160; if(pinned==null||pinned.Count==0) return false;
        int slash=relative.IndexOf('/'); string top=slash<0?relative:relative.Substring(0,slash);
        return pinned.Any(p=>String.Equals(p,top,StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Updates the online flag only when the path is journaled and the value actually changes,
    /// saving only in that case.
    /// </summary>
    void MarkOnline160(string path,bool value) { lock(journalGate87) { if(journalIndex87==null) journalIndex87=pair.Entries.ToDictionary(e=>e.Path,e=>e,StringComparer.OrdinalIgnoreCase); SyncEntry171 e; if(!journalIndex87.TryGetValue(path,out e)||e.Online160==value)return; e.Online160=value; if(SaveSoon157!=null)SaveSoon157(); else save(); } }
    /// <summary>
    /// For an online-only file: it is released if the cloud copy is gone. If not pinned, its
    /// placeholder is refreshed when the hash differs. If pinned, it becomes a deferred download. A
    /// new, non-empty, unpinned cloud file with no journal entry becomes a placeholder while the
    /// provider is active. Zero-byte files always go through normal download.
    /// </summary>
    Func<Task> Placeholder160(string relative,string full,SyncItem171 l,SyncItem171 r,SyncEntry171 previous,string online,SyncReport171 report) {
        if(Placeholders160==null)return null;
        if(online!=null) {
            if(r==null){ Placeholders160.Remove(full,online); note("File online tanpa salinan cloud dilepas: "+relative); return Done160; }
            if(!Local160(relative)) {
                if(r.Hash==online) report.Unchanged++; else { Placeholders160.Remove(full,online); Placeholders160.Create(full,r); Mutated99(relative,"Versi online diperbarui"); }
                Remember(relative,r); MarkOnline160(relative,true); report.Online160++; return Done160;
            }
            var item=r; var hash=online; return ()=>FetchOver160(item,relative,hash,report);
        }
        if(l==null&&r!=null&&!r.Folder&&previous==null&&r.Size>0&&!Local160(relative)&&Placeholders160.Active) {
            Placeholders160.Create(full,r); Remember(relative,r); MarkOnline160(relative,true); report.Online160++; Mutated99(relative,"Hanya online"); return Done160;
        }
        return null;
    }
    /// <summary>
    /// Sentinel compared by reference in `Cycle` to mean the path was fully handled here.
    /// </summary>
    static readonly Func<Task> Done160=()=>Task.FromResult(0);
    /// <summary>
    /// Same verification as `FetchFile`, but the placeholder is removed, using its hash as proof,
    /// before the staged file moves into its place. No history copy is made because no local
    /// content existed.
    /// </summary>
    async Task FetchOver160(SyncItem171 item,string relative,string online,SyncReport171 report) {
        Guard(); ProgressNow100("Mengunduh",relative); string destination=LocalPath(pair.LocalRoot,relative);
        string staged=Path.Combine(Path.GetDirectoryName(destination),StageName149());
        try {
            var drive=new DriveInfo(Path.GetPathRoot(pair.LocalRoot)); if(drive.AvailableFreeSpace<item.Size+HashFileLimit160) throw new IOException("Ruang laptop belum cukup untuk salinan file cloud.");
            await remote.Pull(item,staged); Guard();
            if(new FileInfo(staged).Length!=item.Size || await Task.Run(()=>HashFile(staged))!=item.Hash) throw new IOException("Checksum unduhan sinkronisasi berbeda.");
            await Task.Run(()=>{ Placeholders160.Remove(destination,online); NoLinks(staged); File.Move(staged,destination); });
            Remember(relative,item); MarkOnline160(relative,false); report.Downloaded++; Completed98(relative,item.Size,false); note("Tersinkron ke PC: "+relative);
        } finally { if(File.Exists(staged)) File.Delete(staged); }
    }
    string LocalHash160(string full) { return Online160(full) ?? HashFile(full); }
    /// <summary>
    /// Releases the placeholder at the path, or every placeholder beneath a folder, so the move to
    /// history takes real files and placeholders are not left behind.
    /// </summary>
    void DropOnline160(string relative) {
        if(Placeholders160==null) return;
        string source=LocalPath(pair.LocalRoot,relative);
        string proof;
        if(File.Exists(source)) {
            proof=Online160(source);
            if(proof!=null) Placeholders160.Remove(source,proof);
        } else if(Directory.Exists(source)) {
            foreach(var child in Directory.GetFiles(source,"*",SearchOption.AllDirectories)) {
                proof=Online160(child);
                if(proof!=null) Placeholders160.Remove(child,proof);
            }
        }
    }
    /// <summary>
    /// If 100 or more online-only files vanished at once and they are at least a quarter of all
    /// online-only entries, no online deletions go to the cloud this pass. For example, 120 missing
    /// of 400 qualifies, since 480 ≥ 400, while 99 missing never does.
    /// </summary>
    void PrepareOnlineDeletes160(Dictionary<string,SyncItem171> local,SyncReport171 report) {
        onlineDeletes160=Placeholders160!=null && Placeholders160.Active;
        onlineMass160=false;
        int tracked=pair.Entries.Count(e=>e!=null && e.Online160 && !e.Folder);
        int missing=pair.Entries.Count(e=>e!=null && e.Online160 && !e.Folder && !local.ContainsKey(e.Path));
        if(missing>=100 && missing*4>=tracked) {
            onlineDeletes160=false; onlineMass160=true;
            report.Warn(missing+" file yang hanya online hilang sekaligus dari folder GalriLor. Penghapusan tidak diteruskan ke cloud; periksa folder lalu sinkron lagi.");
        }
    }
    void HoldOnlineDelete160(SyncEntry171 entry,SyncReport171 report,HashSet<string> blocked) {
        // During a detected mass disappearance the single summary warning already covers each
        // file, so per-file warnings are skipped.
        if(!onlineMass160) report.Warn("Folder streaming belum tersambung; penghapusan "+entry.Path+" tidak diteruskan ke cloud.");
        blocked.Add(entry.Path);
    }
    /// <summary>
    /// Turns fully local files into online-only ones for the folders queued in `pair.Free160` (""
    /// means the whole pair), skipping pinned and blocked paths. It waits for the prefetch first so
    /// background reads do not overlap dehydration. Files that fail are counted and reported once.
    /// </summary>
    async Task Free160(SyncReport171 report,HashSet<string> blocked) {
        if(Placeholders160==null || !Placeholders160.Active || !pair.Streaming160 || pair.Free160==null || pair.Free160.Count==0) return;
        var first=prefetchTask160; if(first!=null) await first;
        var scope=pair.Free160.ToArray();
        int skipped=0;
        foreach(var current in pair.Entries.Where(e=>e!=null && !e.Folder && !e.Online160 && !String.IsNullOrEmpty(e.Hash)).ToArray()) {
            if(paused()) return;
            if(!scope.Any(s=>s=="" || String.Equals(current.Path,s,StringComparison.OrdinalIgnoreCase) || current.Path.StartsWith(s+"/",StringComparison.OrdinalIgnoreCase)) || Local160(current.Path) || ComputerScan87.Covers(blocked, current.Path)) continue;
            string full; try { full=LocalPath(pair.LocalRoot,current.Path); } catch(IOException) { continue; }
            if(!File.Exists(full)) continue;
            ProgressNow100("Mengosongkan ruang",current.Path);
            bool done=false;
            try { done=await Task.Run(()=>Placeholders160.Dehydrate(full,current)); } catch(IOException) {} catch(UnauthorizedAccessException) {}
            if(done) { current.Online160=true; report.Freed160++; report.Online160++; }
            else skipped++;
        }
        // Only scopes captured at the start are removed, so folders queued during the pass are
        // kept for later.
        pair.Free160.RemoveAll(scopeNow=>scope.Contains(scopeNow));
        if(SaveSoon157!=null) SaveSoon157(); else save();
        if(skipped>0) note(skipped+" file tetap di komputer ini karena berubah, sedang dibuka, atau baca-saja.");
    }
    /// <summary>
    /// Static variant for callers without an engine: a registered pair uses the online-only hash
    /// when one exists, otherwise the file is read.
    /// </summary>
    public static string LocalHashStatic160(SyncPair171 p,string file) {
        if(p!=null && p.Registered160) { var i=CloudFiles160.OnlineState(file); if(i!=null) return i.Hash; }
        return HashFile(file);
    }
    /// <summary>
    /// Reads the identity of every local key on a worker thread. Unreadable keys are left out, and
    /// `Known163` then reads those directly, where errors can throw.
    /// </summary>
    async Task Identities163(Dictionary<string,SyncItem171> local) {
        var keys=local.Keys.ToArray(); var root=pair.LocalRoot; var reader=identity182;
        ids163=await Task.Run(()=>{ var result=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            foreach(var key in keys) { try { result[key]=(reader??new Func<string,string>(LocalIdentity182.Read))(LocalPath(root,key)); } catch(IOException) {} catch(UnauthorizedAccessException) {} }
            return result; });
    }
    string Known163(string key) { string id; return ids163!=null && ids163.TryGetValue(key,out id) ? id : Identity182(key); }
    /// <summary>
    /// Cache-only lookup: it returns null instead of reading the file when there is no stamp or no
    /// matching entry.
    /// </summary>
    static string HashKnown163(string path) {
        var stamp=Stamp159(path,DateTime.UtcNow); if(stamp==null) return null;
        lock(hashGate159) { Known159 known; if(hashes159.TryGetValue(path,out known) && known.Stamp==stamp) return known.Hash; }
        return null;
    }
    // A link-free verdict for a folder is reused for less than two seconds.
    static readonly object linkGate163=new object();
    /// <summary>
    /// Maps a full folder path to the time it was last found link-free. It is cleared wholesale
    /// once it exceeds 20000 entries.
    /// </summary>
    static readonly Dictionary<string,DateTime> linkFree163=new Dictionary<string,DateTime>(StringComparer.OrdinalIgnoreCase);
    public static void ForgetLinkChecks163() { lock(linkGate163) linkFree163.Clear(); }
    /// <summary>
    /// A negative age, such as after the clock moves back, counts as not cached.
    /// </summary>
    static bool LinkFreeAt163(string folder,DateTime now,out DateTime at) { lock(linkGate163) return linkFree163.TryGetValue(folder,out at) && (now-at).TotalSeconds<2 && (now-at).TotalSeconds>=0; }
    static void RememberLinkFree163(List<string> folders,DateTime now) {
        if(folders.Count==0) return; lock(linkGate163) { if(linkFree163.Count>20000) linkFree163.Clear(); foreach(var f in folders) linkFree163[f]=now; }
    }
    /// <summary>
    /// Runs before each cloud overwrite, cloud trash and rename or move. An existing hold cancels
    /// at once. Otherwise, if `MassGuard164.Note` returns false, the hold time is recorded, the
    /// pair is disabled and saved, and the cycle is cancelled with the pause message.
    /// </summary>
    void Mass164(string relative,SyncReport171 report) {
        if(pair.MassHold164!=null) throw new OperationCanceledException(MassText164);
        if(MassGuard164.Note(pair.PairId,DateTime.UtcNow)) return;
        pair.MassHold164=DateTime.UtcNow.ToString("o"); pair.Enabled=false;
        report.Warn(MassText164+" Terakhir: "+relative);
        note(MassText164);
        save(); throw new OperationCanceledException(MassText164);
    }
    /// <summary>
    /// A hold on a pair that is enabled again means the user resumed it, so the hold is cleared,
    /// the guard is told to allow the pair, and the change is saved.
    /// </summary>
    void Resumed164() {
        if(pair.MassHold164==null || !pair.Enabled) return;
        pair.MassHold164=null; MassGuard164.Allow(pair.PairId); save();
    }
}
