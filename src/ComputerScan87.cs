/*
 * Scans a laptop folder that is (or is about to be) backed up as a computer-folder pair. Unlike the
 * engine's strict LocalTree walk, an item that cannot be synced (a link, an unreadable folder, a
 * system or temporary file, a name or path Windows or the server refuses) does not stop the scan:
 * its relative path is blocked, counted as skipped and noted (at most 80 notes), so the engine
 * neither uploads it nor treats it as deleted. CheckRoot refuses roots that must never be paired
 * (Windows, program and app-data folders, linked folders); Covers tells whether a '/'-separated
 * relative path equals or lies under a blocked one. Application data (AppData) and folders holding
 * another pair's marker are blocked quietly, without a note. DiscoverAsync lists the known laptop folders
 * that can be offered as computer folders and whether a pair already holds them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

public sealed class ComputerScan87 {
    public sealed class Candidate { public string Canonical; public bool ExistingId; public string ExternalId; }
    public readonly Dictionary<string,SyncItem171> Items=new Dictionary<string,SyncItem171>(StringComparer.OrdinalIgnoreCase);
    public readonly List<string> Blocked=new List<string>();
    public readonly List<string> Notes=new List<string>();
    public int Skipped, Files;
    public long Bytes;

    void Skip(string relative,string reason){Skipped++;Blocked.Add(relative);if(Notes.Count<80)Notes.Add(relative+" ("+reason+")");}

    public static bool Covers(IEnumerable<string> blocked,string relative){return blocked.Any(b=>string.Equals(b,relative,StringComparison.OrdinalIgnoreCase)||relative.StartsWith(b+"/",StringComparison.OrdinalIgnoreCase));}

    public static void CheckRoot(string root){
        string full=PairStore77.Canonical(root); SyncEngine171.NoLinks(full);
        if(!Directory.Exists(full)) throw new IOException("Folder tidak ditemukan di laptop ini.");
        if((File.GetAttributes(full)&(FileAttributes.System|FileAttributes.ReparsePoint))!=0) throw new IOException("Folder sistem atau tautan tidak dapat dibackup.");
        // A root equal to or inside Windows, the program folders or application data is refused.
        foreach(var special in new[]{Environment.SpecialFolder.Windows,Environment.SpecialFolder.System,Environment.SpecialFolder.ProgramFiles,Environment.SpecialFolder.ProgramFilesX86,Environment.SpecialFolder.CommonApplicationData,Environment.SpecialFolder.ApplicationData,Environment.SpecialFolder.LocalApplicationData}){
            string system=Environment.GetFolderPath(special); if(string.IsNullOrEmpty(system)) continue;
            system=Path.GetFullPath(system).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
            if(string.Equals(full,system,StringComparison.OrdinalIgnoreCase)||full.StartsWith(system+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new IOException("Folder sistem Windows dan data aplikasi tidak dapat dibackup.");
        }
    }

    public static ComputerScan87 Read(string root,Func<bool> paused){return Snapshot(root,null,CancellationToken.None,paused);}

    public static ComputerScan87 Snapshot(string root,Action<int> progress,CancellationToken cancel){return Snapshot(root,progress,cancel,()=>false);}

    static ComputerScan87 Snapshot(string root,Action<int> progress,CancellationToken cancel,Func<bool> paused){
        // No CheckRoot here: drive pairs live under the app's data folder; callers check user-chosen roots.
        var scan=new ComputerScan87(); var stack=new Stack<string>(); stack.Push("");
        while(stack.Count>0){
            if(paused()||cancel.IsCancellationRequested) throw new OperationCanceledException();
            string rel=stack.Pop(); string[] entries;
            // An unreadable root throws; an unreadable subfolder is blocked and the scan goes on.
            try{entries=Directory.GetFileSystemEntries(rel==""?root:SyncEngine171.LocalPath(root,rel));}
            catch(Exception e){if(rel==""||!(e is IOException||e is UnauthorizedAccessException))throw;scan.Skip(rel,e is IOException?e.Message:"izin folder ditolak");continue;}
            foreach(var entry in entries){
                string name=Path.GetFileName(entry);
                if(name.StartsWith(".galrilor-",StringComparison.OrdinalIgnoreCase)) continue;
                string child=rel==""?name:rel+"/"+name;
                if(!SyncEngine171.SafeName(name)){scan.Skip(child,"nama belum didukung");continue;}
                try{
                    // LocalPath checks the length and, through NoLinks, refuses links.
                    string full=SyncEngine171.LocalPath(root,child); var attr=File.GetAttributes(full);
                    if((attr&(FileAttributes.System|FileAttributes.Temporary))!=0){scan.Skip(child,"file sistem");continue;}
                    bool folder=(attr&FileAttributes.Directory)!=0; long size=folder?0:new FileInfo(full).Length;
                    // Application data and a folder holding another pair's marker are left out quietly.
                    if(folder&&(string.Equals(name,"AppData",StringComparison.OrdinalIgnoreCase)||File.Exists(Path.Combine(full,".galrilor-pair171")))){scan.Blocked.Add(child);continue;}
                    scan.Items.Add(child,new SyncItem171{Path=child,Name=name,Folder=folder,State="ready",Size=size});
                    if(folder) stack.Push(child); else {scan.Files++;scan.Bytes+=size;}
                }catch(IOException e){scan.Skip(child,e.Message);}
                catch(UnauthorizedAccessException){scan.Skip(child,"izin ditolak");}
                if(scan.Items.Count>SyncEngine171.MaxEntries) throw new IOException("Pasangan melewati batas 100.000 entri.");
            }
            if(progress!=null) progress(scan.Files);
        }
        return scan;
    }

    public static Task<List<Candidate>> DiscoverAsync(HttpClient client,PairCollection77 pairs,IEnumerable<string> paths){
        return Task.Run(()=>{
            var found=new List<Candidate>();
            foreach(var path in paths.Where(p=>!string.IsNullOrEmpty(p))){
                string canonical;
                try{canonical=PairStore77.Canonical(path);CheckRoot(canonical);}catch(IOException){continue;}catch(UnauthorizedAccessException){continue;}
                var pair=pairs.Pairs.FirstOrDefault(p=>p.ComputerFolder87&&string.Equals(p.LocalRoot,canonical,StringComparison.OrdinalIgnoreCase));
                found.Add(new Candidate{Canonical=canonical,ExistingId=pair!=null,ExternalId=pair==null?null:pair.RemoteRoot});
            }
            return found;
        });
    }
}
