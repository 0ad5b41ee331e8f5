/*
 * Turns the server's folder manifest into a checked snapshot, then chooses which items to sync.
 * The constructor copies every item and, in workspace mode, adds a synthetic root. It rejects
 * malformed or cyclic manifests and gives each item under the anchor a slash-joined path; items
 * that never reach the anchor are dropped. SiblingCollisions, UniqueName, Descendant and Select
 * all read the Ids, Items and Hidden state built there, and Select also rewrites workspace parents
 * on those shared items. SyncProgressState100 formats progress text, and KnownFolders100 asks the
 * shell for the Downloads folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public sealed class RemoteSnapshot113 {
    public readonly string Anchor;
    public readonly List<SyncItem171> Items=new List<SyncItem171>();
    public readonly Dictionary<string,SyncItem171> Ids=new Dictionary<string,SyncItem171>(StringComparer.Ordinal);
    public readonly HashSet<string> Hidden=new HashSet<string>(StringComparer.Ordinal);
    public readonly Dictionary<string,string> Paths=new Dictionary<string,string>(StringComparer.Ordinal);
    public RemoteSnapshot113(IEnumerable<SyncItem171> source,SyncPair171 pair){
        Anchor=pair.RemoteRoot;
        // In workspace mode the anchor must be exactly "workspace:" plus the workspace id, and
        // Drive87 must be set; otherwise the whole snapshot is refused.
        if(pair.Workspace99&&(Anchor!="workspace:"+pair.Workspace||!pair.Drive87))throw new IOException("Identitas cerminan workspace tidak valid.");
        foreach(SyncItem171 original in source){
            if(original==null||string.IsNullOrEmpty(original.Id)||Ids.ContainsKey(original.Id)||(pair.Workspace99&&original.Id==Anchor))throw new IOException("Manifest server tidak konsisten.");
            // Items are copied, so the later edits to Parent and Path never touch the caller's
            // source objects.
            SyncItem171 n=new SyncItem171{Id=original.Id,Parent=original.Parent,Name=original.Name,Folder=original.Folder,State=original.State,Version=original.Version,Hash=original.Hash,Size=original.Size};
            // Top-level workspace items arrive with no parent; pointing them at the anchor lets
            // the path walk below treat them like any other child.
            if(pair.Workspace99&&string.IsNullOrEmpty(n.Parent))n.Parent=Anchor;
            Ids.Add(n.Id,n);
        }
        // The anchor is synthetic in workspace mode, which is why a server item carrying its id is
        // rejected in the loop above.
        if(pair.Workspace99)Ids.Add(Anchor,new SyncItem171{Id=Anchor,Name="File saya",Folder=true,State="ready"});
        SyncItem171 r;if(!Ids.TryGetValue(Anchor,out r))throw new RemoteRootUnavailable113("missing");
        // A missing root reports "missing" and a non-folder reports "not_folder"; a folder in any
        // state other than "ready" reports that state.
        if(!r.Folder||r.State!="ready")throw new RemoteRootUnavailable113(r.Folder?r.State:"not_folder");
        // The manifest may be unordered or child-before-parent; each path is
        // resolved by walking its parents up to the anchor.
        foreach(SyncItem171 node in Ids.Values.Where(n=>n.Id!=Anchor)){
            // Names are gathered leaf first. An item counts as hidden when it or any ancestor
            // below the anchor is in "trash" or "deleted".
            var parts=new List<string>();var seen=new HashSet<string>(StringComparer.Ordinal);var cur=node;bool inside=false;bool hidden=false;
            while(cur!=null&&cur.Id!=Anchor){if(!seen.Add(cur.Id))throw new IOException("Siklus folder pada manifest server.");parts.Add(cur.Name);hidden|=cur.State=="trash"||cur.State=="deleted";
                // A missing or unknown parent ends the walk with inside still false, so the item
                // gets no path and is left out of Items.
                if(string.IsNullOrEmpty(cur.Parent)||!Ids.TryGetValue(cur.Parent,out SyncItem171 parent))break;
                if(!parent.Folder)throw new IOException("Induk manifest bukan folder.");cur=parent;if(cur.Id==Anchor)inside=true;
            }
            // Example: anchor A, folder Docs under A and file a.txt under Docs give parts [a.txt,
            // Docs], reversed to "Docs/a.txt". The 100,000 limit counts only items that reached
            // the anchor.
            if(inside){if(parts.Any(n=>!SyncEngine171.SafeName(n)))throw new IOException("Nama di folder server belum cocok untuk Windows: "+node.Name);parts.Reverse();node.Path=string.Join("/",parts);Paths.Add(node.Id,node.Path);Items.Add(node);if(hidden)Hidden.Add(node.Id);if(Items.Count>SyncEngine171.MaxEntries)throw new IOException("Pasangan melewati batas 100.000 entri. Pilih folder yang lebih kecil.");}
        }
    }
    public IEnumerable<IGrouping<string,SyncItem171>> SiblingCollisions(){
        // Hidden items are ignored, and names are compared per parent ignoring case, so "A.txt"
        // and "a.TXT" in one folder form one group.
        return Items.Where(n=>!Hidden.Contains(n.Id)).GroupBy(n=>n.Parent,StringComparer.Ordinal)
            .SelectMany(parent=>parent.GroupBy(n=>n.Name,StringComparer.OrdinalIgnoreCase).Where(g=>g.Count()>1));
    }
    public string ApiParent(SyncItem171 n,SyncPair171 pair){
        // Children of the synthetic workspace root are given to the API with an empty parent.
        return pair.Workspace99&&n.Parent==Anchor?"":n.Parent;
    }
    public bool Descendant(SyncItem171 n, string ancestor) {
        // The walk starts at n itself, so an item counts as its own descendant. The seen set stops
        // it on a cycle, and a missing parent ends it with false.
        var seen=new HashSet<string>(StringComparer.Ordinal);for(var cur=n;cur!=null&&seen.Add(cur.Id);cur=string.IsNullOrEmpty(cur.Parent)?null:(Ids.TryGetValue(cur.Parent,out SyncItem171 p)?p:null)){if(cur.Id==ancestor)return true;}return false;
    }
    /// <summary>Duplicates live in the same server folder, so their new
    /// names must be unique among their siblings.</summary>
    public string UniqueName(SyncItem171 n) {
        string suffix=" (salinan "+ExplorerCatalog82.Digest(n.Id).Substring(0,12)+")";
        // Folders get no extension, and an extension longer than 24 characters is kept as part of
        // the stem.
        string ext=n.Folder?"":Path.GetExtension(n.Name);if(ext.Length>24)ext="";
        string stem=n.Name.Substring(0,n.Name.Length-ext.Length);
        // Candidates are checked against every sibling in Ids, hidden ones included, ignoring
        // case.
        var used=new HashSet<string>(Ids.Values.Where(x=>x.Id!=n.Id&&x.Parent==n.Parent).Select(x=>x.Name),StringComparer.OrdinalIgnoreCase);
        // The stem is cut so the whole name fits in 160 characters, and a trailing high surrogate
        // is dropped so no pair is split. For example, "report.pdf" gives the 27-character tail "
        // (salinan " + 12 digest characters + ").pdf", leaving up to 133 characters for the stem.
        // Later tries insert "-1" to "-999" before the extension.
        for(int i=0;i<1000;i++){string s=suffix+(i==0?"":"-"+i)+ext;int remain=160-s.Length;string head=stem.Substring(0,Math.Min(stem.Length,remain));if(head.Length>0&&char.IsHighSurrogate(head[head.Length-1]))head=head.Substring(0,head.Length-1);string name=head+s;if(SyncEngine171.SafeName(name)&&!used.Contains(name))return name;}
        throw new IOException("Nama salinan yang unik belum tersedia.");
    }
    public Dictionary<string, SyncItem171> Select(SyncPair171 pair, HashSet<string> blocked, SyncReport171 report)
    {
        Dictionary<string, SyncItem171> selected=new Dictionary<string,SyncItem171>(StringComparer.OrdinalIgnoreCase);
        // ToDictionary throws if two earlier entries share a path ignoring case.
        var previous=pair.Entries.ToDictionary(e=>e.Path,StringComparer.OrdinalIgnoreCase);var ambiguous=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in Items.GroupBy(n => n.Path, StringComparer.OrdinalIgnoreCase)) {
            var matches = path.Where(n => !Hidden.Contains(n.Id)).ToArray();SyncEntry171 prior=null;previous.TryGetValue(path.Key,out prior);
            // sameCurrent is the item that was synced at this path before, if it is still in this
            // group, hidden or not.
            SyncItem171 sameCurrent = prior == null ? null : path.SingleOrDefault(n=>n.Id==prior.Id);
            // A path is ambiguous when several visible items share it, or when one visible item
            // now holds a path where a different, hidden item was synced. The path always goes
            // into the caller's blocked set, but it is queued for a warning only when blocked did
            // not already cover it.
            if (matches.Length > 1 || (matches.Length == 1 && sameCurrent != null && sameCurrent.Id != matches[0].Id)) { if (!ComputerScan87.Covers(blocked, path.Key)) ambiguous.Add(path.Key); blocked.Add(path.Key); }
            else {
                // With no visible match, the previously synced item is chosen even if it is
                // hidden; with neither, nothing is selected.
                SyncItem171 item = matches.Length == 1 ? matches[0] : sameCurrent;
                if (item != null) {
                    // This edits the shared item, so after Select its Parent is "" and Descendant
                    // no longer reaches the anchor through it.
                    if (pair.Workspace99 && item.Parent == Anchor) item.Parent = "";
                    selected.Add(item.Path, item);
                }
            }
        }
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Sorting by slash count reports shallow paths first, so a deeper path already covered by
        // a reported one gets no warning of its own.
        foreach (var key in ambiguous.OrderBy(p => p.Count(c => c == '/')).ThenBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray()) if (!ComputerScan87.Covers(reported, key)) { reported.Add(key); report.Warn("Benturan nama belum dapat diselesaikan; semua salinan dipertahankan dan file lain tetap diproses: " + key); }
        // Removal runs last because blocked may gain a path after an item under it was already
        // selected.
        foreach (string key in selected.Keys.Where(k => ComputerScan87.Covers(blocked, k)).ToArray()) selected.Remove(key);
        return selected;
    }
}
public sealed class SyncPending100 : IOException{public SyncPending100(string message):base(message){}}
public sealed class SyncProgressState100
{
    /// <summary>
    /// Bytes starts at -1, which means there is no byte count to show.
    /// </summary>
    public string Phase, Path, Folder;public int Index, Total;public long Bytes=-1, Length;
    public string Detail(){
        // Index is capped at Total, so Index 7 with Total 5 shows "5 / 5".
        string document=Folder;if(Total>0)document+=" · "+Math.Min(Index,Total)+" / "+Total+" item diperiksa";
        if(!string.IsNullOrEmpty(Path))document+="\n"+Path;
        if(Bytes>=0)document+="\n"+QuotaSnapshot88.Display(Bytes)+" / "+QuotaSnapshot88.Display(Length);
        return document;
    }
}
public static class KnownFolders100 {
    /// <summary>Resolves the current user's shell-owned Downloads path instead
    /// of assuming %USERPROFILE%\Downloads.  Returns "" on any shell error.</summary>
    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(ref Guid folder, uint flags, IntPtr user, out IntPtr path);
    public static string Downloads() {
        // On non-NT platforms the shell is not called and "" is returned.
        if(Environment.OSVersion.Platform!=PlatformID.Win32NT)return "";
        // p starts at zero, so finally frees only a buffer the shell handed back. That buffer is
        // COM memory and is released even when the call fails or the copy throws.
        IntPtr p=IntPtr.Zero;try {
            Guid id=new Guid("374DE290-123F-4565-9164-39C4925E467B");
            // Flags 0 and a zero user token ask for the current user's folder; hr 0 means success.
            int hr=SHGetKnownFolderPath(ref id,0,IntPtr.Zero,out p);
            return hr==0&&p!=IntPtr.Zero?System.Runtime.InteropServices.Marshal.PtrToStringUni(p):"";
        } finally { if(p!=IntPtr.Zero)System.Runtime.InteropServices.Marshal.FreeCoTaskMem(p); }
    }
}
